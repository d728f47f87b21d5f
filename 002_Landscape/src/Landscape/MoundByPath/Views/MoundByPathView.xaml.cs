/*
 * Window code-behind that loads its XAML and ties its DataContext's lifetime to the window.
 */
using System;
using System.Windows;
using DA_HC.Controls;

namespace Landscape.MoundByPath.Views
{
    public partial class MoundByPathView : DA_HC.Controls.Window
    {
        public MoundByPathView()
        {
            InitializeComponent();
            // After the window closes, its DataContext is disposed if it implements IDisposable; a
            // null or non-disposable DataContext is skipped.
            Closed += (o, e) => (((o as System.Windows.Window)?.DataContext) as IDisposable)?.Dispose();
        }
    }
}
