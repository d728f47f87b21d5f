/*
 * Code-behind for a dialog window that, once closed, disposes its data context if that context
 * implements IDisposable, so the view model can run its cleanup.
 */
using DA_HC.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Landscape.FloorByTopo.UI
{
    /// <summary>
    /// Interaction logic for FloorFrmTopoWindow.xaml
    /// </summary>
    public partial class FloorFrmTopoWindow : DA_HC.Controls.Window
    {
        public FloorFrmTopoWindow()
        {
            InitializeComponent();
            this.Closed += (o, e) => ((o as System.Windows.Window)?.DataContext as IDisposable)?.Dispose();
        }
    }
}
