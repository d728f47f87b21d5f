/*
 * Code-behind of the modeless planting window; it only loads its XAML.
 */
namespace Landscape.Plant.UI
{
    public partial class CreatePlantView : DA_HC.Controls.Window
    {
        public CreatePlantView()
        {
            InitializeComponent();
        }
    }
}
