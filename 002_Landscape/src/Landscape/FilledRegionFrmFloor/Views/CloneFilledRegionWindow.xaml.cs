/*
 * Code-behind for the clone filled region dialog; it only loads the XAML layout when constructed.
 */
using System.Windows;

namespace Landscape.FilledRegionFrmFloor.Views
{
    /// <summary>
    /// Interaction logic for CloneFilledRegionWindow.xaml
    /// </summary>
    public partial class CloneFilledRegionWindow : DA_HC.Controls.Window
    {
        public CloneFilledRegionWindow()
        {
            InitializeComponent();
        }
    }
}
