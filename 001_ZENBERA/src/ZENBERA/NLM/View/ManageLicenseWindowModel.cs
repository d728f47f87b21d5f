/*
 * Backs the license-management dialog by exposing the shared BQPMManage settings (license mode,
 * server address and port) as bindable properties and turning license checks into a status text
 * and colour. The constructor copies those settings into a State object before anything changes,
 * so Cancel can put them back, while OK keeps whatever the bindings wrote. Switching mode,
 * entering an activation key and logging out each call RefreshStatus. Its result flows through the
 * IsWorking setter into LicenseStatus, LicenseStatusColor and the standalone-only properties.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZENBERA.NLM.View
{
    internal class ManageLicenseWindowModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        public string CurrentVersion
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public string PCName
        {
            get
            {
                return System.Environment.MachineName;
            }
        }

        public string LicenseStatus
        {
            get { return _LicenseStatus; }
            set
            {
                _LicenseStatus = value;
                OnPropertyChanged(nameof(LicenseStatus));
            }
        }

        public bool IsWorking
        {
            get { return _IsWorking; }
            // Private, so only RefreshStatus decides the working state; each assignment also
            // recomputes the status text and colour, which keeps them in step with it.
            private set
            {
                _IsWorking = value;
                OnPropertyChanged(nameof(IsWorking));

                // When not working, the manager's own Status message is shown if it has one,
                // otherwise the generic text; e.g. an empty Status gives "Not Working" in red.
                LicenseStatus = _IsWorking ? "Working" : string.IsNullOrEmpty(m_BQPMManage.Status) ? "Not Working" : m_BQPMManage.Status;
                LicenseStatusColor = _IsWorking ? Brushes.DarkGreen : Brushes.Red;

                // The standalone owner, expiry date and logout visibility depend on the check
                // result, so bindings are told to re-read them; in network mode they are not
                // re-announced here.
                if (IsStandalone)
                {
                    OnPropertyChanged(nameof(SA_LicenseOwner));
                    OnPropertyChanged(nameof(SA_ExpiryDate));
                    OnPropertyChanged(nameof(SA_IsShowLogOut));
                }
            }
        }

        public Brush LicenseStatusColor
        {
            get { return _LicenseStatusColor; }
            set
            {
                _LicenseStatusColor = value;
                OnPropertyChanged(nameof(LicenseStatusColor));
            }
        }

        /// <summary>
        /// Server settings live on the shared manager rather than in this model, so edits apply to
        /// it at once and only Cancel's restore undoes them.
        /// </summary>
        public string ServerNameOrIP
        {
            get
            {
                return m_BQPMManage.ServerNameOrIp;
            }
            set
            {
                m_BQPMManage.ServerNameOrIp = value;
                OnPropertyChanged(nameof(ServerNameOrIP));
            }
        }
        public int ServerPort
        {
            get
            {
                return m_BQPMManage.ServerPort;
            }
            set
            {
                m_BQPMManage.ServerPort = value;
                OnPropertyChanged(nameof(ServerPort));
            }
        }

        public string SA_LicenseOwner
        {
            get
            {
                return m_BQPMManage?.BQPM_Standalone?.LicenseOwner;
            }
        }

        public string SA_ExpiryDate
        {
            get
            {
                return m_BQPMManage?.BQPM_Standalone?.ExpiryDateString;
            }
        }

        /// <summary>
        /// Logout is offered only for a working, non-trial standalone license; a missing standalone
        /// part gives false because the null-conditional comparisons then fail.
        /// </summary>
        public bool SA_IsShowLogOut
        {
            get
            {
                if((IsStandalone) && (m_BQPMManage?.BQPM_Standalone?.IsWorking == true) && (m_BQPMManage?.BQPM_Standalone?.IsTrial == false))
                    return true;

                return false;
            }
        }

        public bool IsStandalone
        {
            get
            {
                return (m_BQPMManage.LicenseType == LicenseType.Standalone);
            }
            // Only true is acted on; assigning false leaves the mode unchanged, so the mode
            // changes only when an option is selected, never by clearing one.
            set
            {
                if (value)
                {
                    m_BQPMManage.LicenseType = LicenseType.Standalone;
                    OnPropertyChanged(nameof(IsStandalone));
                    // Raised here as well as in IsWorking because the mode switch alone changes
                    // SA_IsShowLogOut, even before RefreshStatus updates the working state.
                    OnPropertyChanged(nameof(SA_LicenseOwner));
                    OnPropertyChanged(nameof(SA_ExpiryDate));
                    OnPropertyChanged(nameof(SA_IsShowLogOut));
                    RefreshStatus();
                }
            }
        }

        public bool IsNetwork
        {
            get
            {
                return (m_BQPMManage.LicenseType == LicenseType.Network);
            }
            set
            {
                // Unlike the standalone branch, no standalone properties are re-announced; the
                // RefreshStatus call refreshes them through IsWorking only when in standalone
                // mode.
                if (value)
                {
                    m_BQPMManage.LicenseType = LicenseType.Network;
                    OnPropertyChanged(nameof(IsNetwork));
                    RefreshStatus();
                }
            }
        }

        public ICommand CMD_OK { get; set; }
        public ICommand CMD_Cancel { get; set; }
        public ICommand CMD_EnterActivationKey { get; set; }
        public ICommand CMD_Logout { get; set; }

        public ManageLicenseWindowModel(ref BQPMManage bqpmManage)
        {
            m_BQPMManage = bqpmManage;
            // Taken before the setter calls below, so the snapshot holds the settings as they were
            // when the dialog opened.
            savedState = new State(m_BQPMManage);
            RefreshStatus();

            // Feeding the current mode back through the setters re-raises notifications for the
            // active option and runs RefreshStatus a second time; the false assignment does
            // nothing.
            IsStandalone = (m_BQPMManage.LicenseType == LicenseType.Standalone);
            IsNetwork = (m_BQPMManage.LicenseType == LicenseType.Network);

            // Self-assignments whose effect is to raise change notifications for the server
            // fields.
            ServerNameOrIP = m_BQPMManage.ServerNameOrIp;
            ServerPort = m_BQPMManage.ServerPort;

            // Each command receives the dialog window as its parameter and is disabled when it is
            // null; OK closes with DialogResult true and keeps the edits.
            CMD_OK = new RelayCommand<Window>((p) => { return p != null ? true : false; }, (p) =>
            {
                p.DialogResult = true;
                p.Close();
            });


            CMD_Cancel = new RelayCommand<Window>((p) => { return p != null ? true : false; }, (p) =>
            {
                // Restore runs before closing so the caller sees the original mode, port and
                // server once the dialog returns false.
                savedState.Restore(m_BQPMManage);
                p.DialogResult = false;
                p.Close();
            });

            // Available only in standalone mode; the status is checked again afterwards because
            // the entered key can change whether the license works.
            CMD_EnterActivationKey = new RelayCommand<Window>((p) => { return (p != null) && IsStandalone; }, (p) =>
            {
                m_BQPMManage.EnterActivationKey(p, true);
                RefreshStatus();
            });

            CMD_Logout = new RelayCommand<Window>((p) => {  return (p != null) && IsStandalone; }, (p) =>
            {
                try
                {
                    // If Logout throws, RefreshStatus and the success message are skipped and the
                    // exception text is shown instead, so the displayed status stays as it was.
                    m_BQPMManage.BQPM_Standalone.Logout();
                    RefreshStatus();
                    MessageBox.Show(p, "Log out succesfully.\nYou can now use this license on other PC.", "Logout", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(p, "Failed to logout: " + ex.Message, "Logout", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        /// <summary>
        /// Sends a fresh 4-character random string to CheckLicense_V3, decrypts the reply and
        /// counts the license as working only when that string is found starting at index 1; any
        /// other position, or absence (-1), sets IsWorking to false.
        /// </summary>
        private void RefreshStatus()
        {
            var randomString = Support.GenerateRandomString(4);
            if (Encryption_V3.Decrypt(m_BQPMManage.CheckLicense_V3(randomString)).IndexOf(randomString) == 1)
                IsWorking = true;
            else
                IsWorking = false;
        }

        /// <summary>
        /// Minimal ICommand that casts the WPF command parameter to T and forwards it to the given
        /// delegates; a null canExecute means always enabled, a null execute is rejected.
        /// </summary>
        class RelayCommand<T> : ICommand
        {
            readonly Predicate<T> _canExecute;
            readonly Action<T> _execute;

            public RelayCommand(Predicate<T> canExecute, Action<T> execute)
            {
                if (execute == null)
                    throw new ArgumentNullException("execute");

                _canExecute = canExecute;
                _execute = execute;
            }

            public bool CanExecute(object parameter)
            {
                // If the cast or the predicate throws, for instance when the parameter is not a T,
                // the command reports itself as executable.
                try
                {
                    return _canExecute == null ? true : _canExecute((T)parameter);
                }
                catch (Exception)
                {
                    return true;
                }
            }

            public void Execute(object parameter)
            {
                _execute((T)parameter);
            }

            /// <summary>
            /// Forwarding to CommandManager.RequerySuggested lets WPF re-evaluate CanExecute on its
            /// own input and focus events, which is how the standalone-only commands enable after a
            /// mode switch.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }
        }

        private BQPMManage m_BQPMManage;
        /// <summary>
        /// Holds only mode, port and server name; the working state and standalone data are not
        /// part of it, so Cancel does not undo an activation or logout.
        /// </summary>
        private class State
        {
            public ZENBERA.NLM.LicenseType LicenseType { get; }
            public int ServerPort { get; }
            public string ServerNameOrIp { get; }

            public State(BQPMManage bQPMManage)
            {
                this.LicenseType = bQPMManage.LicenseType;
                this.ServerPort = bQPMManage.ServerPort;
                this.ServerNameOrIp = bQPMManage.ServerNameOrIp;
            }

            public void Restore(BQPMManage bQPMManage)
            {
                bQPMManage.LicenseType = this.LicenseType;
                bQPMManage.ServerPort = this.ServerPort;
                bQPMManage.ServerNameOrIp = this.ServerNameOrIp;
            }
        }

        private State savedState;
        private string _LicenseStatus;
        private bool _IsWorking;
        private Brush _LicenseStatusColor;
    }
}
