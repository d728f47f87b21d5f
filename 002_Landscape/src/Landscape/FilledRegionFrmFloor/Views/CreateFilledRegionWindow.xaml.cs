/*
 * Code-behind for the create filled region dialog; it only loads the XAML layout when constructed.
 */
using System.Windows;

namespace Landscape.FilledRegionFrmFloor.Views
{
    /// <summary>
    /// Interaction logic for CreateFilledRegionWindow.xaml
    /// </summary>
    public partial class CreateFilledRegionWindow : DA_HC.Controls.Window
    {
        public CreateFilledRegionWindow()
        {
            InitializeComponent();
        }
    }
}
