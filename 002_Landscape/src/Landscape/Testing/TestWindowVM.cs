/*
 * A view model for a test window: every assignment to IsChecked, and every run of CMD_SendKey,
 * sends key code 27 to Revit's main application window.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.WPF;
using DA.WPF.Extensions;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace Landscape.Testing
{
    public class TestWindowVM : BaseViewModel
    {
        private bool isChecked;
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                isChecked = value;
                // The key is sent on each assignment, even when the value does not change.
                SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
            }
        }
        public string Text { get; set; }
        public ICommand CMD_SendKey { get; set; }  
        public TestWindowVM()
        {
            // The command can always execute.
            CMD_SendKey = new RelayCommand<object>(
                p => true,
                p =>
                {
                    SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
                });
        }
    }
}
