/*
 * A WPF window for viewing and changing EDID and HDCP settings on several selected devices at
 * once. Selecting rows in the device grid stores the selection and runs the three refresh methods
 * on the UI thread. It also starts a timer that re-queries each selected device in parallel and
 * then refreshes again through the Dispatcher. The refresh methods merge each device's per-input
 * state into four shared HdmiInputs slots, showing Multiple or the "(Multiple)" EDID where devices
 * disagree. Combo box changes are held from DropDownOpened until DropDownClosed, so only a change
 * made while the list was open is sent to the devices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageEdid.xaml
    /// </summary>
    public partial class ManageEdid : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public ManageEdid(List<NvxDevice> DeviceList)
        {
            InitializeComponent();

            // The timer is created stopped, since both due time and period are Infinite; it only
            // starts when the grid selection changes.
            RefreshTimer = new Timer(RefreshAll, null, Timeout.Infinite, Timeout.Infinite);
            uiContext = SynchronizationContext.Current;

            // Devices flagged FirmwareVersionNotSupported are left out of the grid, so they can
            // never be selected or sent any command from this window.
            this.DeviceList = new ObservableCollection<NvxDevice>(DeviceList.Where(d => !d.FirmwareVersionNotSupported));

            // Four placeholder slots back the combined view; the refresh methods loop over
            // HdmiInputs.Count, so device inputs past index 3 are not shown here.
            HdmiInputs.Add(new NvxDevice.HdmiInput());
            HdmiInputs.Add(new NvxDevice.HdmiInput());
            HdmiInputs.Add(new NvxDevice.HdmiInput());
            HdmiInputs.Add(new NvxDevice.HdmiInput());

            // ItemsSource is set to these collection instances directly rather than bound, so the
            // lists must be changed in place; assigning a new collection to the property would
            // leave the controls on the old one.
            DeviceGrid.ItemsSource = this.DeviceList;
            CustomEdidListbox.ItemsSource = CustomEdidList;
        }

        public ObservableCollection<NvxDevice> DeviceList
        {
            get { return _DeviceList; }
            set
            {
                _DeviceList = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<NvxDevice.Edid> CustomEdidList
        {
            get { return _CustomEdidList; }
            set
            {
                _CustomEdidList = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<NvxDevice.HdmiInput> HdmiInputs
        {
            get { return _HdmiInputs; }
            set
            {
                _HdmiInputs = value;
                RaisePropertyChanged();
            }
        }

        public string Username { get; set; }
        public string Password { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters above call this
        /// without arguments.
        /// </summary>
        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// A shared placeholder EDID that is shown and selected when the selected devices have
        /// different current EDIDs; choosing it in a combo is reverted rather than applied.
        /// </summary>
        private static readonly NvxDevice.Edid MultipleEdid = NvxDevice.Edid.CreateEdid("(Multiple)", eNvxEdidType.Unknown);

        private ObservableCollection<NvxDevice> _DeviceList = new ObservableCollection<NvxDevice>();
        private ObservableCollection<NvxDevice.Edid> _CustomEdidList = new ObservableCollection<NvxDevice.Edid>();
        private ObservableCollection<NvxDevice.HdmiInput> _HdmiInputs = new ObservableCollection<NvxDevice.HdmiInput>();

        /// <summary>
        /// Replaced with a new list on each grid selection change rather than edited, so a timer
        /// callback already looping over the old list keeps a stable reference.
        /// </summary>
        private List<NvxDevice> SelectedDevices = new List<NvxDevice>();

        /// <summary>
        /// Holds the last SelectionChanged arguments from a combo until its drop-down closes, where
        /// they are compared and acted on.
        /// </summary>
        private struct SelectionChangedArgsPair
        {
            public object sender;
            public SelectionChangedEventArgs e;

            public SelectionChangedArgsPair(object sender, SelectionChangedEventArgs e)
            {
                this.sender = sender;
                this.e = e;
            }
        }

        /// <summary>
        /// Null means no selection change has happened since the drop-down last opened.
        /// </summary>
        private SelectionChangedArgsPair? NvxHdcpCapabilityArgs;
        private SelectionChangedArgsPair? NvxEdidSelectArgs;

        private Timer RefreshTimer;
        private SynchronizationContext uiContext;

        /// <summary>
        /// Timer callback, run on a thread-pool thread. Devices using AvioV2 query two paths and
        /// the others one. Parallel.ForEach returns only after every body has returned, and the
        /// merge then runs on the UI thread through Dispatcher.Invoke because it changes
        /// collections the controls display.
        /// </summary>
        private void RefreshAll(object O)
        {
            Parallel.ForEach(SelectedDevices, Device =>
            {
                if (Device.UsesAvioV2)
                {
                    Device.QueryPath(Username, Password, "EdidMgmnt");
                    Device.QueryPath(Username, Password, "AvioV2");
                }
                else
                {
                    Device.QueryPath(Username, Password, "AudioVideoInputOutput");
                }
            });

            Dispatcher.Invoke(() =>
            {
                RefreshCustomEdidList();
                RefreshHdcpData();
                RefreshEdidData();
            });
        }

        /// <summary>
        /// Collects the distinct Custom-type EDIDs across every input of every selected device. It
        /// then syncs CustomEdidList in place: with a current list {A, B} and a new set {B, C}, A
        /// is removed and C added, giving {B, C}.
        /// </summary>
        private void RefreshCustomEdidList()
        {
            List<NvxDevice.Edid> NewEdidList = new List<NvxDevice.Edid>();

            foreach (NvxDevice Device in SelectedDevices)
            {
                foreach (NvxDevice.HdmiInput Input in Device.HdmiInputs)
                {
                    foreach (NvxDevice.Edid Edid in Input.EdidList.Where(edid => edid.Type == eNvxEdidType.Custom))
                    {
                        if (!NewEdidList.Contains(Edid))
                        {
                            NewEdidList.Add(Edid);
                        }
                    }
                }
            }

            // Computed before removals so the two Except calls both compare against the unchanged
            // list; the removal loop uses ToList so the collection is not changed while being
            // enumerated.
            List<NvxDevice.Edid> toAdd = NewEdidList.Except(CustomEdidList).ToList();

            foreach (NvxDevice.Edid Edid in CustomEdidList.Except(NewEdidList).ToList())
            {
                CustomEdidList.Remove(Edid);
            }

            foreach (NvxDevice.Edid Edid in toAdd)
            {
                CustomEdidList.Add(Edid);
            }
        }

        /// <summary>
        /// For each port index, gathers the distinct HDCP capabilities across the selected devices.
        /// A device's port count is its HDMI, DM and USB-C inputs added together, all read from its
        /// HdmiInputs list.
        /// </summary>
        private void RefreshHdcpData()
        {
            Dictionary<int, List<eNvxHdcpCapability>> HdcpCapabilitiesList = new Dictionary<int, List<eNvxHdcpCapability>>();

            foreach (NvxDevice Device in SelectedDevices)
            {
                for (int x = 0; x < Device.NumberOfHdmiInputs + Device.NumberOfDmInputs + Device.NumberOfUsbCInputs; x++)
                {
                    if (!HdcpCapabilitiesList.ContainsKey(x))
                    {
                        HdcpCapabilitiesList.Add(x, new List<eNvxHdcpCapability>());
                    }

                    if (!HdcpCapabilitiesList[x].Contains(Device.HdmiInputs[x].HdcpCapability))
                    {
                        HdcpCapabilitiesList[x].Add(Device.HdmiInputs[x].HdcpCapability);
                    }
                }
            }

            // One distinct value is shown as is; two devices reporting X and Y on port 0 give
            // Multiple; a slot no selected device has, such as port 3 on two-input devices, gives
            // NA. With no devices selected every slot becomes NA.
            for (int x = 0; x < HdmiInputs.Count; x++)
            {
                if (HdcpCapabilitiesList.ContainsKey(x))
                {
                    if (HdcpCapabilitiesList[x].Count == 1)
                    {
                        HdmiInputs[x].HdcpCapability = HdcpCapabilitiesList[x][0];
                    }
                    else
                    {
                        HdmiInputs[x].HdcpCapability = eNvxHdcpCapability.Multiple;
                    }
                }
                else
                {
                    HdmiInputs[x].HdcpCapability = eNvxHdcpCapability.NA;
                }
            }
        }

        /// <summary>
        /// For each slot, keeps only the EDIDs found on every selected device that has that port.
        /// While the slot's list is empty the device's list is copied, and once it has entries it
        /// is intersected.
        /// </summary>
        private void RefreshEdidData()
        {
            for (int x = 0; x < HdmiInputs.Count; x++)
            {
                HdmiInputs[x].EdidList.Clear();
                HdmiInputs[x].CurrentEdid = null;

                foreach (NvxDevice Device in SelectedDevices)
                {
                    if (x < (Device.NumberOfHdmiInputs + Device.NumberOfDmInputs + Device.NumberOfUsbCInputs))
                    {
                        if (HdmiInputs[x].EdidList.Count() == 0)
                        {
                            HdmiInputs[x].EdidList = new ObservableCollection<NvxDevice.Edid>(Device.HdmiInputs[x].EdidList);
                        }
                        else
                        {
                            HdmiInputs[x].EdidList = new ObservableCollection<NvxDevice.Edid>(HdmiInputs[x].EdidList.Intersect(Device.HdmiInputs[x].EdidList));
                        }

                        // The first device with the port sets the current EDID. If any later
                        // device differs, the "(Multiple)" entry is added and selected; the next
                        // intersection can drop it, but it is added back while the devices still
                        // differ.
                        if (HdmiInputs[x].CurrentEdid == null)
                        {
                            HdmiInputs[x].CurrentEdid = Device.HdmiInputs[x].CurrentEdid;
                        }
                        else if (HdmiInputs[x].CurrentEdid != Device.HdmiInputs[x].CurrentEdid)
                        {
                            if (!HdmiInputs[x].EdidList.Contains(MultipleEdid))
                            {
                                HdmiInputs[x].EdidList.Add(MultipleEdid);
                            }

                            HdmiInputs[x].CurrentEdid = MultipleEdid;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On mouse enter, a logged-in device has its capabilities and input/output state re-read
        /// before a download can be clicked.
        /// </summary>
        private void DownloadOutputEdid_OnEnter(object sender, MouseEventArgs e)
        {
            NvxDevice SelectedDevice = (sender as StackPanel).DataContext as NvxDevice;

            if (SelectedDevice.HttpLoggedIn)
            {
                SelectedDevice.QueryPath(Username, Password, "DeviceCapabilities");
                SelectedDevice.QueryInputOutputSync(Username, Password);
            }
        }

        /// <summary>
        /// The row's device comes from the button's DataContext, and the download runs only if the
        /// save dialog is confirmed.
        /// </summary>
        private async void DownloadOutputEdid_OnClick(object sender, RoutedEventArgs e)
        {
            NvxDevice SelectedDevice = (sender as Button).DataContext as NvxDevice;
            SaveFileDialog FileChooser = new SaveFileDialog
            {
                Filter = "Crestron EDID documents (*.cedid)|*.cedid",
                Title = "Save Output EDID As"
            };

            if (FileChooser.ShowDialog() == true)
            {
                await SelectedDevice.DownloadOutputEdid(Username, Password, FileChooser.FileName);
            }
        }

        private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedDevices = DeviceGrid.SelectedItems.Cast<NvxDevice>().ToList();
            // Each selection change resets the schedule: first refresh after 2 seconds, then every
            // 10 seconds.
            RefreshTimer.Change(2000, 10000);

            // This handler already runs on the UI thread, so Invoke runs the refresh at once
            // before the handler returns.
            Dispatcher.Invoke(() =>
            {
                RefreshCustomEdidList();
                RefreshHdcpData();
                RefreshEdidData();
            });
        }

        /// <summary>
        /// Only inputs 0 and 1 of each device are checked for an in-use EDID. The prompt appears at
        /// most once: No cancels everything, and Yes stops the check and goes on to delete.
        /// </summary>
        private void DeleteEdid_OnClick(object sender, RoutedEventArgs e)
        {
            List<NvxDevice.Edid> SelectedEdids = CustomEdidListbox.SelectedItems.Cast<NvxDevice.Edid>().ToList();

            foreach (NvxDevice Device in SelectedDevices)
            {
                if (SelectedEdids.Contains(Device.HdmiInputs[0].CurrentEdid) || SelectedEdids.Contains(Device.HdmiInputs[1].CurrentEdid))
                {
                    MessageBoxResult Result = MessageBox.Show("One or more selected EDIDs are currently in use by the selected devices and cannot be deleted.\r\n\r\nWould you like to continue deleting from the remaining devices?", "EDID is in Use", MessageBoxButton.YesNo);
                    if (Result == MessageBoxResult.No)
                    {
                        return;
                    }
                    if (Result == MessageBoxResult.Yes)
                    {
                        break;
                    }
                }
            }

            foreach (NvxDevice.Edid Edid in SelectedEdids)
            {
                // An async lambda makes each body return at its first await, so ForEach returns
                // while deletes are still running; the refresh below therefore sees pre-delete
                // data, and a later timer refresh shows the result.
                _ = Parallel.ForEach(SelectedDevices, async Device =>
                  {
                      await Device.DeleteEdid(Username, Password, Edid.Name);
                  });
            }

            RefreshCustomEdidList();
        }

        /// <summary>
        /// Loads one .cedid file and sends it to the selected devices, first deleting any existing
        /// EDID of the same name.
        /// </summary>
        private void LoadEdid_OnClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog FileChooser = new OpenFileDialog
            {
                Filter = "Crestron EDID Files (*.cedid)|*.cedid",
                Multiselect = false,
                Title = "Open Crestron EDID File"
            };

            if (FileChooser.ShowDialog() == true)
            {
                string Filename = FileChooser.FileName;
                string EdidName = NvxDevice.Edid.GetNameFromFile(Filename);
                // Used only as the probe for the Contains checks below, which test whether a
                // device already holds an EDID matching this name and Custom type.
                NvxDevice.Edid NewEdid = NvxDevice.Edid.CreateEdid(EdidName, eNvxEdidType.Custom);

                // A file that yields a blank or whitespace name stops the load before any device
                // is touched.
                if (string.IsNullOrWhiteSpace(EdidName))
                {
                    return;
                }

                foreach (NvxDevice Device in SelectedDevices)
                {
                    // Compares against the current EDID names of inputs 0 and 1; as with delete,
                    // Yes ends the check and the load proceeds.
                    if (EdidName == Device.HdmiInputs[0].CurrentEdid.Name || EdidName == Device.HdmiInputs[1].CurrentEdid.Name)
                    {
                        MessageBoxResult Result = MessageBox.Show("And EDID with the same name is currently in use by one or more of the selected devices and cannot be modified.  Would you like to continue to load to the remaining devices?", "EDID is in Use", MessageBoxButton.YesNo);
                        if (Result == MessageBoxResult.No)
                        {
                            return;
                        }
                        if (Result == MessageBoxResult.Yes)
                        {
                            break;
                        }
                    }
                }

                int Attempted = 0;

                _ = Parallel.ForEach(SelectedDevices, async Device =>
                {
                    // Devices whose model name contains "-D" are skipped and not counted in
                    // Attempted.
                    if (!Device.ModelName.Contains("-D"))
                    {
                        // Counted before the first await: ForEach returns once every body has
                        // reached one, and the count is read right after.
                        Interlocked.Increment(ref Attempted);

                        if (Device.HdmiInputs[0].EdidList.Contains(NewEdid) || Device.HdmiInputs[1].EdidList.Contains(NewEdid))
                        {
                            await Device.DeleteEdid(Username, Password, EdidName);
                        }

                        await Device.SendEdid(Username, Password, Filename);
                    }
                });

                // Attempted counts the devices that were sent the file, which is reported as the
                // LoadEdid metric.
                var Metrics = new Dictionary<string, double> { { "Attempted", Attempted } };
                AnalyticsEngine.Instance.WriteEvent("General", "LoadEdid", null, Metrics, false);

                RefreshCustomEdidList();
            }
        }

        private void NvxHdcpCapability_DropDownOpened(object sender, EventArgs e)
        {
            NvxHdcpCapabilityArgs = null;
        }

        private void NvxHdcpCapability_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxHdcpCapabilityArgs = new SelectionChangedArgsPair(sender, e);
        }

        /// <summary>
        /// Acts only if a selection change happened while the list was open. Items are
        /// KeyValuePair&lt;Enum, string&gt;, and the enum key is the capability.
        /// </summary>
        private void NvxHdcpCapability_DropDownClosed(object sender, EventArgs e)
        {
            if (NvxHdcpCapabilityArgs != null)
            {
                ComboBox ChangedCombo = sender as ComboBox;
                // The port is the first run of digits in the combo's name minus one, so a name
                // such as "Input2" gives index 1.
                int Port = int.Parse(System.Text.RegularExpressions.Regex.Match(ChangedCombo.Name, @"\d+").Value) - 1;

                if ((NvxHdcpCapabilityArgs.Value.e.RemovedItems.Count > 0) && (NvxHdcpCapabilityArgs.Value.e.AddedItems.Count > 0))
                {
                    eNvxHdcpCapability Removed = (eNvxHdcpCapability)((KeyValuePair<Enum, string>)NvxHdcpCapabilityArgs.Value.e.RemovedItems[0]).Key;
                    eNvxHdcpCapability Added = (eNvxHdcpCapability)((KeyValuePair<Enum, string>)NvxHdcpCapabilityArgs.Value.e.AddedItems[0]).Key;

                    if (Removed != Added)
                    {
                        // A change away from NA, or to a value whose underlying number is
                        // negative, is reverted by reselecting the old item rather than sent.
                        if (Removed == eNvxHdcpCapability.NA || (int)Added < 0)
                        {
                            ChangedCombo.SelectedItem = NvxHdcpCapabilityArgs.Value.e.RemovedItems[0];
                        }
                        else
                        {
                            _ = Parallel.ForEach(SelectedDevices, async Device =>
                            {
                                await Device.SetHdcpCapability(Username, Password, Port, Added);
                            });
                        }
                    }
                }
            }

            // Cleared last because reverting SelectedItem above raises SelectionChanged again,
            // which would store new arguments.
            NvxHdcpCapabilityArgs = null;
        }

        private void NvxEdidSelect_DropDownOpened(object sender, EventArgs e)
        {
            NvxEdidSelectArgs = null;
        }

        private void NvxEdidSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxEdidSelectArgs = new SelectionChangedArgsPair(sender, e);
        }

        private void NvxEdidSelect_DropDownClosed(object sender, EventArgs e)
        {
            if (NvxEdidSelectArgs != null)
            {
                ComboBox ChangedCombo = sender as ComboBox;
                // Same digits-in-name rule as the HDCP combo gives the zero-based port.
                int Port = int.Parse(System.Text.RegularExpressions.Regex.Match(ChangedCombo.Name, @"\d+").Value) - 1;

                if ((NvxEdidSelectArgs.Value.e.RemovedItems.Count > 0) && (NvxEdidSelectArgs.Value.e.AddedItems.Count > 0))
                {
                    NvxDevice.Edid Removed = NvxEdidSelectArgs.Value.e.RemovedItems[0] as NvxDevice.Edid;
                    NvxDevice.Edid Added = NvxEdidSelectArgs.Value.e.AddedItems[0] as NvxDevice.Edid;

                    if (Removed != Added)
                    {
                        // Reverts when the previous item equals the blank EDID from CreateEdid()
                        // or the new choice is the "(Multiple)" placeholder; any other change is
                        // applied to that port on every selected device.
                        if (Removed == NvxDevice.Edid.CreateEdid() || Added == MultipleEdid)
                        {
                            ChangedCombo.SelectedItem = NvxEdidSelectArgs.Value.e.RemovedItems[0];
                        }
                        else
                        {
                            _ = Parallel.ForEach(SelectedDevices, async Device =>
                              {
                                  await Device.ApplyEdid(Username, Password, Port, Added);
                              });
                        }
                    }
                }
            }

            NvxEdidSelectArgs = null;
        }

        private void ManageEdid_OnClosed(object sender, EventArgs e)
        {
            // The refresh would otherwise go on querying the devices for a window no longer shown.
            RefreshTimer.Dispose();
        }
    }
}
