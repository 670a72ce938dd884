/*
 * Shows the certificate stores of the NVX devices the tool has already discovered, and lets the
 * user add or remove root, intermediate, machine and web-server certificates on the devices picked
 * in the grid. Three things call UpdateCertificateLists: a grid selection change, a change of
 * ListMode, and a timer tick every five seconds. It merges each store across the selected devices
 * as a union or an intersection and passes the result to ReconcileList, which edits the four bound
 * collections on the window thread under their own locks. The delete handlers send a
 * RemoveCertificate JSON object to each selected device holding the certificate, and the load
 * handlers upload one chosen file to every selected device and record an analytics event. Closing
 * the window stops and drops the timer and turns off the collection synchronization set up in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace NVXTool
{
    public partial class ManageCertificates : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects how the four certificate lists combine the stores of several selected devices:
        /// Union shows a certificate held by at least one of them, Intersection only one held by
        /// every one of them.
        /// </summary>
        public enum eListMode
        {
            Union,
            Intersection
        }

        private eListMode _ListMode;
        /// <summary>
        /// Bound property whose setter refreshes the lists at once instead of waiting for the next
        /// timer tick.
        /// </summary>
        public eListMode ListMode
        {
            get => _ListMode;
            set
            {
                // The field is stored before the refresh because UpdateCertificateLists switches
                // on ListMode itself and does not read the argument it is given.
                _ListMode = value;
                UpdateCertificateLists(ListMode);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Shared singleton that supplies the discovered devices, the credentials and the per-type
        /// delete and reboot settings.
        /// </summary>
        private GlobalVars GV = GlobalVars.Instance;
        /// <summary>
        /// Snapshot of the grid's selected rows, replaced with a new list on each selection change
        /// rather than edited in place; the timer thread reads it while building the lists.
        /// </summary>
        private List<NvxDevice> SelectedDevices = new List<NvxDevice>();

        public ObservableCollection<NvxDevice> DeviceList {
            get => _DeviceList;
            set { _DeviceList = value; RaisePropertyChanged(); }
        }
        private ObservableCollection<NvxDevice> _DeviceList = new ObservableCollection<NvxDevice>();

        public ObservableCollection<NvxCertificate> RootCerts
        {
            get => _RootCerts;
            set { _RootCerts = value; RaisePropertyChanged(); }
        }
        private ObservableCollection<NvxCertificate> _RootCerts = new ObservableCollection<NvxCertificate>();

        public ObservableCollection<NvxCertificate> IntermediateCerts
        {
            get => _IntermediateCerts;
            set { _IntermediateCerts = value; RaisePropertyChanged(); }
        }
        private ObservableCollection<NvxCertificate> _IntermediateCerts = new ObservableCollection<NvxCertificate>();

        public ObservableCollection<NvxCertificate> MachineCerts
        {
            get => _MachineCerts;
            set { _MachineCerts = value; RaisePropertyChanged(); }
        }
        private ObservableCollection<NvxCertificate> _MachineCerts = new ObservableCollection<NvxCertificate>();

        public ObservableCollection<NvxCertificate> WebCerts
        {
            get => _WebCerts;
            set { _WebCerts = value; RaisePropertyChanged(); }
        }
        private ObservableCollection<NvxCertificate> _WebCerts = new ObservableCollection<NvxCertificate>();

        /// <summary>
        /// Fires UpdateCertificateLists on a thread-pool thread, not the window thread, which is
        /// why ReconcileList hands its edits to the dispatcher.
        /// </summary>
        private Timer UpdateTimer;

        /// <summary>
        /// The certificate lists start empty: no device is selected at construction, and the
        /// timer's first tick comes after 5000 ms.
        /// </summary>
        public ManageCertificates()
        {
            InitializeComponent();

            //Fill the device list with just devices that the tool has already discovered
            DeviceList = new ObservableCollection<NvxDevice>(GV.DiscoveredNvxDevices.Where(d => d.FirmwareVersionNotSupported == false));
            // The grid gets the collection instance DeviceList holds now; assigning a new
            // collection to DeviceList later would not rebind the grid.
            DeviceGrid.ItemsSource = DeviceList;

            //Enable Multithreaded access to the lists
            BindingOperations.EnableCollectionSynchronization(RootCerts, RootCerts);
            // Each collection serves as its own lock object, the same object ReconcileList locks,
            // so WPF and the reconcile step share one lock per list.
            BindingOperations.EnableCollectionSynchronization(IntermediateCerts, IntermediateCerts);
            BindingOperations.EnableCollectionSynchronization(MachineCerts, MachineCerts);
            BindingOperations.EnableCollectionSynchronization(WebCerts, WebCerts);

            //Start a 5-second timer to refresh the certificate lists
            UpdateTimer = new Timer(UpdateCertificateLists, null, 5000, 5000);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters above call this
        /// with no argument.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Returns the certificates present in every inner sequence, using NvxCertificate's default
        /// equality. The first sequence seeds a HashSet, which also drops its duplicates, and each
        /// later one narrows it in place with IntersectWith; devices holding {a,b,c}, {b,c} and
        /// {c,d} give {c}. A single sequence yields its distinct items.
        /// </summary>
        private IEnumerable<NvxCertificate> Intersect(IEnumerable<IEnumerable<NvxCertificate>> listOfListOfCerts)
        {
            // Guards the First() call below, which would throw when no device is selected.
            if (!listOfListOfCerts.Any())
                return new List<NvxCertificate>();

            return listOfListOfCerts.Skip(1)
                .Aggregate(
                    new HashSet<NvxCertificate>(listOfListOfCerts.First()),
                    (h, i) => { h.IntersectWith(i); return h; }
                );
        }

        //Rebuilds the certificate lists from the selected devices
        private void UpdateCertificateLists(object O)
        {
            // Runs on the window thread after a selection or ListMode change and on a thread-pool
            // thread from the timer, so it touches no UI element directly.
            IEnumerable<NvxCertificate> NewRootList, NewIntermediateList, NewMachineList, NewWebList;

            switch (ListMode)
            {
                case eListMode.Union:
                    // Union keeps each certificate found on any selected device, with Distinct
                    // removing repeats; the root sequence stays an unevaluated query until
                    // ReconcileList's Except calls enumerate it.
                    NewRootList = SelectedDevices.SelectMany(x => x.CertificateStore.Root).Distinct();
                    NewIntermediateList = SelectedDevices.SelectMany(x => x.CertificateStore.Intermediate).Distinct().ToList();
                    NewMachineList = SelectedDevices.SelectMany(x => x.CertificateStore.Machine).Distinct().ToList();
                    NewWebList = SelectedDevices.SelectMany(x => x.CertificateStore.WebServer).Distinct().ToList();
                    break;
                // A certificate survives only if every selected device's store contains it; with
                // no devices selected Intersect yields empty lists, clearing the display.
                case eListMode.Intersection:
                    NewRootList = Intersect(SelectedDevices.Select(x => x.CertificateStore.Root));
                    NewIntermediateList = Intersect(SelectedDevices.Select(x => x.CertificateStore.Intermediate));
                    NewMachineList = Intersect(SelectedDevices.Select(x => x.CertificateStore.Machine));
                    NewWebList = Intersect(SelectedDevices.Select(x => x.CertificateStore.WebServer));
                    break;
                // Reached only for a value outside the two enum members, such as a cast integer;
                // the lists are then emptied.
                default:
                    NewRootList = new List<NvxCertificate>();
                    NewIntermediateList = new List<NvxCertificate>();
                    NewMachineList = new List<NvxCertificate>();
                    NewWebList = new List<NvxCertificate>();
                    break;
            }

            // Each bound collection is patched rather than replaced, so rows for unchanged
            // certificates stay and only differences are added or removed.
            ReconcileList(RootCerts, NewRootList);
            ReconcileList(IntermediateCerts, NewIntermediateList);
            ReconcileList(MachineCerts, NewMachineList);
            ReconcileList(WebCerts, NewWebList);

            // Moves the next tick to 5000 ms after this refresh ends, so a refresh triggered by
            // selection also postpones the periodic one.
            UpdateTimer?.Change(5000, 5000);

        }

        /// <summary>
        /// Copies the grid's current multi-selection and refreshes immediately rather than at the
        /// next tick.
        /// </summary>
        private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedDevices = DeviceGrid.SelectedItems.Cast<NvxDevice>().ToList();
            UpdateCertificateLists(ListMode);
        }

        /// <summary>
        /// Makes first hold the same set as second: first {a,b} and second {b,c} give ToAdd {c} and
        /// ToDelete {a}, leaving {b,c}. Except also collapses duplicates, and null entries in
        /// either difference are skipped rather than added or removed.
        /// </summary>
        private void ReconcileList(ICollection<NvxCertificate> first, IEnumerable<NvxCertificate> second)
        {
            // Both differences are built here on the calling thread, before the dispatcher call,
            // so the window thread only applies changes already worked out.
            var ToAdd = second.Except(first).ToList();
            var ToDelete = first.Except(second).ToList();

            //Do this in the dispatcher so the UI updates properly. The lock is taken there, so a
            //timer thread never holds it while it waits for the window thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke blocks the caller until this delegate finishes on the window
                // thread, so the timer restart in UpdateCertificateLists runs only after the lists
                // are updated.
                lock (first)
                {
                    foreach (var Item in ToAdd)
                    {
                        if (Item != null)
                            first.Add(Item);
                    }

                    foreach (var Item in ToDelete)
                    {
                        if (Item != null)
                            first.Remove(Item);
                    }
                }
            });
        }

        /// <summary>
        /// Changing the timer to Infinite before Dispose stops new callbacks from being queued,
        /// though a callback already running can still finish.
        /// </summary>
        private void ManageCertificates_OnClosing(object sender, CancelEventArgs e)
        {
            //Prevents timer from repeating, then destroys it.
            UpdateTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            UpdateTimer?.Dispose();
            // A refresh still running then finds no timer to restart.
            UpdateTimer = null;

            //Disable collection synchronization, as cleanup
            BindingOperations.DisableCollectionSynchronization(RootCerts);
            BindingOperations.DisableCollectionSynchronization(IntermediateCerts);
            BindingOperations.DisableCollectionSynchronization(MachineCerts);
            BindingOperations.DisableCollectionSynchronization(WebCerts);
        }

        /// <summary>
        /// Deletes the web-server certificate whose row button was clicked from each selected
        /// device that holds it. The confirmation dialog appears only while GV.DeleteWebCertOK is
        /// false, and anything but a true result aborts. Requests go to one device at a time, each
        /// awaited, and a device is rebooted after its request when the dialog's Reboot flag or
        /// GV.RebootOnWebCertDelete is set.
        /// </summary>
        private async void WebCertDelete_OnClick(object sender, RoutedEventArgs e)
        {
            CertificateConfirmDelete CD = new CertificateConfirmDelete(eNvxCertificateType.WebServer);

            if (GV.DeleteWebCertOK == false)
            {
                bool? ret = CD.ShowDialog();
                if (ret != true)
                    return;
            }
            // The clicked button's DataContext is the certificate bound to that row; a sender that
            // is not a button, or a row without a certificate, does nothing.
            Button B = sender as Button;
            if (B != null)
            {
                NvxCertificate C = B.DataContext as NvxCertificate;
                if (C != null)
                {
                    // Builds
                    // {"Device":{"CertificateStore":{"WebServer":{"RemoveCertificate":{"Name":..,"Uuid":..}}}}}
                    // through dynamic member assignment on JObject; the same object is sent to
                    // every device.
                    dynamic SentData = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.WebServer = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.WebServer.RemoveCertificate = new Newtonsoft.Json.Linq.JObject()
                    {
                        new Newtonsoft.Json.Linq.JProperty("Name", C.Name),
                        new Newtonsoft.Json.Linq.JProperty("Uuid", C.Uuid)
                    };
                    foreach (var I in SelectedDevices)
                    {
                        // Contains uses NvxCertificate equality, so in Union mode a device lacking
                        // this certificate receives no request.
                        if (I.CertificateStore.WebServer.Contains(C))
                        {
                            await I.HttpSetObject(GV.Username, GV.Password, SentData);
                            if (CD.Reboot || GV.RebootOnWebCertDelete)
                            {
                                I.RebootViaHttp(GV.Username, GV.Password);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same confirmation, target lookup and RemoveCertificate payload as the
        /// web-server delete, but under the Machine store and with no reboot step. HttpSetObject is
        /// started for each matching device without being awaited, so the loop does not wait for
        /// replies.
        /// </summary>
        private void MachineCertDelete_OnClick(object sender, RoutedEventArgs e)
        {
            CertificateConfirmDelete CD = new CertificateConfirmDelete(eNvxCertificateType.Machine);

            if (GV.DeleteMachineCertOK == false)
            {
                bool? ret = CD.ShowDialog();
                if (ret != true)
                    return;
            }
            Button B = sender as Button;
            if (B != null)
            {
                NvxCertificate C = B.DataContext as NvxCertificate;
                if (C != null)
                {
                    dynamic SentData = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.Machine = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.Machine.RemoveCertificate = new Newtonsoft.Json.Linq.JObject()
                    {
                        new Newtonsoft.Json.Linq.JProperty("Name", C.Name),
                        new Newtonsoft.Json.Linq.JProperty("Uuid", C.Uuid)
                    };
                    foreach (var I in SelectedDevices)
                    {
                        if (I.CertificateStore.Machine.Contains(C))
                        {
                            I.HttpSetObject(GV.Username, GV.Password, SentData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Intermediate-store counterpart of the machine delete. It is gated by
        /// GV.DeleteIntermediateCertOK, and the request is started, not awaited, for each selected
        /// device whose Intermediate store holds the certificate.
        /// </summary>
        private void IntermediateCertDelete_OnClick(object sender, RoutedEventArgs e)
        {
            CertificateConfirmDelete CD = new CertificateConfirmDelete(eNvxCertificateType.Intermediate);

            if (GV.DeleteIntermediateCertOK == false)
            {
                bool? ret = CD.ShowDialog();
                if (ret != true)
                    return;
            }
            Button B = sender as Button;
            if (B != null)
            {
                NvxCertificate C = B.DataContext as NvxCertificate;
                if (C != null)
                {
                    dynamic SentData = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.Intermediate = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.Intermediate.RemoveCertificate = new Newtonsoft.Json.Linq.JObject()
                    {
                        new Newtonsoft.Json.Linq.JProperty("Name", C.Name),
                        new Newtonsoft.Json.Linq.JProperty("Uuid", C.Uuid)
                    };
                    foreach (var I in SelectedDevices)
                    {
                        if (I.CertificateStore.Intermediate.Contains(C))
                        {
                            I.HttpSetObject(GV.Username, GV.Password, SentData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Root-store counterpart, gated by GV.DeleteRootCertOK and sent to each selected device
        /// whose Root store contains the clicked certificate.
        /// </summary>
        private void RootCertDelete_OnClick(object sender, RoutedEventArgs e)
        {
            CertificateConfirmDelete CD = new CertificateConfirmDelete(eNvxCertificateType.Root);

            if (GV.DeleteRootCertOK == false)
            {
                bool? ret = CD.ShowDialog();
                if (ret != true)
                    return;
            }
            Button B = sender as Button;
            if (B != null)
            {
                NvxCertificate C = B.DataContext as NvxCertificate;
                if (C != null)
                {
                    dynamic SentData = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.Root = new Newtonsoft.Json.Linq.JObject();
                    SentData.Device.CertificateStore.Root.RemoveCertificate = new Newtonsoft.Json.Linq.JObject()
                    {
                        new Newtonsoft.Json.Linq.JProperty("Name", C.Name),
                        new Newtonsoft.Json.Linq.JProperty("Uuid", C.Uuid)
                    };
                    foreach (var I in SelectedDevices)
                    {
                        if (I.CertificateStore.Root.Contains(C))
                        {
                            I.HttpSetObject(GV.Username, GV.Password, SentData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads one chosen file as a root certificate to each selected device in turn, awaiting
        /// each upload and passing an empty password. An empty selection stops before the file
        /// dialog opens.
        /// </summary>
        private async void LoadRoot_OnClick(object sender, RoutedEventArgs e)
        {
            if (SelectedDevices.Count == 0)
            {
                MessageBox.Show("No devices selected", "No devices selected");
                return;
            }

            // The filter offers a single entry covering eight extensions, and only one file can be
            // picked.
            OpenFileDialog O = new OpenFileDialog
            {
                Filter = "Certificate Files (*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12)|*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12",
                Multiselect = false,
                Title = "Open Certificate File"
            };
            if (O.ShowDialog() == true)
            {
                string Filename = O.FileName;
                int CertsLoaded = 0;
                // Attempted counts every selected device and Successful counts uploads that
                // returned true, so three devices with one failure log 3 and 2.
                int CertsAttempted = SelectedDevices.Count;

                foreach (NvxDevice NVX in SelectedDevices)
                {
                    if (await NVX.UploadCertificate(GV.Username, GV.Password, Filename, eNvxCertificateType.Root, ""))
                    {
                        CertsLoaded++;
                    }
                }
                // CertsAttempted is at least 1 here because an empty selection returned earlier,
                // so the event is written after every upload pass.
                if (CertsLoaded > 0 || CertsAttempted > 0)
                {
                    var EventProps = new Dictionary<string, string>(){ {"Type", "Root"} };
                    var Metrics = new Dictionary<string, double>() { { "Attempted", CertsAttempted }, { "Successful", CertsLoaded } };
                    AnalyticsEngine.Instance.WriteEvent("General", "LoadCertificates", EventProps, Metrics);
                }
            }
        }

        /// <summary>
        /// Intermediate counterpart of LoadRoot_OnClick, differing only in the certificate type
        /// sent and the Type property of the analytics event.
        /// </summary>
        private async void LoadIntermediate_OnClick(object sender, RoutedEventArgs e)
        {
            if (SelectedDevices.Count == 0)
            {
                MessageBox.Show("No devices selected", "No devices selected");
                return;
            }

            OpenFileDialog O = new OpenFileDialog
            {
                Filter = "Certificate Files (*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12)|*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12",
                Multiselect = false,
                Title = "Open Certificate File"
            };
            if (O.ShowDialog() == true)
            {
                string Filename = O.FileName;
                int CertsLoaded = 0;
                int CertsAttempted = SelectedDevices.Count;

                foreach (NvxDevice NVX in SelectedDevices)
                {
                    if (await NVX.UploadCertificate(GV.Username, GV.Password, Filename, eNvxCertificateType.Intermediate, ""))
                    {
                        CertsLoaded++;
                    }
                }
                if (CertsLoaded > 0 || CertsAttempted > 0)
                {
                    var EventProps = new Dictionary<string, string>() { { "Type", "Intermediate" } };
                    var Metrics = new Dictionary<string, double>() { { "Attempted", CertsAttempted }, { "Successful", CertsLoaded } };
                    AnalyticsEngine.Instance.WriteEvent("General", "LoadCertificates", EventProps, Metrics);
                }
            }
        }

        /// <summary>
        /// Machine counterpart; the file must also pass through a CertificatePassword dialog
        /// centred on this window, and its Password is passed to each upload.
        /// </summary>
        private async void LoadMachine_OnClick(object sender, RoutedEventArgs e)
        {
            if (SelectedDevices.Count == 0)
            {
                MessageBox.Show("No devices selected", "No devices selected");
                return;
            }

            OpenFileDialog O = new OpenFileDialog
            {
                Filter = "Certificate Files (*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12)|*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12",
                Multiselect = false,
                Title = "Open Certificate File"
            };
            if (O.ShowDialog() == true)
            {
                string Filename = O.FileName;
                int CertsLoaded = 0;
                int CertsAttempted = SelectedDevices.Count;

                CertificatePassword PW = new CertificatePassword(Filename, eNvxCertificateType.Machine)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // Cancelling the password dialog skips all uploads, yet the analytics event below
                // is still written, with Successful 0.
                if (PW.ShowDialog() == true)
                {
                    foreach (NvxDevice NVX in SelectedDevices)
                    {
                        if (await NVX.UploadCertificate(GV.Username, GV.Password, Filename, eNvxCertificateType.Machine, PW.Password))
                        {
                            CertsLoaded++;
                        }
                    }
                }
                if (CertsLoaded > 0 || CertsAttempted > 0)
                {
                    var EventProps = new Dictionary<string, string>() { { "Type", "Machine" } };
                    var Metrics = new Dictionary<string, double>() { { "Attempted", CertsAttempted }, { "Successful", CertsLoaded } };
                    AnalyticsEngine.Instance.WriteEvent("General", "LoadCertificates", EventProps, Metrics);
                }
            }
        }

        /// <summary>
        /// Web-server upload works like the machine case, but the analytics event sits inside the
        /// password branch, so cancelling logs nothing. A device whose upload succeeded is rebooted
        /// when PW.Reboot is set.
        /// </summary>
        private async void LoadWeb_OnClick(object sender, RoutedEventArgs e)
        {
            if (SelectedDevices.Count == 0)
            {
                MessageBox.Show("No devices selected", "No devices selected");
                return;
            }

            OpenFileDialog O = new OpenFileDialog
            {
                Filter = "Certificate Files (*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12)|*.cer;*.pfx;*.der;*.crt;*.cert;*.pem;*.key;*.p12",
                Multiselect = false,
                Title = "Open Certificate File"
            };
            if (O.ShowDialog() == true)
            {
                string Filename = O.FileName;
                int CertsLoaded = 0;
                int CertsAttempted = SelectedDevices.Count;

                CertificatePassword PW = new CertificatePassword(Filename, eNvxCertificateType.WebServer)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                if (PW.ShowDialog() == true)
                {
                    foreach (NvxDevice D in SelectedDevices)
                    {
                        bool ret = await D.UploadCertificate(GV.Username, GV.Password, Filename, eNvxCertificateType.WebServer,
                            PW.Password);
                        if (ret)
                            CertsLoaded++;
                        if (ret && PW.Reboot)
                        {
                            // The reboot runs on a thread-pool task after a one-second pause and
                            // is not awaited, so the loop moves straight on to the next device's
                            // upload; foreach gives each iteration its own D for the lambda to
                            // capture.
                            Task.Run(() =>
                            {
                                Thread.Sleep(1000);
                                D.RebootViaHttp(GV.Username, GV.Password);
                            });
                        }
                    }

                    if (CertsLoaded > 0 || CertsAttempted > 0)
                    {
                        var EventProps = new Dictionary<string, string>() { { "Type", "WebServer" } };
                        var Metrics = new Dictionary<string, double>() { { "Attempted", CertsAttempted }, { "Successful", CertsLoaded } };
                        AnalyticsEngine.Instance.WriteEvent("General", "LoadCertificates", EventProps, Metrics);
                    }
                }
            }
        }
    }
}
