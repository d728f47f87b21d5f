/*
 * Code-behind for the create-infill-slab window; it only loads the layout defined in XAML.
 */
using DA_HC.Controls;

namespace Landscape.SubElement.InfillSlab.Views
{
    /// <summary>
    /// Interaction logic for CreateInfillSlabWindow.xaml
    /// </summary>
    public partial class CreateInfillSlabWindow : Window
    {
        public CreateInfillSlabWindow()
        {
            InitializeComponent();
        }
    }
}
