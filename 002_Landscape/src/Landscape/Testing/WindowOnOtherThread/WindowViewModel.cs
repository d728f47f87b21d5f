using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Landscape.Testing.WindowOnOtherThread
{
    internal partial class WindowViewModel : ObservableObject
    {
        /// <summary>
        /// The backing field for Counting. SetProperty raises change notification only when the
        /// value differs.
        /// </summary>
        private int _Counting;
        public int Counting
        {
            get => _Counting;
            set => SetProperty(ref _Counting, value);
        }

        /// <summary>
        /// The RelayCommand attribute generates a ChangeCommand property. Running it sends key code
        /// 27 to Revit's main window.
        /// </summary>
        [RelayCommand]
        private void Change()
        {
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
        }
    }
}
