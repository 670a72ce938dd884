/*
 * Runs the main window's discovery, refresh and checking work. On load it validates the license
 * under a mutex and binds menu items to license flags on GV. Discovery events add NVX devices and
 * directors to GV's collections on the UI thread and wire each device's events back to handlers
 * here. Refresh queries the devices shown in the grid in parallel and reports progress and
 * analytics. One-shot timers delay the multicast MAC and IP table collision scans until a burst of
 * updates has settled. The ApplicationClosing flag, set when the window closes, stops the refresh
 * and discovery loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using static NVXTool.NvxDevice;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        #region Form Events

        /// <summary>
        /// Runs the license check, binds license-dependent menu items, and then starts the update
        /// check.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // A zero timeout makes WaitOne return at once; if the mutex is held elsewhere,
            // validation is skipped and GV.License keeps whatever value it already had.
            if (LicenseMutex.WaitOne(TimeSpan.Zero))
            {
                ValidateLicense();
                LicenseMutex.ReleaseMutex();
            }

            // Show read-only mode
            BindingOperations.SetBinding(MenuDeviceSetIgmp, IsEnabledProperty,
                BindingHelper.CreateOneWayBindingWithConverter(GV, "License.Features.ReadOnly",
                    new InverseBooleanConverter(), null));

            // Show global password
            BindingOperations.SetBinding(MenuDeviceSetPassword, IsEnabledProperty,
                BindingHelper.CreateOneWayBinding(GV, "License.Features.AllowGlobalPassword"));
            // Visibility is bound to the same flag as IsEnabled, so a feature the license lacks is
            // hidden rather than just greyed out.
            BindingOperations.SetBinding(MenuDeviceSetPassword, VisibilityProperty,
                BindingHelper.CreateOneWayBindingWithConverter(GV, "License.Features.AllowGlobalPassword",
                    new BooleanToVisibilityConverter(), null));

            // Show Director utilities
            BindingOperations.SetBinding(MenuDeviceDirectorUtilities, IsEnabledProperty,
                BindingHelper.CreateOneWayBinding(GV, "License.Features.AllowDirectorUtilities"));
            BindingOperations.SetBinding(MenuDeviceDirectorUtilities, VisibilityProperty,
                BindingHelper.CreateOneWayBindingWithConverter(GV, "License.Features.AllowDirectorUtilities",
                    new BooleanToVisibilityConverter(), null));

            // Display update banner
            BindingOperations.SetBinding(MenuUpdates, VisibilityProperty,
                BindingHelper.CreateOneWayBindingWithConverter(GV, "ApplicationUpdatesAvailable",
                    new BooleanToVisibilityConverter(), null));

            // Called after the bindings are set, so a later change to ApplicationUpdatesAvailable
            // shows MenuUpdates through its binding.
            GV.CheckForUpdates();
        }

        /// <summary>
        /// The return value of ValidateLicenseKey is ignored; GV.License always receives the parsed
        /// out value, and the menu bindings above follow that value.
        /// </summary>
        private void ValidateLicense()
        {
            var key = Licensing.ReadLicenseKey();
            NvxLicense parsedKey;
            Licensing.ValidateLicenseKey(key, out parsedKey);
            GV.License = parsedKey;
        }

        /// <summary>
        /// Recomputed on every collection change by counting firmware major versions across all
        /// discovered devices.
        /// </summary>
        private void DiscoveredNvxDevices_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            int Nvx1Count =
                GV.DiscoveredNvxDevices.Where(x => x.FirmwareVersion.Major == 1).Count();
            int Nvx2Count = GV.DiscoveredNvxDevices.Where(x => x.FirmwareVersion.Major == 2).Count();

            // True only when both generations are present. For example, 3 devices on major 1 and 0
            // on major 2 gives false, while 3 and 1 gives true. Majors other than 1 and 2 count
            // toward neither.
            FirmwareConflict = Nvx1Count > 0 && Nvx2Count > 0;
        }

        /// <summary>
        /// Reschedules only while auto refresh is enabled; otherwise the new interval takes effect
        /// when the checkbox next creates or changes the timer.
        /// </summary>
        private void GV_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AutoRefreshInterval" && GV.EnableAutoRefresh)
            {
                // The interval is in seconds and is used as both due time and period, so the next
                // refresh fires a full interval after the change. For example, 30 gives a first
                // run at 30 s and then every 30 s.
                AutoRefreshTimer.Change(new TimeSpan(0, 0, GV.AutoRefreshInterval), new TimeSpan(0, 0, GV.AutoRefreshInterval));
            }
        }

        #endregion

        #region Auto Discovery

        /// <summary>
        /// Classifies each discovered unit by model name prefix and adds it once per IP address.
        /// The checks and additions run inside Dispatcher.Invoke, so the duplicate test and the Add
        /// happen together on the UI thread.
        /// </summary>
        private void AutoDiscovery_OnDeviceDiscovered(object sender, DiscoveredDeviceEventArgs e)
        {
            try
            {
                // This test must come before the "DM-NVX" test, because every "DM-NVX-DIR" name
                // also starts with "DM-NVX" and would otherwise be added as an ordinary device.
                if (e.Device?.ModelName?.StartsWith("DM-NVX-DIR") == true)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (GV.DiscoveredDirectors.Where(d => d.IpAddress.Equals(e.Device.IpAddress)).Count() == 0)
                        {
                            GV.DiscoveredDirectors.Add(new NvxDirector(e.Device));
                        }
                    });
                }
                else if (e.Device?.ModelName?.StartsWith("DM-NVX") == true)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (GV.DiscoveredNvxDevices.Where(d => d.IpAddress.Equals(e.Device.IpAddress)).Count() == 0)
                        {
                            NvxDevice d = new NvxDevice(e.Device);
                            d.OnReboot += NvxDevice_OnReboot;
                            d.OnError += NvxDevice_OnError;
                            d.MulticastMacChanged += NvxDevice_MulticastMacChanged;
                            d.OnMulticastChange += NvxDevice_OnMulticastChange;
                            d.OnActionResult += NvxDevice_OnActionResult;
                            d.OnIpTableUpdate += NvxDevice_OnIpTableUpdate;
                            // Using each collection as its own lock lets WPF bindings read these
                            // collections while other threads change them, as long as writers lock
                            // on the same object. All of them are registered before the device
                            // reaches GV, which the grid binds to.
                            BindingOperations.EnableCollectionSynchronization(d.HdmiInputs[0].EdidList, d.HdmiInputs[0].EdidList);
                            BindingOperations.EnableCollectionSynchronization(d.HdmiInputs[1].EdidList, d.HdmiInputs[1].EdidList);
                            BindingOperations.EnableCollectionSynchronization(d.HdmiInputs[2].EdidList, d.HdmiInputs[2].EdidList);
                            BindingOperations.EnableCollectionSynchronization(d.HdmiInputs[3].EdidList, d.HdmiInputs[3].EdidList);
                            BindingOperations.EnableCollectionSynchronization(d.XioSubscriptions, d.XioSubscriptions);
                            BindingOperations.EnableCollectionSynchronization(d.CertificateStore.Root, d.CertificateStore.Root);
                            BindingOperations.EnableCollectionSynchronization(d.CertificateStore.Intermediate, d.CertificateStore.Intermediate);
                            BindingOperations.EnableCollectionSynchronization(d.CertificateStore.Machine, d.CertificateStore.Machine);
                            BindingOperations.EnableCollectionSynchronization(d.CertificateStore.WebServer, d.CertificateStore.WebServer);
                            GV.AddDiscoveredDevice(d);
                        }
                    });
                }
                else if (e.Device?.ModelName?.StartsWith("DMF-") == true || e.Device?.ModelName?.StartsWith("DMCF-") == true)
                {
                    if (e.Device?.FirmwareVersion >= new Version(4, 1, 0, 0))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (GV.DiscoveredNvxDevices.Where(d => d.IpAddress.Equals(e.Device.IpAddress)).Count() == 0)
                            {
                                NvxDevice d = new NvxDevice(e.Device);
                                d.OnReboot += NvxDevice_OnReboot;
                                d.OnError += NvxDevice_OnError;
                                d.MulticastMacChanged += NvxDevice_MulticastMacChanged;
                                d.OnMulticastChange += NvxDevice_OnMulticastChange;
                                d.OnActionResult += NvxDevice_OnActionResult;
                                d.OnIpTableUpdate += NvxDevice_OnIpTableUpdate;
                                // Only the first two HdmiInputs entries are registered here,
                                // against four in the DM-NVX branch.
                                BindingOperations.EnableCollectionSynchronization(d.HdmiInputs[0].EdidList, d.HdmiInputs[0].EdidList);
                                BindingOperations.EnableCollectionSynchronization(d.HdmiInputs[1].EdidList, d.HdmiInputs[1].EdidList);
                                BindingOperations.EnableCollectionSynchronization(d.XioSubscriptions, d.XioSubscriptions);
                                BindingOperations.EnableCollectionSynchronization(d.CertificateStore.Root, d.CertificateStore.Root);
                                BindingOperations.EnableCollectionSynchronization(d.CertificateStore.Intermediate, d.CertificateStore.Intermediate);
                                BindingOperations.EnableCollectionSynchronization(d.CertificateStore.Machine, d.CertificateStore.Machine);
                                BindingOperations.EnableCollectionSynchronization(d.CertificateStore.WebServer, d.CertificateStore.WebServer);
                                GV.AddDiscoveredDevice(d);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the branches above is shown with the device hostname as the
                // text and the exception type as the caption.
                MessageBox.Show(e?.Device?.Hostname, ex.GetType().ToString());
            }
        }

        /// <summary>
        /// Works as a debounce: each update restarts a one-shot 5000 ms timer (period 0 means no
        /// repeat). A burst of updates therefore leads to a single CheckForIptCollisions run 5 s
        /// after the last one. The timer is created on the first update.
        /// </summary>
        private void NvxDevice_OnIpTableUpdate(object sender, EventArgs e)
        {
            if (IpTableTimer == null)
            {
                IpTableTimer = new Timer(CheckForIptCollisions, null, 5000, 0);
            }
            else
            {
                IpTableTimer.Change(5000, 0);
            }
        }

        /// <summary>
        /// When the action path starts with DEVICE.AUDIOVIDEOINPUTOUTPUT (compared in upper case),
        /// a one-shot timer requeries that device's I/O 1500 ms later using the global credentials.
        /// The timer is not stored, and a period of -1 means it fires once. If the sender is not an
        /// NvxDevice, D is null and the query is skipped.
        /// </summary>
        private void NvxDevice_OnActionResult(object sender, ActionResultEventArgs e)
        {
            var D = sender as NvxDevice;
            //Trigger a requery of I/O data after audio and video changes
            if (e.Path.ToUpperInvariant().StartsWith("DEVICE.AUDIOVIDEOINPUTOUTPUT"))
            {
                new Timer(s =>
                {
                    D?.QueryInputOutputSync(GV.Username, GV.Password);
                }, null, 1500, -1);
            }
        }

        private void NvxDevice_OnMulticastChange(object sender, MulticastChangeEventArgs e)
        {
            // Credentials are prompted for on the UI thread. A transmitter that already failed to
            // log in is skipped rather than prompted again. Its credentials are copied to the
            // receiver, whose query then runs without holding the UI thread (waiting on it there
            // would deadlock, as its continuation needs that thread).
            PasswordBox.Dispatcher.Invoke(() =>
            {
                if (e.Transmitter.HttpLoggedIn == false)
                {
                    if (e.Transmitter.LoginError) { return; }
                    e.Transmitter.PromptForCredentials();
                    // If prompting leaves either credential null, nothing is copied to the
                    // receiver and the receiver is not queried.
                    if (e.Transmitter.AssignedUsername == null || e.Transmitter.AssignedPassword == null) { return; }
                    e.Receiver.AssignedUsername = e.Transmitter.AssignedUsername;
                    e.Receiver.AssignedPassword = e.Transmitter.AssignedPassword;
                }
                // A transmitter that was already logged in skips the block above, so the receiver
                // is queried with the transmitter's credentials without copying them. The Task
                // returned by QueryAll is not awaited.
                e.Receiver.QueryAll(e.Transmitter.AssignedUsername, e.Transmitter.AssignedPassword);
            });

            // Runs on the event's thread after the UI work. Every logged-in device that has no
            // credentials of its own is requeried with the global credentials. ToList takes a
            // snapshot, because the collection can change on the UI thread during the loop.
            foreach (var d in GV.DiscoveredNvxDevices.Where(x => x.AssignedUsername == null || x.AssignedPassword == null).ToList())
            {
                if (d.HttpLoggedIn) { d.QueryAll(GV.Username, GV.Password); }
            }
        }

        /// <summary>
        /// Uses the same 5000 ms one-shot debounce as the IP table timer, but feeds
        /// CheckForDuplicateMacs.
        /// </summary>
        private void NvxDevice_MulticastMacChanged(object sender, EventArgs e)
        {
            if (DuplicateMacTimer == null)
            {
                DuplicateMacTimer = new Timer(CheckForDuplicateMacs, null, 5000, 0);
            }
            else
            {
                DuplicateMacTimer.Change(5000, 0);
            }
        }

        private void NvxDevice_OnError(object sender, ErrorEventArgs e)
        {
        }


        /// <summary>
        /// The device's session is dropped when it reports a reboot.
        /// </summary>
        private void NvxDevice_OnReboot(object sender, RebootEventArgs e)
        {
            e.Device.Deauthenticate();
        }

        #endregion

        #region Refresh

        /// <summary>
        /// The parameter is an object so the method can serve as a TimerCallback: the auto-refresh
        /// timer passes true and the button passes false.
        /// </summary>
        private void RefreshAll(object SuppressErrors)
        {
            // PasswordBox.Password is not a dependency property and cannot be data-bound, so it is
            // copied into GV on the UI thread before any check.
            PasswordBox.Dispatcher.Invoke(() =>
            {
                GV.Password = PasswordBox.Password;
            });

            // Discovery is stopped before refreshing begins.
            AutoDiscovery.StopDiscover();

            // The auto-refresh timer passes true: its checks fail quietly instead of popping a
            // message every interval.
            bool Quiet = SuppressErrors is bool Suppress && Suppress;

            // These checks return before any control is changed, so a failed check leaves the
            // buttons and the progress bar as they were.
            if (GV.DiscoveredDevicesCount == 0)
            {
                if (!Quiet) MessageBox.Show("No devices have been discovered.", "No devices");
                return;
            }
            if (string.IsNullOrWhiteSpace(GV.Username))
            {
                if (!Quiet) MessageBox.Show("Username cannot be blank.", "Invalid Username");
                return;
            }
            if (string.IsNullOrWhiteSpace(GV.Password))
            {
                if (!Quiet) MessageBox.Show("Password cannot be blank.", "Invalid Password");
                return;
            }

            // The refresh runs on a pool thread; every control change goes through a Dispatcher.
            Task.Run(() =>
            {
                // Reset here so the SelfSignedError property sent to analytics reflects only this
                // run.
                GV.SelfSignedErrors = false;

                RefreshAllButton.Dispatcher.Invoke(() =>
                {
                    DiscoverButton.IsEnabled = false;
                    RefreshAllButton.Content = "Refreshing...";
                    RefreshAllButton.IsEnabled = false;
                    RefreshProgressBar.Value = 0;
                    // The bar counts devices. The tooltip starts as "0 of N", where N is the count
                    // of discovered devices.
                    RefreshProgressBar.Maximum = GV.DiscoveredDevicesCount;
                    RefreshProgressBar.ToolTip =
                        $"{RefreshProgressBar.Value} of {RefreshProgressBar.Maximum}";
                    RefreshProgressBar.Visibility = Visibility.Visible;
                });

                double Attempted = 0;

                // The items are taken from the grid, so its current view decides which devices are
                // refreshed. The query is deferred and is enumerated again for the success count.
                var DeviceList =
                    DiscoveredDevicesGrid.Items.Cast<NvxDevice>()
                        .AsParallel()
                        .AsOrdered();

                var DeviceListOptions = new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 11
                };

                // state.Stop only prevents new iterations from starting; the current one still
                // goes on to query its device and advance the bar.
                Parallel.ForEach(DeviceList, DeviceListOptions, (Device, state) =>
                {
                    if (ApplicationClosing)
                    {
                        state.Stop();
                    }

                    // Devices with unsupported firmware are not queried but still advance the
                    // progress bar, so the bar can still reach its maximum.
                    if (!Device.FirmwareVersionNotSupported)
                    {
                        // Wait blocks this worker until the query ends, so at most 11 queries run
                        // at the same time.
                        Device.QueryAll(GV.Username, GV.Password).Wait();
                    }

                    // Increments happen one at a time on the UI thread. Attempted copies the bar
                    // value, so it equals the number of devices processed, for example 12 once all
                    // 12 are done.
                    RefreshProgressBar.Dispatcher.Invoke(() =>
                    {
                        RefreshProgressBar.Value++;
                        Attempted = RefreshProgressBar.Value;
                        RefreshProgressBar.ToolTip =
                            $"{RefreshProgressBar.Value} of {RefreshProgressBar.Maximum}";
                    });
                });

                RefreshAllButton.Dispatcher.Invoke(() =>
                {
                    RefreshAllButton.IsEnabled = true;
                    DiscoverButton.IsEnabled = true;
                    RefreshAllButton.Content = "Refresh All Data";
                    RefreshProgressBar.Visibility = Visibility.Hidden;
                });

                // Enumerating the deferred query again reads the grid items at this moment and
                // counts those logged in over HTTP.
                var successful = DeviceList.Where(x => x.HttpLoggedIn).Count();
                Dictionary<string, double> Measurements = new Dictionary<string, double>() {
                    { "Attempted", Attempted },
                    { "Successful", successful }
                };
                Dictionary<string, string> Properties = new Dictionary<string, string>() {
                    { "CertType", GV.AllowedCerts.ToString() },
                    { "SelfSignedError", GV.SelfSignedErrors.ToString() }
                };

                AnalyticsEngine.Instance.WriteEvent("General", "RefreshAll", Properties, Measurements, false);

                // NeedSetup is deferred: Count evaluates it once, and the dialog receives the
                // query itself rather than a list. The modal dialog opens only if at least one
                // device needs setup.
                this.Dispatcher.Invoke(() =>
                {
                    var NeedSetup = GV.DiscoveredNvxDevices.Where((d) => { return d.RequiresUserSetup; });
                    if (NeedSetup.Count() > 0)
                    {
                        new NewUserSetup(NeedSetup) { Owner = this }.ShowDialog();
                    }
                });
            });
        }
        #endregion

        #region MAC Address Checker

        private void CheckForDuplicateMacs(object O)
        {
            // Timer callbacks run on pool threads, so this mutex keeps scans from overlapping.
            // WaitOne and ReleaseMutex must stay on the same thread. The device list is read
            // from snapshots, as the window thread may change it meanwhile.
            DuplicateMacMutex.WaitOne();
            // The counts are seeded with the well-known multicast MACs. Any device MAC that
            // matches one of them therefore reaches 2 and is flagged, just like two devices that
            // share a MAC.
            Dictionary<PhysicalAddress, int> Occurances = new Dictionary<PhysicalAddress, int>();
            foreach (var addr in WellKnownMulticast.GetMacList())
            {
                if (Occurances.ContainsKey(addr))
                {
                    Occurances[addr]++;
                }
                else
                {
                    Occurances.Add(addr, 1);
                }
            }
            foreach (var d in GV.DiscoveredNvxDevices.ToList())
            {
                // A primary multicast MAC is counted only for transmitters, while a NaxTxMac is
                // counted whatever the mode.
                if (d.NvxMode == eNvxMode.Transmitter && d.PrimaryMulticastMac != null)
                {
                    if (Occurances.ContainsKey(d.PrimaryMulticastMac))
                    {
                        Occurances[d.PrimaryMulticastMac]++;
                    }
                    else
                    {
                        Occurances.Add(d.PrimaryMulticastMac, 1);
                    }
                }
                if (d.NaxTxMac != null)
                {
                    if (Occurances.ContainsKey(d.NaxTxMac))
                    {
                        Occurances[d.NaxTxMac]++;
                    }
                    else
                    {
                        Occurances.Add(d.NaxTxMac, 1);
                    }
                }
            }
            // This counts distinct addresses, not devices. Two transmitters sharing one MAC give
            // 1. An address listed twice in the well-known list also counts.
            NumberOfMacCollisions = Occurances.Where(x => x.Value > 1).Count();
            HaveMacCollisions = NumberOfMacCollisions > 0;
            // This second pass sets every flag. Non-transmitters and null MACs are set to false,
            // so flags from an earlier scan are cleared.
            foreach (var d in GV.DiscoveredNvxDevices.ToList())
            {
                if (d.NvxMode == eNvxMode.Transmitter && d.PrimaryMulticastMac != null)
                {
                    d.PrimaryMacCollision = Occurances.ContainsKey(d.PrimaryMulticastMac) && Occurances[d.PrimaryMulticastMac] > 1;
                }
                else
                {
                    d.PrimaryMacCollision = false;
                }
                if (d.NaxTxMac != null)
                {
                    d.NaxTxMacCollision = Occurances.ContainsKey(d.NaxTxMac) && Occurances[d.NaxTxMac] > 1;
                }
                else
                {
                    d.NaxTxMacCollision = false;
                }
                if(d.PrimaryMacCollision || d.NaxTxMacCollision)
                {
                    // The multicast column is only ever turned on here, never back off.
                    GV.ShowColumnMulticast = true;
                }
            }
            DuplicateMacMutex.ReleaseMutex();
        }

        #endregion

        #region IP Table Address Checker.

        //Cloned from the MAC address collision because it's basically the same process.
        //This process scans the device iptable look for two devices listing the same IP address
        private void CheckForIptCollisions(object O)
        {
            //Count the table entries, grouping the devices which report the same address (from
            //snapshots of the list, which the window thread may change meanwhile)
            Dictionary<IpTableEntry, List<NvxDevice>> IpOccurances = new Dictionary<IpTableEntry, List<NvxDevice>>();
            // Each IpTableEntry key collects the devices that list it. A device that lists the
            // same entry twice is added twice, so that entry counts as a duplicate too.
            foreach(var d in GV.DiscoveredNvxDevices.ToList())
            {
                foreach(var entry in d.IpTable)
                {
                    if (!IpOccurances.ContainsKey(entry))
                    {
                        IpOccurances.Add(entry, new List<NvxDevice>());
                    }
                    IpOccurances[entry].Add(d);
                }
            }
            //Get the list of duplicate entities.
            var DuplicateEntries = IpOccurances.Where(x => x.Value.Count() > 1).Select(x=>x.Key).ToList();
            //Distribute the duplicate table entries to the devices
            foreach(var d in GV.DiscoveredNvxDevices.ToList())
            {
                // For example, if devices A and B both list entry X, both are flagged; a device
                // whose entries appear nowhere else is set to false, which clears any earlier
                // flag.
                d.IpTableCollision= d.IpTable.Any(e => DuplicateEntries.Contains(e));
            }
        }

        #endregion

        #region Discovery Events

        /// <summary>
        /// Snapshots the old devices and directors and clears GV's collections at once. A
        /// lowest-priority background thread then tears down the old objects, and it does not keep
        /// the process alive. Discovery itself then runs broadcast and manual probes.
        /// </summary>
        private async void DiscoverButton_OnClick(object sender, RoutedEventArgs e)
        {
            GV.SelfSignedErrors = false;
            Button DiscBtn = sender as Button;
            DiscBtn.Content = "Discovering...";
            DiscBtn.IsEnabled = false;

            //The bulk of this process runs on a background thread.
            List<NvxDevice> OldDevices = new List<NvxDevice>(GV.DiscoveredNvxDevices);
            List<NvxDirector> OldDirectors = new List<NvxDirector>(GV.DiscoveredDirectors);
            new Thread(() =>
            {
                foreach (var D in OldDirectors)
                {
                    D.WebSocketDisconnect();
                    D.ParseHttpResponse((JObject)null);
                }
                OldDirectors = null;
                foreach (var D in OldDevices)
                {
                    (sender as Button).Dispatcher.Invoke(() =>
                    {
                        // Disabling synchronization happens on the UI thread, through the button's
                        // Dispatcher.
                        BindingOperations.DisableCollectionSynchronization(D.HdmiInputs[0].EdidList);
                        BindingOperations.DisableCollectionSynchronization(D.HdmiInputs[1].EdidList);
                        BindingOperations.DisableCollectionSynchronization(D.HdmiInputs[2].EdidList);
                        BindingOperations.DisableCollectionSynchronization(D.HdmiInputs[3].EdidList);
                        BindingOperations.DisableCollectionSynchronization(D.XioSubscriptions);
                    });
                    D.Deauthenticate();
                    D.ParseHttpResponse((JObject)null);
                }
                OldDevices = null;

            })
            { Priority = ThreadPriority.Lowest , IsBackground=true}.Start();
            GV.DiscoveredNvxDevices.Clear();
            GV.DiscoveredDirectors.Clear();

            // Captured before the first await, while the handler is still on the UI thread, so it
            // holds the dispatcher's context.
            GV.uiContext = SynchronizationContext.Current;
            // Holding either Shift key skips broadcast discovery, so only the manual addresses are
            // probed.
            if (Keyboard.IsKeyUp(Key.LeftShift) && Keyboard.IsKeyUp(Key.RightShift))
            {
                AutoDiscovery.Discover();
            }
            var AddressList = await GV.GetManualIpList();
            await Task.Run(() =>
            {
                Thread.Sleep(1000); //Give the user a chance to lift their finger off the key.
                foreach (var addr in AddressList)
                {
                    // A visible progress bar means a refresh is running, and probing stops. Each
                    // remaining address is probed with a 20 ms gap.
                    if (RefreshProgressBar.Dispatcher.Invoke(() => RefreshProgressBar.Visibility) == Visibility.Visible) { break; }  //This indicates one already in progress.
                    if (ApplicationClosing) { return; }
                    AutoDiscovery.Discover(addr);
                    Thread.Sleep(20);
                }
            });
            // After the await, execution resumes on the UI thread, so the button can be changed
            // directly. If a refresh holds RefreshAllButton disabled, Discover stays disabled
            // until that refresh finishes and re-enables both.
            DiscBtn.Content = "Discover";
            if (RefreshAllButton.IsEnabled)
            {
                DiscBtn.IsEnabled = true;
            }
        }

        #endregion

        #region Refresh Events
        private void RefreshAllButton_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshAll(false);
        }
        #endregion

        #region Form Close Events

        /// <summary>
        /// Cancels closing while the firmware window reports tasks it cannot leave. Otherwise it
        /// sets ApplicationClosing, which the refresh and discovery loops check.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (FirmwareWindow != null && FirmwareWindow.CannotClose)
            {
                MessageBox.Show("There are still firmware tasks in progress.");
                e.Cancel = true;
            }
            else
            {
                ApplicationClosing = true;
            }
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            Microsoft.Win32.SystemEvents.TimeChanged -= SystemEvents_TimeChanged;

            try
            {
                // ReleaseMutex throws if this thread does not own the mutex; the exception is
                // swallowed so shutdown continues.
                ApplicationMutex.ReleaseMutex();
            }
            catch
            {
            }

            // Minutes are fractional, for example 90 seconds gives 1.5.
            var MinutesUsed = (DateTime.Now - ApplicationStartTime).TotalMinutes;
            AnalyticsEngine.Instance.WriteEvent("Environment", "Shutdown", null, new Dictionary<string, double>() {
                { "MinutesUsed", MinutesUsed }
            }, true);

            //Give the HTTP requests a chance to terminate.
            Thread.Sleep(5000);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Writes a header and one row per device in GV.DiscoveredNvxDevices, which ignores the
        /// grid's order and filtering, to the chosen file.
        /// </summary>
        private void MenuFileExport_OnClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog { Filter = "CSV Files (*.csv)|*.csv", Title = "Save List As" };
            if (sfd.ShowDialog() == true)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(NvxDevice.CsvHeader);
                foreach (NvxDevice d in GV.DiscoveredNvxDevices)
                {
                    sb.AppendLine(d.GetCsvRow());
                }
                string filename = sfd.FileName;
                // The extension check ignores case, so "list.CSV" is kept as it is and "list"
                // becomes "list.csv". WriteAllText overwrites any existing file.
                if (!filename.EndsWith(".csv", StringComparison.InvariantCultureIgnoreCase))
                {
                    filename += ".csv";
                }
                File.WriteAllText(filename, sb.ToString());

                var Measurements = new Dictionary<string, double>() {
                    { "DeviceCount", GV.DiscoveredDevicesCount }
                };
                AnalyticsEngine.Instance.WriteEvent("General", "FileExport", null, Measurements, false);
            }
        }

        private void MenuFileExit_OnClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
        #endregion

        #region Auto Refresh Events

        /// <summary>
        /// The timer is created on first use with true as its state, so its refreshes run quietly.
        /// Unchecking pauses it with Change(-1, -1) without disposing it, and checking again reuses
        /// it. The first refresh comes one interval after it is enabled.
        /// </summary>
        private void AutoRefreshCheckbox_OnClick(object sender, RoutedEventArgs e)
        {
            if (GV.EnableAutoRefresh)
            {
                if (AutoRefreshTimer == null)
                {
                    AutoRefreshTimer = new Timer(RefreshAll, true,
                        new TimeSpan(0, 0, GV.AutoRefreshInterval), new TimeSpan(0, 0, GV.AutoRefreshInterval));
                }
                else
                {
                    AutoRefreshTimer.Change(new TimeSpan(0, 0, GV.AutoRefreshInterval), new TimeSpan(0, 0, GV.AutoRefreshInterval));
                }
            }
            else
            {
                AutoRefreshTimer?.Change(-1, -1);
            }
        }

        /// <summary>
        /// Each wheel event changes the interval by exactly 1, whatever the size of Delta; a Delta
        /// of 0 falls into the decrement. If GV reports the change as AutoRefreshInterval,
        /// GV_PropertyChanged reschedules the timer at each step.
        /// </summary>
        private void RefreshIntervalTextbox_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                GV.AutoRefreshInterval++;
            }
            else
            {
                GV.AutoRefreshInterval--;
            }
        }
        #endregion

        #region Toolstrip Events
        /// <summary>
        /// Opens a modal dialog on GV.ManualDevices, centred over this window and left out of the
        /// taskbar.
        /// </summary>
        private void MenuDevicesAddManually_OnClick(object sender, RoutedEventArgs e)
        {
            new DevicesAddManually(GV.ManualDevices)
            {
                ShowInTaskbar = false,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog();
        }
        #endregion
    }
}
