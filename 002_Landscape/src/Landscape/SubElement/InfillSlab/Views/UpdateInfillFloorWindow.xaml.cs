/*
 * Code-behind for the update window; it loads its XAML and, once the window closes, disposes its
 * DataContext if that object implements IDisposable.
 */
using DA_HC.Controls;
using System;
using System.Windows;

namespace Landscape.SubElement.InfillSlab.Views
{
    /// <summary>
    /// Interaction logic for UpdateInfillFloorWindow.xaml
    /// </summary>
    public partial class UpdateInfillSlabWindow : DA_HC.Controls.Window
    {
        public UpdateInfillSlabWindow()
        {
            InitializeComponent();
            this.Closed += UpdateInfillFloorWindow_Closed;
        }

        private void UpdateInfillFloorWindow_Closed(object? sender, EventArgs e)
        {
            (((sender as System.Windows.Window)?.DataContext) as IDisposable)?.Dispose();
        }
    }
}
