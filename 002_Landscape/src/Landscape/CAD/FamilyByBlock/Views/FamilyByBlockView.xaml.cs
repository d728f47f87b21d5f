/*
 * A dialog window that disposes its DataContext when it closes, if that object implements
 * IDisposable, so the view model's resources are released with the window.
 */
using System;
using System.Windows;

namespace Landscape.CAD.FamilyByBlock.Views
{
    /// <summary>
    /// Interaction logic for FamilyByBlockView.xaml
    /// </summary>
    public partial class FamilyByBlockView : DA_HC.Controls.Window
    {
        public FamilyByBlockView()
        {
            InitializeComponent();
            Closed += FamilyByBlockView_Closed;
        }

        private void FamilyByBlockView_Closed(object sender, EventArgs e)
        {
            if ((sender as Window)?.DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}
