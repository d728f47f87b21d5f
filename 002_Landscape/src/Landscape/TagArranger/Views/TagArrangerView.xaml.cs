/*
 * Window code-behind for the tag arranger; it only loads its XAML.
 */
using DA_HC.Controls;

namespace Landscape.TagArranger.Views
{
    public partial class TagArrangerView : Window
    {
        public TagArrangerView()
        {
            InitializeComponent();
        }
    }
}
