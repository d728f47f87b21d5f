/*
 * Code-behind for a dialog window that loads its XAML and, when the window closes, disposes its
 * DataContext if that object implements IDisposable.
 */
using DA_HC.Controls;
using System;

using System.Windows;
using System.Windows.Controls;

namespace Landscape.FloorByTopo.UI
{
    /// <summary>
    /// Interaction logic for DrapeSlabToElementWindow.xaml
    /// </summary>
    public partial class DrapeSlabToElementWindow : DA_HC.Controls.Window
    {
        public DrapeSlabToElementWindow()
        {
            try
            {
                InitializeComponent();
                this.Closed += (o, e) =>
                {
                    (((o as System.Windows.Window)?.DataContext) as IDisposable)?.Dispose();
                };
            }
            catch (Exception ex)
            {
                // A XAML load failure is shown with its stack trace and then rethrown, so the
                // caller still fails to create the window.
                System.Windows.MessageBox.
                Show("Error when initializing window: " + ex.Message + "\n" + ex.StackTrace,
                        "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                throw;
            }
        }
    }
}
