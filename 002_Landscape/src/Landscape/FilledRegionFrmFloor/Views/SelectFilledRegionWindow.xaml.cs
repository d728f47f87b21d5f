/*
 * Code-behind for the select filled region dialog; it only loads the XAML layout when constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Landscape.FilledRegionFrmFloor.Views
{
    /// <summary>
    /// Interaction logic for SelectFilledRegionWindow.xaml
    /// </summary>
    public partial class SelectFilledRegionWindow : DA_HC.Controls.Window
    {
        public SelectFilledRegionWindow()
        {
            InitializeComponent();
        }
    }
}
