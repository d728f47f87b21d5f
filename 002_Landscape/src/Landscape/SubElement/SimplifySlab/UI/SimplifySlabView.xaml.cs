/*
 * Window code-behind that loads its XAML and, after closing, disposes its DataContext when that
 * object implements IDisposable.
 */
using System;
using System.Windows;

namespace Landscape.SubElement.SimplifySlab.UI
{
    public partial class SimplifySlabView : DA_HC.Controls.Window
    {
        public SimplifySlabView()
        {
            this.InitializeComponent();
            this.Closed += (o, e) =>
            {
                if ((o as System.Windows.Window)?.DataContext is IDisposable dpc)
                    dpc.Dispose();
            };
        }
    }
}
