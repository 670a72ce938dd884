/*
 * Sets a new password for the current user on many devices at once. Devices with unsupported
 * firmware are left out, and each remaining device gets a row, with the window subscribed to its
 * action results. A result updates its row's status when its path names the current username. The
 * start button checks the new password, then sets it on each enabled device one after another, and
 * the window unsubscribes from all devices when it closes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for GlobalPassword.xaml
    /// </summary>
    public partial class GlobalPassword : Window
    {
        private ObservableCollection<PasswordTask> PasswordTasks;
        /// <summary>
        /// Shared credentials: the current password box writes to GV.Password and the username box
        /// is bound to GV.Username, so both windows work from the same values.
        /// </summary>
        private GlobalVars GV = GlobalVars.Instance;

        public GlobalPassword(ObservableCollection<NvxDevice> NvxDevices)
        {
            InitializeComponent();
            PasswordTasks = new ObservableCollection<PasswordTask>();

            foreach (NvxDevice D in NvxDevices)
            {
                if (!D.FirmwareVersionNotSupported)
                {
                    PasswordTasks.Add(new PasswordTask(D));
                    D.OnActionResult += Device_OnActionResult;
                }
            }

            DeviceDataGrid.ItemsSource = PasswordTasks;

            // Initial passwords... username is completed by bindings.           
            CurrentPasswordBox.Password = GV.Password;
            
            // Capture where someone may update the password on the main window first.
            CurrentPasswordBox.PasswordChanged += (s, e) =>
            {
                GV.Password = CurrentPasswordBox.Password;
            };

            // Two-way, so editing the username here changes GV.Username, which
            // Device_OnActionResult compares result paths against.
            BindingOperations.SetBinding(UsernameTextbox, TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(GV, "Username"));
        }

        #region PasswordTask
        /// <summary>
        /// One row per supported device: whether it is included, and a status text filled by the
        /// start button and by device results.
        /// </summary>
        private class PasswordTask : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }

            private bool _Enabled = true;
            public bool Enabled { get => _Enabled; set { _Enabled = value; RaisePropertyChanged(); } }
            private string _Status;
            public string Status { get => _Status; set { _Status = value; RaisePropertyChanged(); } }
            private NvxDevice _Device;
            public NvxDevice Device { get => _Device; set { _Device = value; RaisePropertyChanged(); } }

            public PasswordTask(NvxDevice D)
            {
                Device = D;
            }

            
        }
        #endregion

        private void Device_OnActionResult(object sender, NvxDevice.ActionResultEventArgs e)
        {
            NvxDevice S = sender as NvxDevice;
            // Results from devices with no row here find no task and are ignored.
            PasswordTask T = PasswordTasks.Where(P => (P.Device as DiscoveredDevice) == (S as DiscoveredDevice)).FirstOrDefault();

            // HttpSetPassword writes Device.Users.User.<name>.Password, and its result names that path.
            if ((T != null) && (e.Path == "Device.Users.User." + GV.Username))
            {
                T.Status = e.StatusInfo.ToTitleCase();
            }
        }

        /// <summary>
        /// Rejects a new password shorter than 8 characters or one that differs from the
        /// confirmation; for example, a 7-character password stops here. Devices are then handled
        /// one at a time, each row set to In Progress before its request.
        /// </summary>
        private async void StartButton_OnClick(object sender, RoutedEventArgs e)
        {
            

            string NewPassword = NewPasswordBox.Password;

            // Length counts UTF-16 characters, so 8 is a character count, not a byte count.
            if (NewPasswordBox.Password.Length < 8)
            {
                MessageBox.Show("Your password must be at least 8 characters long.", "Password is too short");
                return;
            }

            if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
            {
                MessageBox.Show("Your new password and confirmation password do not match.", "Password mismatch");
                return;
            }
            
            foreach(PasswordTask T in PasswordTasks)
            {
                if (T.Enabled)
                {
                    T.Status = "In Progress";
                    // Awaited, so the login state read below is the one this request left.
                    await T.Device.HttpSetPassword(GV.Username, GV.Password, NewPassword);

                    // If the request left the device logged out, the row shows Login Failure,
                    // replacing any status the result handler set.
                    if (!T.Device.HttpLoggedIn)
                    {
                        T.Status = "Login Failure";
                    }
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The devices outlive this window, so it stops handling their results.
            foreach (PasswordTask T in PasswordTasks)
                T.Device.OnActionResult -= Device_OnActionResult;
            base.OnClosed(e);
        }
        
    }
}
