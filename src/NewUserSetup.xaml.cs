/*
 * Sets an initial username and password on a chosen subset of devices. The constructor wraps each
 * device in a UserSetupTask whose Enable flag marks it for setup; the highlight buttons or the
 * grid's own bindings change that flag. The username setter and the two password-change handlers
 * keep three OK flags current, and the Set User click checks them before sending the credentials
 * to each enabled device over SSH or HTTP, depending on firmware version. A running count of
 * handled devices is kept across clicks and is reported once as an analytics event when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for NewUserSetup.xaml
    /// </summary>
    public partial class NewUserSetup : Window, INotifyPropertyChanged
    {
        #region Prism Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name so XAML bindings on this window refresh; the
        /// setters below pass nameof explicitly rather than relying on CallerMemberName.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        #endregion

        #region General Properties

        /// <summary>
        /// Results from the setup
        /// </summary>
        private int NumberOfDevicesSetup = 0;

        /// <summary>
        /// One row per device passed to the constructor; rows are added there and not removed
        /// anywhere in this class.
        /// </summary>
        private ObservableCollection<UserSetupTask> _Tasks = new ObservableCollection<UserSetupTask>();

        public ObservableCollection<UserSetupTask> Tasks
        {
            get { return _Tasks; }
            set
            {
                // Replacing the whole collection needs this notification for the grid to rebind;
                // adds and removes on the existing collection are reported by ObservableCollection
                // itself.
                _Tasks = value;
                RaisePropertyChanged(nameof(Tasks));
            }
        }

        /// <summary>
        /// A grid row pairing one device with an opt-in flag; Enable starts false, so no device is
        /// set up until the user ticks or selects it.
        /// </summary>
        public class UserSetupTask : INotifyPropertyChanged
        {
            #region Prism Members

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Notifies bindings on this row, which lets a checkbox reflect Enable changes made in
            /// code by the select and deselect handlers.
            /// </summary>
            protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
                }
            }

            #endregion

            private bool _Enable;
            private NvxDevice _Device;

            public UserSetupTask(NvxDevice device)
            {
                // Assigns through the property, so a notification fires, but nothing can be
                // subscribed yet inside the constructor.
                Device = device;
            }

            public bool Enable
            {
                get { return _Enable; }
                set
                {
                    _Enable = value;
                    RaisePropertyChanged(nameof(Enable));
                }
            }

            public NvxDevice Device
            {
                get { return _Device; }
                set
                {
                    _Device = value;
                    RaisePropertyChanged(nameof(Device));
                }
            }
        }

        /// <summary>
        /// Private backing of public Username.
        /// </summary>
        private string _Username = string.Empty;

        /// <summary>
        /// Each assignment recomputes UsernameOK before notifying, so " " gives false and "admin"
        /// gives true; null also gives false.
        /// </summary>
        public string Username
        {
            get { return _Username; }
            set
            {
                _Username = value;
                UsernameOK = !string.IsNullOrWhiteSpace(value);
                RaisePropertyChanged(nameof(Username));
            }
        }

        private bool _UsernameOK;
        public bool UsernameOK
        {
            get { return _UsernameOK; }
            set
            {
                _UsernameOK = value;
                RaisePropertyChanged(nameof(UsernameOK));
            }
        }

        private bool _PasswordOK;
        public bool PasswordOK
        {
            get { return _PasswordOK; }
            set
            {
                _PasswordOK = value;
                RaisePropertyChanged(nameof(PasswordOK));
            }
        }

        private bool _ConfirmPasswordOK;
        public bool ConfirmPasswordOK
        {
            get { return _ConfirmPasswordOK; }
            set
            {
                _ConfirmPasswordOK = value;
                RaisePropertyChanged(nameof(ConfirmPasswordOK));
            }
        }

        #endregion

        /// <summary>
        /// Rows follow the enumeration order of devices, and the sequence is walked exactly once.
        /// </summary>
        public NewUserSetup(IEnumerable<NvxDevice> devices)
        {
            InitializeComponent();
            foreach (var device in devices)
                Tasks.Add(new UserSetupTask(device));
        }

        /// <summary>
        /// Runs only when all three flags are true. It collects the enabled devices, refuses an
        /// empty selection, and then sends the same credentials to each device in turn.
        /// </summary>
        private void SetUser_OnClick(object sender, RoutedEventArgs e)
        {
            if (UsernameOK && PasswordOK && ConfirmPasswordOK)
            {
                var username = Username;
                var password = PasswordBox.Password;
                // ToList takes a snapshot of the ticked devices, so the loop below works on a
                // fixed list even if a row is toggled while it runs.
                var enabledDevices = Tasks.Where(t => t.Enable).Select(t => t.Device).ToList();
                if (enabledDevices.Count() == 0)
                {
                    MessageBox.Show("No Devices Selected");
                    return;
                }
                // A firmware version at or above the first Version literal and strictly below the
                // second takes the SSH path. Every other version, including one exactly equal to
                // the upper literal, takes the HTTP path.
                foreach (var dev in enabledDevices)
                {
                    // Note, for devices in this firmware range, we will enforce SSH-only account setup.
                    if (dev.FirmwareVersion >= new Version(7,1,5259,37) && dev.FirmwareVersion < new Version(7, 1, 5259, 76))
                        dev.SshSetInitialPassword(username, password);
                    else
                        dev.HttpSetInitialPassword(username, password);
                    // Counted after each call returns. Clicking twice with the same three devices
                    // ticked gives a total of six.
                    NumberOfDevicesSetup++;
                }
            }
            else
            {
                // Reached when any of the username, password or confirmation flags is false;
                // nothing is sent.
                MessageBox.Show("Please correct the username and password errors.");
            }
        }

        /// <summary>
        /// Both change handlers run identical checks, so the flags stay right whichever box is
        /// edited. PasswordOK needs at least 8 characters; ConfirmPasswordOK also needs the two
        /// boxes to match exactly. For example "abcdefgh" twice sets both true, while "abc" twice
        /// sets both false.
        /// </summary>
        private void Password_OnChange(object sender, RoutedEventArgs e)
        {
            PasswordOK = PasswordBox.Password.Length >= 8;
            ConfirmPasswordOK = (PasswordBox.Password.Length >= 8) && (PasswordBox.Password == ConfirmPasswordBox.Password);
        }

        /// <summary>
        /// Same rules as Password_OnChange, repeated so that editing the confirmation box alone
        /// re-evaluates the match.
        /// </summary>
        private void ConfirmPassword_OnChange(object sender, RoutedEventArgs e)
        {
            PasswordOK = PasswordBox.Password.Length >= 8;
            ConfirmPasswordOK = (PasswordBox.Password.Length >= 8) && (PasswordBox.Password == ConfirmPasswordBox.Password);
        }

        /// <summary>
        /// Affects only rows highlighted in TaskGrid; each row's setter notifies, so its checkbox
        /// updates.
        /// </summary>
        private void SelectHighlighted_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var task in TaskGrid.SelectedItems.Cast<UserSetupTask>())
                task.Enable = true;
        }

        /// <summary>
        /// Clears Enable on the highlighted rows only; rows that are ticked but not highlighted
        /// keep their state.
        /// </summary>
        private void DeselectHighlighted_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var task in TaskGrid.SelectedItems.Cast<UserSetupTask>())
                task.Enable = false;
        }

        /// <summary>
        /// Writes the event only if at least one device was attempted, with the count sent as a
        /// double under "Attempted"; the close itself is never cancelled here.
        /// </summary>
        private void Window_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (NumberOfDevicesSetup > 0)
            {
                AnalyticsEngine.Instance.WriteEvent("General", "FirstBootSetup", null,
                    new Dictionary<string, double>
                    {
                        {"Attempted", NumberOfDevicesSetup},
                    });
            }
        }

    }
}
