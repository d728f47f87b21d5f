/*
 * Code-behind for a dialog window that loads its XAML and, once closed, disposes its DataContext
 * if that object implements IDisposable.
 */
using DA_HC.Controls;
using System;

using System.Windows;
using System.Windows.Controls;

namespace Landscape.FloorByTopo.UI
{
    /// <summary>
    /// Interaction logic for FloorFrmTopoUpdateWindow.xaml
    /// </summary>
    public partial class FloorFrmTopoUpdateWindow : DA_HC.Controls.Window
    {
        public FloorFrmTopoUpdateWindow()
        {
            InitializeComponent();

            this.Closed += (o, e) =>
            {
                (((o as System.Windows.Window)?.DataContext) as IDisposable)?.Dispose();
            };
        }
    }
}
