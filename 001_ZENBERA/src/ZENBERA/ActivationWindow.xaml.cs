/*
 * A dialog that collects an email and an activation code and checks them through a caller-supplied
 * activation function. The window is its own data context, so bindings read and write Email and
 * ActivationCode directly. The OK button passes the window and both values to the function; a true
 * result closes the dialog with DialogResult true, and a false result blocks the UI thread for a
 * delay. The nested command enables activation only when the code is non-blank and the email
 * contains "@", and records that choice in IsActivateClick.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZENBERA
{
    /// <summary>
    /// ActivationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Receives the dialog itself plus the entered values, and returns whether activation
        /// succeeded.
        /// </summary>
        public delegate bool ActivationFunction(Window window, string email, string code);
        private readonly ActivationFunction activationFunction;

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region 属性
        public string Email { get; set; }
        public string ActivationCode { get; set; }

        public bool IsActivateClick { get; set; } = false;


        public ICommand CMD_Activate { get; set; }
        #endregion

        public ActivationWindow(ActivationFunction activationFunction)
        {
            InitializeComponent();
            // The first lambda is the enable test and the second is the action; the action only
            // flags the click and closes, without calling activationFunction.
            CMD_Activate = new RelayCommand<object>(p =>
            {
                if (!string.IsNullOrWhiteSpace(this.ActivationCode))
                {
                    // "a@b" passes this check, while "ab" or whitespace fails it.
                    return !string.IsNullOrWhiteSpace(this.Email) && this.Email.IndexOf("@") >= 0;
                }

                return false;
            }, p =>
            {
                this.IsActivateClick = true;
                this.Close();

            });

            // Bindings on this window resolve against its own properties.
            this.DataContext = this;
            this.activationFunction = activationFunction;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult also closes a window opened with ShowDialog. WPF throws
            // InvalidOperationException if the window was opened any other way.
            this.DialogResult = false;
            this.IsActivateClick = false;
            this.Close();
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void MetroWindow_Activated(object sender, EventArgs e)
        {
            // Clears the flag each time the window regains focus.
            this.IsActivateClick = false;
        }

        /// <summary>
        /// Advanced once per failed activation in btnOK_Click.
        /// </summary>
        private int count = 1;

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (this.activationFunction(this, this.Email, this.ActivationCode))
            {
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                System.Threading.Thread.Sleep(1000 * (2 ^ this.count++));
            }
        }


        private class RelayCommand<T> : ICommand
        {
            #region Fields 

            readonly Predicate<T> _canExecute;
            readonly Action<T> _execute;

            #endregion // Fields 

            #region Constructors 

            public RelayCommand(Predicate<T> canExecute, Action<T> execute)
            {
                if (execute == null)
                    throw new ArgumentNullException("execute");

                _canExecute = canExecute;
                _execute = execute;
            }



            #endregion // Constructors 

            #region ICommand Members 

            public bool CanExecute(object parameter)
            {
                try
                {
                    // With no predicate, the command is always executable.
                    return _canExecute == null ? true : _canExecute((T)parameter);
                }
                catch { return true; }
            }

            public event EventHandler CanExecuteChanged
            {
                // WPF re-evaluates CanExecute whenever CommandManager suggests a requery, for
                // example after input. This keeps the enabled state current as the fields change.
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                _execute((T)parameter);
            }

            #endregion // ICommand Members 
        }

    }
}
