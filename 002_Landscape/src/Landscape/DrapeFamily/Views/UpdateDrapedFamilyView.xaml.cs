/*
 * Code-behind of the update dialog; it only loads its markup.
 */
using DA_HC.Controls;

namespace Landscape.DrapeFamily.Views
{
    public partial class UpdateDrapedFamilyView : Window
    {
        public UpdateDrapedFamilyView()
        {
            InitializeComponent();
        }
    }
}
