using System.Windows;

namespace Landscape.Common.Views
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : DA_HC.Controls.Window
    {
        /// <summary>
        /// Loads the XAML layout.
        /// </summary>
        public ProgressWindow() { InitializeComponent(); }
    }
}
