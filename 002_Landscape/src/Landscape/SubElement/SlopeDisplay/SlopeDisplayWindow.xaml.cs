/*
 * Code-behind for the slope display window: the constructor only loads the XAML-defined layout;
 * behaviour lives in the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace Landscape.SubElement.SlopeDisplay
{
    /// <summary>
    /// Interaction logic for SlopeDisplayWindow.xaml
    /// </summary>
    public partial class SlopeDisplayWindow : DA_HC.Controls.Window
    {
        public SlopeDisplayWindow()
        {
            InitializeComponent();
        }
    }
}
