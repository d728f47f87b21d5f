/*
 * Code-behind of the drape dialog; it only loads its markup.
 */
using DA_HC.Controls;

namespace Landscape.DrapeFamily.Views
{
    public partial class DrapeFamilyView : Window
    {
        public DrapeFamilyView()
        {
            InitializeComponent();
        }
    }
}
