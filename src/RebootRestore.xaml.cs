/*
 * Shows a window listing devices so the user can reboot or restore several of them at once. Each
 * device is wrapped in a UserTask whose Enable flag backs a checkbox row in TaskGrid. The Reboot
 * and Restore handlers act on the checked rows, and Restore first asks for confirmation through a
 * ConfirmWithWord dialog. Checked devices that are not logged in over HTTP are unchecked instead
 * of processed. The highlight buttons check or uncheck the rows currently selected in the grid.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using NVXTool;

namespace NVXTool
{
    public partial class RebootRestore : Window, System.ComponentModel.INotifyPropertyChanged
    {

        #region Locals

        /// <summary>
        /// Lets bindings to Tasks update when the whole collection is replaced.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Starts empty and is filled by the constructor.
        /// </summary>
        private ObservableCollection<UserTask> _Tasks = new ObservableCollection<UserTask>();

        /// <summary>
        /// Pairs one device with its checkbox state and raises change notifications, so the grid
        /// updates when code flips Enable.
        /// </summary>
        public class UserTask : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _Enable;
            private NvxDevice _Device;

            public UserTask(NvxDevice device)
            {
                this.Device = device;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
            }

            public bool Enable
            {
                get { return _Enable; }
                set
                {
                    _Enable = value;
                    RaisePropertyChanged("Enable");
                }
            }

            public NvxDevice Device
            {
                get { return _Device; }
                set
                {
                    _Device = value;
                    RaisePropertyChanged("Device");
                }
            }
        }

        #endregion

        /// <summary>
        /// Adds one row per device in enumeration order, all unchecked because Enable defaults to
        /// false; an empty sequence gives an empty grid.
        /// </summary>
        public RebootRestore(IEnumerable<NvxDevice> devices)
        {
            InitializeComponent();
            foreach (NvxDevice d in devices) { Tasks.Add(new UserTask(d)); }
        }

        #region Properties

        public ObservableCollection<UserTask> Tasks
        {
            get { return _Tasks; }
            set
            {
                // The constructor adds to the existing collection, while assigning a new one here
                // rebinds the grid through the notification.
                _Tasks = value;
                RaisePropertyChanged("Tasks");
            }
        }
        #endregion

        #region Events

        private void Reboot_OnClick(object sender, RoutedEventArgs e)
        {
            // The checked rows are captured once, so the count test and the loop see the same set.
            List<UserTask> TasksToProcess = Tasks.Where(t => t.Enable).ToList();
            if (TasksToProcess.Count() == 0)
            {
                MessageBox.Show("No devices selected.");
            }
            else
            {
                foreach (UserTask t in TasksToProcess)
                {
                    // A device without an HTTP login gets no reboot and is unchecked instead; for
                    // example, with three checked rows and one not logged in, two reboots are sent
                    // and one row is cleared.
                    if (t.Device.HttpLoggedIn)
                    {
                        t.Device.Reboot("", "");
                    }
                    else t.Enable = false;
                }
            }
        }

        private void Restore_OnClick(object sender, RoutedEventArgs e)
        {
            List<UserTask> TasksToProcess = Tasks.Where(t => t.Enable).ToList();
            if (TasksToProcess.Count() == 0)
            {
                MessageBox.Show("No devices selected.");
            }
            else
            {
                // The modal dialog is owned by and centered on this window, and the message
                // carries the count, e.g. "restore 2 device(s)".
                bool? result = new ConfirmWithWord(string.Format(
                        "You are attempting to restore {0} device(s).  Are you sure you want to do this?",
                        (TasksToProcess.Count())), "RESTORE")
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
                // ShowDialog returns a nullable bool, so a false result or a dialog closed without
                // an answer (null) restores nothing.
                if (result == true)
                {
                    foreach (UserTask t in TasksToProcess)
                    {
                        if (t.Device.HttpLoggedIn)
                        {
                            t.Device.RestoreViaHttp("", "");
                        }
                        else t.Enable = false;
                    }
                }
            }
        }


        private void SelectHighlighted_OnClick(object sender, RoutedEventArgs e)
        {
            // Only highlighted rows whose device is logged in over HTTP become checked, so rows
            // that would just be unchecked again by the buttons stay clear.
            foreach (UserTask t in TaskGrid.SelectedItems.Cast<UserTask>().Where(t => t.Device.HttpLoggedIn))
            {
                t.Enable = true;
            }
        }

        private void DeselectHighlighted_OnClick(object sender, RoutedEventArgs e)
        {

            // Unchecking applies to every highlighted row, whatever its login state.
            foreach (UserTask t in TaskGrid.SelectedItems.Cast<UserTask>())
            {
                t.Enable = false;
            }

        }
        #endregion
    }
}
