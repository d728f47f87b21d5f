/*
 * Placement dialog code-behind; on close it disposes its DataContext when that implements
 * IDisposable.
 */
using System;
using System.Windows;

namespace Landscape.ElementOnPath.UI
{
    /// <summary>
    /// Interaction logic for ElementOnPathView.xaml
    /// </summary>
    public partial class ElementOnPathView : DA_HC.Controls.Window
    {
        public ElementOnPathView()
        {
            InitializeComponent();
            this.Closed += (o, e) => (((o as Window)?.DataContext) as IDisposable)?.Dispose();
        }
    }
}
