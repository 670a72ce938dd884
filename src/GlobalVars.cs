/*
 * Holds the application's shared settings and discovery results in one instance, which the static
 * constructor creates together with a background worker thread. Discovery code passes devices to
 * AddDiscoveredDevice, which only queues them. The worker drains that queue, skips any device
 * already present and adds the rest to DiscoveredNvxDevices on the UI thread through uiContext.
 * Collection-change handlers keep the device and director counts, and the director tooltip, in
 * step with their collections. Setting properties raise PropertyChanged so bound views update, and
 * two numeric settings are clamped to fixed ranges. GetManualIpList turns ManualDevices entries
 * into IP addresses off the calling thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NVXTool
{
    public class GlobalVars : INotifyPropertyChanged
    {
        /// <summary>
        /// The one shared instance. Because the constructor is private, Instance always returns
        /// this object and no other instance can be created.
        /// </summary>
        private readonly static GlobalVars instance;

        /// <summary>
        /// Runs ProcessNewDevices for the life of the process. It is marked as a background thread,
        /// so it does not keep the process alive after the foreground threads end.
        /// </summary>
        Thread NewDevicesWorker;

        /// <summary>
        /// Must be assigned before the first device is queued, because the worker thread calls Send
        /// on it for every addition. Send blocks the worker until the UI thread has run the
        /// delegate.
        /// </summary>
        public SynchronizationContext uiContext;

        /// <summary>
        /// Runs once, before Instance is first read. The handlers are attached before the worker
        /// starts, so the first device the worker adds already updates DiscoveredDevicesCount.
        /// </summary>
        static GlobalVars()
        {
            instance = new GlobalVars();
            instance.DiscoveredNvxDevices.CollectionChanged += instance.DiscoveredDevices_CollectionChanged;
            instance.DiscoveredDirectors.CollectionChanged += instance.DiscoveredDirectors_CollectionChanged;

            instance.NewDevicesWorker = new Thread(instance.ProcessNewDevices)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
        
            instance.NewDevicesWorker.Start();
        }
        private GlobalVars()
        {
        }

        public static GlobalVars Instance
        {
            get
            {
                return instance;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter raises
        /// PropertyChanged for itself without passing a string.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        private readonly AutoUpdater _AU = new AutoUpdater("406");

        /// <summary>
        /// The shared updater that CheckForUpdates queries.
        /// </summary>
        public AutoUpdater AU
        {
            get
            {
                return _AU;
            }
        }

        /// <summary>
        /// Free-text entries that may be literal addresses or hostnames. GetManualIpList parses
        /// them and ignores entries it cannot use.
        /// </summary>
        public ObservableCollection<string> ManualDevices = new ObservableCollection<string>();

        public ObservableCollection<NvxDevice> DiscoveredNvxDevices = new ObservableCollection<NvxDevice>();
        public ObservableCollection<NvxDirector> DiscoveredDirectors = new ObservableCollection<NvxDirector>();
        /// <summary>
        /// Hand-off between AddDiscoveredDevice, which any thread may call, and the single worker
        /// thread, which is the only code that dequeues.
        /// </summary>
        private ConcurrentQueue<NvxDevice> NewDevices = new ConcurrentQueue<NvxDevice>();


        /// <summary>
        /// A concurrent dictionary keyed by device address, so several threads can read and write
        /// it without extra locking.
        /// </summary>
        public ConcurrentDictionary<IPAddress, string> CertificateCache = new ConcurrentDictionary<IPAddress, string>();

        private bool _InDebugMode;
        private Version _ApplicationVersion;
        private int _DiscoveredDevicesCount;
        private int _DiscoveredDirectorsCount;
        
        /// <summary>
        /// This text stays in place until the first change to DiscoveredDirectors rebuilds the
        /// tooltip.
        /// </summary>
        private string _DiscoveredDirectorsTooltip = "Please Wait";

        /// <summary>
        /// Milliseconds a grid action waits for a device login.
        /// </summary>
        public int NVXTimeout { get; set; } = 5000;

        /// <summary>
        /// Cleared by any grid change, which an unattended backup or restore must not overlap.
        /// </summary>
        public bool CanUnattendedBackupRestoreRun { get; set; } = true;

        /// <summary>
        /// Path segment of the play requests sent to every receiver or transmitter.
        /// </summary>
        public string UsersPath { get; set; }

        private NvxLicense _License;

        /// <summary>
        /// Starting values for the Username and Password properties. The password starts as an
        /// empty string.
        /// </summary>
        private string _Username = "admin";
        private string _Password = string.Empty;
        private bool _EnableAutoRefresh;
        /// <summary>
        /// The default of 20 equals the lower bound that the AutoRefreshInterval setter enforces.
        /// </summary>
        private int _AutoRefreshInterval = 20;
        /// <summary>
        /// Every column-visibility flag starts true except the UUID column. Each flag has a
        /// matching property that raises PropertyChanged.
        /// </summary>
        private bool _ShowColumnHostname = true;
        private bool _ShowColumnModelName = true;
        private bool _ShowColumnFirmware = true;
        private bool _ShowColumnFriendlyName = true;
        private bool _ShowColumnStreamControls = true;
        private bool _ShowColumnAvRouting = true;
        private bool _ShowColumnEdidHdcp = true;
        private bool _ShowColumnIgmp = true;
        private bool _ShowColumnMulticast = true;
        private bool _ShowColumnSecondaryAudio = true;
        private bool _ShowColumnUsb = true;
        private bool _ShowColumnUuid;
        private bool _ShowChassisInfo = true;
        private int _FrozenColumns = 2;
        private bool _SelfSignedErrors;
        /// <summary>
        /// Starts at the zero value of CertType.
        /// </summary>
        private CertType _AllowedCerts;
        private bool _DeleteMachineCertOK;
        private bool _DeleteIntermediateCertOK;
        private bool _DeleteRootCertOK;
        private bool _DeleteWebCertOK;
        private bool _RebootOnWebCertDelete;
        private bool _ApplicationUpdatesAvailable;



        public bool InDebugMode
        {
            get
            {
                return _InDebugMode;
            }
            set
            {
                _InDebugMode = value;
                RaisePropertyChanged();
            }
        }
        public Version ApplicationVersion
        {
            get
            {
                return _ApplicationVersion;
            }
            set
            {
                _ApplicationVersion = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Only the collection-change handler sets this, so it mirrors DiscoveredNvxDevices.Count
        /// for binding.
        /// </summary>
        public int DiscoveredDevicesCount
        {
            get
            {
                return _DiscoveredDevicesCount;
            }
            private set
            {
                _DiscoveredDevicesCount = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Mirrors DiscoveredDirectors.Count. DiscoveredDirectors_CollectionChanged updates it on
        /// every change to that collection.
        /// </summary>
        public int DiscoveredDirectorsCount
        {
            get
            {
                return _DiscoveredDirectorsCount;
            }
            private set
            {
                _DiscoveredDirectorsCount = value;
                RaisePropertyChanged();
            }
        }
        public string DiscoveredDirectorsTooltip
        {
            get
            {
                return _DiscoveredDirectorsTooltip;
            }
            set
            {
                _DiscoveredDirectorsTooltip = value;
                RaisePropertyChanged();
            }
        }
        public NvxLicense License
        {
            get
            {
                return _License;
            }
            set
            {
                _License = value;
                RaisePropertyChanged();
            }
        }
        public string Username
        {
            get
            {
                return _Username;
            }
            set
            {
                _Username = value;
                RaisePropertyChanged();
            }
        }
        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                _Password = value;
                RaisePropertyChanged();
            }
        }
        public bool EnableAutoRefresh
        {
            get
            {
                return _EnableAutoRefresh;
            }
            set
            {
                _EnableAutoRefresh = value;
                RaisePropertyChanged();
            }
        }
        public int AutoRefreshInterval
        {
            get
            {
                return _AutoRefreshInterval;
            }
            set
            {
                // The value is clamped to the range 20 to 999, for example 5 becomes 20 and 1500
                // becomes 999. PropertyChanged is raised even when the stored value does not
                // change.
                if (value < 20) _AutoRefreshInterval = 20;
                else if (value > 999) _AutoRefreshInterval = 999;
                else _AutoRefreshInterval = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnHostname
        {
            get
            {
                return _ShowColumnHostname;
            }
            set
            {
                _ShowColumnHostname = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnModelName
        {
            get
            {
                return _ShowColumnModelName;
            }
            set
            {
                _ShowColumnModelName = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnFirmware
        {
            get
            {
                return _ShowColumnFirmware;
            }
            set
            {
                _ShowColumnFirmware = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnFriendlyName
        {
            get
            {
                return _ShowColumnFriendlyName;
            }
            set
            {
                _ShowColumnFriendlyName = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnStreamControls
        {
            get
            {
                return _ShowColumnStreamControls;
            }
            set
            {
                _ShowColumnStreamControls = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnAvRouting
        {
            get
            {
                return _ShowColumnAvRouting;
            }
            set
            {
                _ShowColumnAvRouting = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnEdidHdcp
        {
            get
            {
                return _ShowColumnEdidHdcp;
            }
            set
            {
                _ShowColumnEdidHdcp = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnIgmp
        {
            get
            {
                return _ShowColumnIgmp;
            }
            set
            {
                _ShowColumnIgmp = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnMulticast
        {
            get
            {
                return _ShowColumnMulticast;
            }
            set
            {
                _ShowColumnMulticast = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnSecondaryAudio
        {
            get
            {
                return _ShowColumnSecondaryAudio;
            }
            set
            {
                _ShowColumnSecondaryAudio = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnUsb
        {
            get { return _ShowColumnUsb; }
            set
            {
                _ShowColumnUsb = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowColumnUuid
        {
            get
            {
                return _ShowColumnUuid;
            }
            set
            {
                _ShowColumnUuid = value;
                RaisePropertyChanged();
            }
        }
        public bool ShowChassisInfo
        {
            get
            {
                return _ShowChassisInfo;
            }
            set
            {
                _ShowChassisInfo = value;
                RaisePropertyChanged();
            }
        }
        public int FrozenColumns
        {
            get
            {
                return _FrozenColumns;
            }
            set
            {
                // The value is clamped to the range 0 to 8, for example -1 becomes 0 and 12
                // becomes 8.
                if (value < 0) _FrozenColumns = 0;
                else if (value > 8) _FrozenColumns = 8;
                else _FrozenColumns = value;
                RaisePropertyChanged();
            }
        }
        public bool SelfSignedErrors
        {
            get
            {
                return _SelfSignedErrors;
            }
            set
            {
                _SelfSignedErrors = value;
                RaisePropertyChanged();
            }
        }
        public CertType AllowedCerts
        {
            get
            {
                return _AllowedCerts;
            }
            set
            {
                _AllowedCerts = value;
                RaisePropertyChanged();
                // Any change to the allowed certificate types clears SelfSignedErrors, which
                // raises its own PropertyChanged after the one for AllowedCerts.
                SelfSignedErrors = false;
            }
        }
        public bool DeleteMachineCertOK
        {
            get
            {
                return _DeleteMachineCertOK;
            }
            set
            {
                _DeleteMachineCertOK = value;
                RaisePropertyChanged();
            }
        }
        public bool DeleteIntermediateCertOK
        {
            get
            {
                return _DeleteIntermediateCertOK;
            }
            set
            {
                _DeleteIntermediateCertOK = value;
                RaisePropertyChanged();
            }
        }
        public bool DeleteRootCertOK
        {
            get
            {
                return _DeleteRootCertOK;
            }
            set
            {
                _DeleteRootCertOK = value;
                RaisePropertyChanged();
            }
        }
        public bool DeleteWebCertOK
        {
            get
            {
                return _DeleteWebCertOK;
            }
            set
            {
                _DeleteWebCertOK = value;
                RaisePropertyChanged();
            }
        }
        public bool RebootOnWebCertDelete
        {
            get
            {
                return _RebootOnWebCertDelete;
            }
            set
            {
                _RebootOnWebCertDelete = value;
                RaisePropertyChanged();
            }
        }
        public bool ApplicationUpdatesAvailable
        {
            get
            {
                return _ApplicationUpdatesAvailable;
            }
            set
            {
                _ApplicationUpdatesAvailable = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Refreshes the bound count after each add, remove or reset of the discovered devices.
        /// </summary>
        void DiscoveredDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            DiscoveredDevicesCount = DiscoveredNvxDevices.Count;
        }
        /// <summary>
        /// Rebuilds the whole tooltip on each change to the directors collection. Every assignment
        /// and append raises PropertyChanged, so N directors produce N + 3 notifications: one for
        /// the count, one for the title, one for the header and one per director.
        /// </summary>
        void DiscoveredDirectors_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            DiscoveredDirectorsCount = DiscoveredDirectors.Count;
            DiscoveredDirectorsTooltip = "Discovered NVX Directors:\r\n\r\n";
            DiscoveredDirectorsTooltip += String.Format("{0,15} : {1,16} : {2}\r\n", "IP Address", "Model Name", "Hostname");
            // Each director is read as a DiscoveredDevice to obtain its address, model name and
            // hostname.
            foreach (DiscoveredDevice D in DiscoveredDirectors)
            {
                DiscoveredDirectorsTooltip += String.Format("{0,15} : {1,16} : {2}\r\n", D.IpAddress, D.ModelName, D.Hostname);
            }
        }

        /// <summary>
        /// Only queues the device and returns at once. The worker thread removes duplicates and
        /// adds the device to the visible collection later.
        /// </summary>
        public void AddDiscoveredDevice(NvxDevice D)
        {
            NewDevices.Enqueue(D);
        }
        /// <summary>
        /// Loops forever on the background worker thread and handles one queued device per pass.
        /// </summary>
        void ProcessNewDevices()
        {
            while (true)
            {
                NvxDevice D;
                // Polls every 500 ms while the queue is empty, so a newly queued device may wait
                // up to half a second before it is handled.
                while (NewDevices.IsEmpty)
                    Thread.Sleep(500);
                // Only this thread dequeues, so after IsEmpty is seen false this call finds an
                // item.
                NewDevices.TryDequeue(out D);
                // A device is dropped if the DiscoveredDevice == operator matches it to one
                // already shown. Send finishes the add before the next dequeue, so when two equal
                // devices are queued back to back, the second one finds the first.
                if (DiscoveredNvxDevices.Where(a => (DiscoveredDevice)a == (DiscoveredDevice)D).Count() == 0)
                {
                    // The collection is bound to the UI, so it is changed on the UI thread through
                    // uiContext.
                    uiContext.Send(x => DiscoveredNvxDevices.Add(D), null);
                }
            }
        }
        /// <summary>
        /// Runs the parsing and DNS lookups on the thread pool. It returns a list in the same order
        /// as ManualDevices, with duplicates kept.
        /// </summary>
        public Task<System.Collections.Generic.List<IPAddress>> GetManualIpList()
        {
            return Task.Run(() =>
            {
                System.Collections.Generic.List<IPAddress> IpList = new System.Collections.Generic.List<IPAddress>();

                foreach (string s in ManualDevices)
                {
                    IPAddress IP;
                    // A literal address, IPv4 or IPv6, is added unchanged without any lookup.
                    if (IPAddress.TryParse(s, out IP))
                    {
                        IpList.Add(IP);
                    }
                    else if (StaticUtils.ValidateHostname(s))
                    {
                        try
                        {
                            // A name that passes ValidateHostname is resolved through DNS, and
                            // only IPv4 results are kept. A failed lookup is swallowed, so that
                            // entry adds nothing and the remaining entries are still processed.
                            foreach (IPAddress i in Dns.GetHostAddresses(s))
                            {
                                if (i.AddressFamily == AddressFamily.InterNetwork) IpList.Add(i);
                            }
                        }
                        catch (Exception) { }
                    }
                }
                // Entries that are neither an address nor a valid hostname add nothing to the
                // list.
                return IpList;
            } );
        }
        /// <summary>
        /// Declared async void, so callers cannot await it. ApplicationUpdatesAvailable is set, and
        /// its change raised, when the updater's check completes.
        /// </summary>
        public async void CheckForUpdates()
        {
            this.ApplicationUpdatesAvailable = await AU.CheckForUpdates();
        }
    }
}
