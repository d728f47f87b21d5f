/*
 * Code-behind window that loads its XAML content and, on close, disposes its data context if that
 * object is disposable.
 */
using System;
using System.Windows;
using DA_HC.Controls;

namespace Landscape.GroupTag.Views
{
    /// <summary>
    /// Логика взаимодействия для GroupTagView.xaml
    /// </summary>
    public partial class GroupTagView : DA_HC.Controls.Window
    {
        public GroupTagView() : base()
        {
            InitializeComponent();
            // A null or non-disposable DataContext is skipped without error.
            this.Closed += new System.EventHandler((o, e) => (((o as System.Windows.Window)?.DataContext) as IDisposable)?.Dispose());
        }
    }
}
