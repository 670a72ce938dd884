/*
 * Models one networked AV endpoint: it works out what the unit can do from its model name and
 * firmware version, holds the status its reports fill in, and talks to it over HTTPS, a web socket
 * and an SSH console. The constructor builds the HTTP client and web socket, starts the thread
 * that drains RxQueue through ProcessJObject, and runs SetDeviceCapabilites, which ends by calling
 * SetStreamCapabilities and SetReadOnly. AuthenticateHttps logs in, keeps the XSRF token and
 * session cookies, arms a one-shot keep-alive timer and opens the web socket; Deauthenticate
 * undoes those steps. SSH work runs on a new thread per call, one session at a time per device
 * under SshClientMutex, and ends with QueryAll unless QueryAll itself made the call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NVXTool;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace NVXTool
{
	public partial class NvxDevice : DiscoveredDevice, IErrorLog
	{
		#region Properties

		/// <summary>
		/// Each device keeps its own log: HTTP login failures always land here, SSH failures only
		/// when SuppressErrors is false.
		/// </summary>
		public ErrorLogger ErrorLog { get; } = new ErrorLogger();

		/// <summary>
		/// Static, so one program log is shared by every device.
		/// </summary>
		public static ProgramLog ProgramLog { get; } = new ProgramLog();

		/// <summary>
		/// Raised with the same exception that goes to ErrorLog, so a listener can show it.
		/// </summary>
		public event EventHandler<ErrorEventArgs> OnError;
		public event EventHandler<RebootEventArgs> OnReboot;
		public event EventHandler<ActionResultEventArgs> OnActionResult;
		public event EventHandler OnIpTableUpdate;
		/// <summary>
		/// Raised only by the PrimaryMulticastIp setter, when this receiver's new address matches a
		/// transmitter's.
		/// </summary>
		public event EventHandler<MulticastChangeEventArgs> OnMulticastChange;
		/// <summary>
		/// Raised whenever PrimaryMulticastMac or NaxTxMac is recomputed after its multicast
		/// address changes.
		/// </summary>
		public event EventHandler MulticastMacChanged;

		// HTTP session
		public static JsonLoadSettings JsonLoadSettings = new JsonLoadSettings();
		public HttpClient HttpClient { get; private set; }
		/// <summary>
		/// Owns the CookieContainer that carries the login session; InvalidateCookies expires what
		/// it holds for this address.
		/// </summary>
		public HttpClientHandler Handler { get; private set; }
		public bool HttpLoggedIn { get { return _HttpLoggedIn; } set { SetValue(ref _HttpLoggedIn, value); } }
		private bool _HttpLoggedIn;
		/// <summary>
		/// True only after a login is redirected to user creation; every other login outcome clears
		/// it.
		/// </summary>
		public bool RequiresUserSetup { get { return _RequiresUserSetup; } set { SetValue(ref _RequiresUserSetup, value); } }
		private bool _RequiresUserSetup;
		public bool IsHttpsEnabled { get; set; } = true;
		/// <summary>
		/// Set from the CREST-XSRF-TOKEN response header on a successful login.
		/// </summary>
		public string CrestXsrfToken { get; private set; }
		/// <summary>
		/// Holds the name=value part of the first Set-Cookie header, taken only when login is
		/// redirected to user creation.
		/// </summary>
		public string TrackId { get; private set; }
		/// <summary>
		/// Compared with "NVXTool" before the web socket is opened after a login.
		/// </summary>
		public string Namespace { get; } = typeof(NvxDevice).Namespace;
		public NvxWebSocket WebSocket { get; private set; }
		/// <summary>
		/// One-shot keep-alive timer, replaced on each successful login and disposed by
		/// Deauthenticate.
		/// </summary>
		private Timer IdleTimer;
		/// <summary>
		/// Static, so all devices draw their keep-alive delays from one generator.
		/// </summary>
		private static Random IdleRandom = new Random();
		// Seconds between keep-alive reads.
		private int IdleTimerMin = 30;
		/// <summary>
		/// Random.Next treats this bound as exclusive, so the delays run from 30 to 59 seconds.
		/// </summary>
		private int IdleTimerMax = 60;
		/// <summary>
		/// Holds JSON messages for the constructor's background thread, which takes them one at a
		/// time in DequeueJson; a null item stops that thread.
		/// </summary>
		private BlockingCollection<JObject> RxQueue = new BlockingCollection<JObject>();
		public DateTime LastUpdated { get { return _LastUpdated; } set { SetValue(ref _LastUpdated, value); } }
		private DateTime _LastUpdated;
		public bool EnableLongpolling { get { return _EnableLongpolling; } set { SetValue(ref _EnableLongpolling, value); } }
		private bool _EnableLongpolling;
		private CancellationTokenSource LongpollCancelSource;
		private Thread PollingThread;
		private int LongpollTimeouts;

		// SSH console
		public bool WasOffline { get; set; } = true;
		/// <summary>
		/// Serialises SSH sessions to this device: each SendSshCommands thread waits up to 30 s for
		/// it and gives up silently if it does not get it.
		/// </summary>
		private Mutex SshClientMutex = new Mutex();
		// The host key each SSH address showed first in this run: trusted on first use, and a
		// different key from that address is refused after it.
		private static ConcurrentDictionary<string, string> SshHostKeys = new ConcurrentDictionary<string, string>();
		// A semaphore, not a mutex: uploads release it on whichever thread their await resumes.
		private Semaphore BackgroundImageMutex = new Semaphore(1, 1);
		/// <summary>
		/// Matches a whole command such as "CMDDELAY=250" in any letter case; group 1 holds the
		/// milliseconds that SendSshCommands sleeps instead of sending the line.
		/// </summary>
		private static Regex CmdDelayRegex = new Regex(@"^CMDDELAY=(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Appended by SendSecondaryAudioCommands, so the read-backs start one second after the
		/// changes.
		/// </summary>
		private IEnumerable<string> DelayCommand = new[] { "CMDDELAY=1000" };
		// Read-backs sent after a secondary audio change; the replies are not parsed.
		private List<string> SecondaryAudioCommandList = new List<string>();

		// Capabilities, from the model name and firmware
		public bool IsSoftwareBased { get { return _IsSoftwareBased; } set { SetValue(ref _IsSoftwareBased, value); } }
		private bool _IsSoftwareBased;
		public bool IsCard { get { return _IsCard; } set { SetValue(ref _IsCard, value); } }
		private bool _IsCard;
		public bool IsModeLocked { get { return _IsModeLocked; } set { SetValue(ref _IsModeLocked, value); } }
		private bool _IsModeLocked;
		public bool HasScaler { get { return _HasScaler; } set { SetValue(ref _HasScaler, value); } }
		private bool _HasScaler;
		public bool SupportsUsb { get { return _SupportsUsb; } set { SetValue(ref _SupportsUsb, value); } }
		private bool _SupportsUsb;
		public bool SupportsAnalogMode { get { return _SupportsAnalogMode; } set { SetValue(ref _SupportsAnalogMode, value); } }
		private bool _SupportsAnalogMode;
		public bool SupportsDante { get { return _SupportsDante; } set { SetValue(ref _SupportsDante, value); } }
		private bool _SupportsDante;
		public bool FirmwareVersionNotSupported { get { return _FirmwareVersionNotSupported; } set { SetValue(ref _FirmwareVersionNotSupported, value); } }
		private bool _FirmwareVersionNotSupported;
		public bool SupportsSecondaryAudio { get { return _SupportsSecondaryAudio; } set { SetValue(ref _SupportsSecondaryAudio, value); } }
		private bool _SupportsSecondaryAudio;
		public bool SupportsTestGen { get { return _SupportsTestGen; } set { SetValue(ref _SupportsTestGen, value); } }
		private bool _SupportsTestGen;
		public bool SupportsBackgroundImage { get { return _SupportsBackgroundImage; } set { SetValue(ref _SupportsBackgroundImage, value); } }
		private bool _SupportsBackgroundImage;
		public bool SupportsPreview { get { return _SupportsPreview; } set { SetValue(ref _SupportsPreview, value); } }
		private bool _SupportsPreview;
		public bool SupportsVBR { get { return _SupportsVBR; } set { SetValue(ref _SupportsVBR, value); } }
		private bool _SupportsVBR;
		public bool IsReadOnly { get { return _IsReadOnly; } set { SetValue(ref _IsReadOnly, value); } }
		private bool _IsReadOnly;
		public bool UsesAvioV2 { get { return _UsesAvioV2; } set { SetValue(ref _UsesAvioV2, value); } }
		private bool _UsesAvioV2;
		/// <summary>
		/// Highest scaler refresh rate offered; it stays 60 unless SetDeviceCapabilites raises it
		/// for a matching model and firmware.
		/// </summary>
		public int MaxScalerRefresh { get { return _MaxScalerRefresh; } set { SetValue(ref _MaxScalerRefresh, value); } }
		private int _MaxScalerRefresh = 60;
		public int NumberOfDmInputs { get { return _NumberOfDmInputs; } set { SetValue(ref _NumberOfDmInputs, value); } }
		private int _NumberOfDmInputs;
		public int NumberOfHdmiInputs { get { return _NumberOfHdmiInputs; } set { SetValue(ref _NumberOfHdmiInputs, value); } }
		private int _NumberOfHdmiInputs;
		public int NumberOfHdmiOutputs { get { return _NumberOfHdmiOutputs; } set { SetValue(ref _NumberOfHdmiOutputs, value); } }
		private int _NumberOfHdmiOutputs;
		public int NumberOfUsbCInputs { get { return _NumberOfUsbCInputs; } set { SetValue(ref _NumberOfUsbCInputs, value); } }
		private int _NumberOfUsbCInputs;
		public eNvxSupportedCodecs SupportedCodecs { get { return _SupportedCodecs; } set { SetValue(ref _SupportedCodecs, value); } }
		private eNvxSupportedCodecs _SupportedCodecs;
		/// <summary>
		/// Pairs of enum value and display text for the scaler choices, built by
		/// StaticUtils.GetScalerValidValues in SetDeviceCapabilites.
		/// </summary>
		public IEnumerable<KeyValuePair<Enum, string>> ScalerResolutionValues { get { return _ScalerResolutionValues; } set { SetValue(ref _ScalerResolutionValues, value); } }
		private IEnumerable<KeyValuePair<Enum, string>> _ScalerResolutionValues;
		/// <summary>
		/// Built in SetStreamCapabilities: Pixel Perfect and LC as SupportedCodecs allows, with
		/// Unknown always last.
		/// </summary>
		public IEnumerable<KeyValuePair<Enum, string>> StreamEncodingValues { get { return _StreamEncodingValues; } set { SetValue(ref _StreamEncodingValues, value); } }
		private IEnumerable<KeyValuePair<Enum, string>> _StreamEncodingValues;
		/// <summary>
		/// Built in SetStreamCapabilities, with Fixed always first and Unknown always last.
		/// </summary>
		public IEnumerable<KeyValuePair<Enum, string>> BitrateModeValues { get { return _BitrateModeValues; } set { SetValue(ref _BitrateModeValues, value); } }
		private IEnumerable<KeyValuePair<Enum, string>> _BitrateModeValues;

		// Status, from the device's reports
		public eNvxMode NvxMode { get { return _NvxMode; } set { SetValue(ref _NvxMode, value); } }
		/// <summary>
		/// Stays Unknown until a report sets it, except that D and E model names fix it in
		/// SetDeviceCapabilites.
		/// </summary>
		private eNvxMode _NvxMode = eNvxMode.Unknown;
		public eNvxScalerResolution ScalerResolution { get { return _ScalerResolution; } set { SetValue(ref _ScalerResolution, value); } }
		private eNvxScalerResolution _ScalerResolution = eNvxScalerResolution.NotApplicable;
		public bool AutoInitiation { get { return _AutoInitiation; } set { SetValue(ref _AutoInitiation, value); } }
		private bool _AutoInitiation;
		public bool AutomaticRouting { get { return _AutomaticRouting; } set { SetValue(ref _AutomaticRouting, value); } }
		private bool _AutomaticRouting;
		public bool IsDhcpEnabled { get { return _IsDhcpEnabled; } set { SetValue(ref _IsDhcpEnabled, value); } }
		private bool _IsDhcpEnabled;
		public bool NaxRxAutoInitiation { get { return _NaxRxAutoInitiation; } set { SetValue(ref _NaxRxAutoInitiation, value); } }
		private bool _NaxRxAutoInitiation;
		public bool NaxTxAutoInitiation { get { return _NaxTxAutoInitiation; } set { SetValue(ref _NaxTxAutoInitiation, value); } }
		private bool _NaxTxAutoInitiation;
		public bool AdaptiveBitrate { get { return _AdaptiveBitrate; } set { SetValue(ref _AdaptiveBitrate, value); } }
		private bool _AdaptiveBitrate;
		public eNvxVideoSource VideoSource { get { return _VideoSource; } set { SetValue(ref _VideoSource, value); } }
		private eNvxVideoSource _VideoSource = eNvxVideoSource.Unknown;
		public eNvxAudioSourceMode AudioSourceMode { get { return _AudioSourceMode; } set { SetValue(ref _AudioSourceMode, value); } }
		private eNvxAudioSourceMode _AudioSourceMode = eNvxAudioSourceMode.Unknown;
		public eNvxAudioSource AudioSource { get { return _AudioSource; } set { SetValue(ref _AudioSource, value); } }
		private eNvxAudioSource _AudioSource = eNvxAudioSource.Unknown;
		public eNvxAudioMode AudioMode { get { return _AudioMode; } set { SetValue(ref _AudioMode, value); } }
		private eNvxAudioMode _AudioMode = eNvxAudioMode.Unknown;
		public string NaxStreamId { get { return _NaxStreamId; } set { SetValue(ref _NaxStreamId, value); } }
		private string _NaxStreamId;
		public string FriendlyName { get { return _FriendlyName; } set { SetValue(ref _FriendlyName, value); } }
		private string _FriendlyName;
		public string BuildDate { get { return _BuildDate; } set { SetValue(ref _BuildDate, value); } }
		private string _BuildDate;
		public string ParentTsid { get { return _ParentTsid; } set { SetValue(ref _ParentTsid, value); } }
		private string _ParentTsid;
		public string ParentSerialNumber { get { return _ParentSerialNumber; } set { SetValue(ref _ParentSerialNumber, value); } }
		private string _ParentSerialNumber;
		public string DefaultGateway { get { return _DefaultGateway; } set { SetValue(ref _DefaultGateway, value); } }
		private string _DefaultGateway;
		public string StaticDefaultGateway { get { return _StaticDefaultGateway; } set { SetValue(ref _StaticDefaultGateway, value); } }
		private string _StaticDefaultGateway;
		public string NaxTxSessionNameRequested { get { return _NaxTxSessionNameRequested; } set { SetValue(ref _NaxTxSessionNameRequested, value); } }
		private string _NaxTxSessionNameRequested;
		public string StreamLocation { get { return _StreamLocation; } set { SetValue(ref _StreamLocation, value); } }
		private string _StreamLocation;
		public int SlotInParent { get { return _SlotInParent; } set { SetValue(ref _SlotInParent, value); } }
		private int _SlotInParent;
		public int IpTableMax { get { return _IpTableMax; } set { SetValue(ref _IpTableMax, value); } }
		private int _IpTableMax;
		public int TargetBitrate { get { return _TargetBitrate; } set { SetValue(ref _TargetBitrate, value); } }
		private int _TargetBitrate;
		public int ActiveBitrate { get { return _ActiveBitrate; } set { SetValue(ref _ActiveBitrate, value); } }
		private int _ActiveBitrate;
		public int MulticastTTL { get { return _MulticastTTL; } set { SetValue(ref _MulticastTTL, value); } }
		private int _MulticastTTL;
		public eNvxIgmpVersion IgmpVersion { get { return _IgmpVersion; } set { SetValue(ref _IgmpVersion, value); } }
		private eNvxIgmpVersion _IgmpVersion = eNvxIgmpVersion.Unknown;
		public eNvxIpTableState IpTableState { get { return _IpTableState; } set { SetValue(ref _IpTableState, value); } }
		private eNvxIpTableState _IpTableState = eNvxIpTableState.Unknown;
		public eNvxSecondaryStreamMode NaxTxMode { get { return _NaxTxMode; } set { SetValue(ref _NaxTxMode, value); } }
		private eNvxSecondaryStreamMode _NaxTxMode = eNvxSecondaryStreamMode.Unknown;
		public eNvxSecondaryStreamMode NaxRxMode { get { return _NaxRxMode; } set { SetValue(ref _NaxRxMode, value); } }
		private eNvxSecondaryStreamMode _NaxRxMode = eNvxSecondaryStreamMode.Unknown;
		public eNvxSteamStatus NaxRxStreamStatus { get { return _NaxRxStreamStatus; } set { SetValue(ref _NaxRxStreamStatus, value); } }
		private eNvxSteamStatus _NaxRxStreamStatus = eNvxSteamStatus.Unknown;
		public eNvxSteamStatus NaxTxStreamStatus { get { return _NaxTxStreamStatus; } set { SetValue(ref _NaxTxStreamStatus, value); } }
		private eNvxSteamStatus _NaxTxStreamStatus = eNvxSteamStatus.Unknown;
		public eNvxSteamStatus StreamStatus { get { return _StreamStatus; } set { SetValue(ref _StreamStatus, value); } }
		private eNvxSteamStatus _StreamStatus = eNvxSteamStatus.Unknown;
		public ComparableIPAddress NaxRxIp { get { return _NaxRxIp; } set { SetValue(ref _NaxRxIp, value); } }
		private ComparableIPAddress _NaxRxIp;
		public eNvxBitrateMode BitrateMode { get { return _BitrateMode; } set { SetValue(ref _BitrateMode, value); } }
		private eNvxBitrateMode _BitrateMode;
		public eNvxStreamEncodingType StreamEncoding { get { return _StreamEncoding; } set { SetValue(ref _StreamEncoding, value); } }
		private eNvxStreamEncodingType _StreamEncoding;
		public Guid Uuid { get { return _Uuid; } set { SetValue(ref _Uuid, value); } }
		private Guid _Uuid;
		public eNvxTestPattern TestPattern { get { return _TestPattern; } set { SetValue(ref _TestPattern, value); } }
		private eNvxTestPattern _TestPattern = eNvxTestPattern.Unknown;
		public eNvxTestResolution TestResolution { get { return _TestResolution; } set { SetValue(ref _TestResolution, value); } }
		private eNvxTestResolution _TestResolution;
		public XioSubscription SelectedXioSubscription { get { return _SelectedXioSubscription; } set { SetValue(ref _SelectedXioSubscription, value); } }
		private XioSubscription _SelectedXioSubscription;
		public NvxPreview Preview { get { return _Preview; } set { SetValue(ref _Preview, value); } }
		private NvxPreview _Preview = new NvxPreview();
		// While saving is on, SavePreviewImage runs at the preview window's refresh rate (1.5 s).
		public bool SavePreviewEnabled { get { return _SavePreviewEnabled; } set { _SavePreviewEnabled = value; SavePreviewTimer?.Dispose(); SavePreviewTimer = value ? new Timer(SavePreviewImage, null, 0, 1500) : null; } }
		private bool _SavePreviewEnabled;
		private Timer SavePreviewTimer;
		public string SavePreviewPath { get; set; }
		public string BackgroundPreviewHash { get { return _BackgroundPreviewHash; } set { SetValue(ref _BackgroundPreviewHash, value); } }
		private string _BackgroundPreviewHash;

		// Multicast addresses and the Ethernet addresses they map to
		public ComparableIPAddress PrimaryMulticastIp
		{
			get { return _PrimaryMulticastIp; }
			set
			{
				// Captured before SetValue so the change test and the event arguments see the
				// previous address.
				ComparableIPAddress Old = _PrimaryMulticastIp;
				SetValue(ref _PrimaryMulticastIp, value);
				// An unchanged address returns here, so the MAC is not recomputed and no event
				// fires.
				if (Equals(Old, value)) return;
				// Null clears the MAC; any other value has its MAC derived from the address bytes
				// by StaticUtils.GetMulticastMac.
				PrimaryMulticastMac = value == null ? null : StaticUtils.GetMulticastMac(value.Address);
				MulticastMacChanged?.Invoke(this, EventArgs.Empty);
				// A receiver now taking a transmitter's stream tells of the pair.
				NvxDevice Transmitter = value == null || NvxMode != eNvxMode.Receiver ? null :
					GlobalVars.Instance.DiscoveredNvxDevices.ToList().FirstOrDefault(d => d != this && d.NvxMode == eNvxMode.Transmitter && value.Equals(d.PrimaryMulticastIp));
				// Only a receiver that matches another device in transmitter mode on the same
				// address raises this; the shared list is copied with ToList before the search,
				// and the first match wins.
				if (Transmitter != null)
				{
					OnMulticastChange?.Invoke(this, new MulticastChangeEventArgs(Old, value) { Transmitter = Transmitter, Receiver = this });
				}
			}
		}
		private ComparableIPAddress _PrimaryMulticastIp;
		public ComparableIPAddress NaxTxIp
		{
			get { return _NaxTxIp; }
			set
			{
				// Checked before SetValue, because afterwards the field already holds the new
				// value.
				bool Changed = !Equals(_NaxTxIp, value);
				SetValue(ref _NaxTxIp, value);
				if (!Changed) return;
				// Derived the same way as PrimaryMulticastMac, but kept separate for the secondary
				// stream's address.
				NaxTxMac = value == null ? null : StaticUtils.GetMulticastMac(value.Address);
				MulticastMacChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		private ComparableIPAddress _NaxTxIp;
		public PhysicalAddress PrimaryMulticastMac { get { return _PrimaryMulticastMac; } set { SetValue(ref _PrimaryMulticastMac, value); } }
		private PhysicalAddress _PrimaryMulticastMac;
		public PhysicalAddress NaxTxMac { get { return _NaxTxMac; } set { SetValue(ref _NaxTxMac, value); } }
		private PhysicalAddress _NaxTxMac;

		// What the main window shows and sets per row
		public bool Busy { get { return _Busy; } set { SetValue(ref _Busy, value); } }
		private bool _Busy;
		public bool PrimaryMacCollision { get { return _PrimaryMacCollision; } set { SetValue(ref _PrimaryMacCollision, value); } }
		private bool _PrimaryMacCollision;
		public bool NaxTxMacCollision { get { return _NaxTxMacCollision; } set { SetValue(ref _NaxTxMacCollision, value); } }
		private bool _NaxTxMacCollision;
		public bool IpTableCollision { get { return _IpTableCollision; } set { SetValue(ref _IpTableCollision, value); } }
		private bool _IpTableCollision;
		// Set by a pairing request until the next report of the USB port says otherwise.
		public bool UsbPaired { get { return _UsbPaired ?? UsbSettings.PairedCount > 0; } set { SetValue(ref _UsbPaired, value); } }
		/// <summary>
		/// Null means no pairing request is pending, so UsbPaired falls back to the port's
		/// PairedCount; for example, a PairedCount of 2 reads as true.
		/// </summary>
		private bool? _UsbPaired;
		/// <summary>
		/// Takes Id1 from the Layer3 or the Layer2 pairing block, depending on Transport; a missing
		/// level anywhere along the way gives null.
		/// </summary>
		public string UsbRemoteId { get { return UsbSettings.Transport == eNvxUsbLayer.Layer3 ? UsbSettings.UsbPairing?.Layer3?.RemoteDevices?.Id1 : UsbSettings.UsbPairing?.Layer2?.RemoteDevices?.Id1; } }
		// Credentials of their own, for a device the global ones do not open.
		public string AssignedUsername { get; set; }
		public string AssignedPassword { get; set; }
		public bool LoginError { get { return _LoginError; } set { SetValue(ref _LoginError, value); } }
		private bool _LoginError;

		// Collections, created with the device
		public ObservableCollection<HdmiInput> HdmiInputs { get; } = new ObservableCollection<HdmiInput>();
		public ObservableCollection<HdmiOutput> HdmiOutputs { get; } = new ObservableCollection<HdmiOutput>();
		public ObservableCollection<XioSubscription> XioSubscriptions { get { return _XioSubscriptions; } set { SetValue(ref _XioSubscriptions, value); } }
		private ObservableCollection<XioSubscription> _XioSubscriptions = new ObservableCollection<XioSubscription>();
		public NvxCertificateStore CertificateStore { get; } = new NvxCertificateStore();
		public ObservableCollection<IpTableEntry> IpTable { get; } = new ObservableCollection<IpTableEntry>();
		public ObservableCollection<string> DnsServers { get; } = new ObservableCollection<string>();
		public ObservableCollection<string> StaticDns { get; } = new ObservableCollection<string>();
		public IpAddressMask Addresses { get; } = new IpAddressMask();
		public IpAddressMask StaticAddresses { get; } = new IpAddressMask();
		public NvxUsbPort UsbSettings { get; } = new NvxUsbPort();
		public NvxImageStore ImageManagement { get; } = new NvxImageStore();
		public NvxBackgroundSettings BackgroundSettings { get; } = new NvxBackgroundSettings();

		#endregion // Properties

		#region Constructor

		public NvxDevice(DiscoveredDevice Device) : base(Device)
		{
			// Four inputs and one output are created for every model, before the capabilities are
			// known.
			for (int i = 0; i < 4; i++)
			{
				HdmiInputs.Add(new HdmiInput());
			}
			HdmiOutputs.Add(new HdmiOutput());

			// The cookie container carries the login session; AuthenticateHttps and
			// InvalidateCookies both rely on it.
			Handler = new HttpClientHandler() { CookieContainer = new CookieContainer() };
			// Mono honours only the handler's own callback, so the check is set here.
			Handler.ServerCertificateCustomValidationCallback = (Request, Certificate, Chain, Errors) => ServerVerification(Request, Certificate, Chain, Errors);
			// Absolute addresses are used throughout; the base address serves device paths such as
			// the preview images.
			HttpClient = new HttpClient(Handler) { BaseAddress = new Uri(String.Format("https://{0}/", this.IpAddress)) };
			// Built once here; WebSocketConnect and WebSocketDisconnect reuse this same instance
			// across logins.
			WebSocket = new NvxWebSocket(this);

			ImageManagement.BackgroundChanged += ImageManagement_BackgroundChanged;
			// A report of the USB port replaces what a pairing request assumed.
			UsbSettings.PropertyChanged += (s, e) => { _UsbPaired = null; RaisePropertyChanged(nameof(UsbPaired)); RaisePropertyChanged(nameof(UsbRemoteId)); };
			// A background thread, so it does not keep the process alive; it runs DequeueJson for
			// the life of the device.
			new Thread(DequeueJson) { IsBackground = true }.Start();

			// Reads ModelName and FirmwareVersion; if either is missing, every capability keeps
			// its default.
			SetDeviceCapabilites();
			// A report sets it again only when its firmware text differs from discovery's.
			NaxStreamId = this.FirmwareVersion > new Version(6, 0, 0, 0) ? "Stream01" : "Stream1";
		}

		#endregion // Constructor

		#region Private Methods

		private void SetDeviceCapabilites()
		{
			// Without a model name or a version, nothing is derived: the flags stay false,
			// MaxScalerRefresh stays 60, the value lists stay null, and the stream and read-only
			// steps are skipped.
			if ((String.IsNullOrWhiteSpace(this.ModelName) == true) ||
				(this.FirmwareVersion == null))
			{
				return;
			}

			this.IsSoftwareBased = this.ModelName.StartsWith("DM-NVX-SW");

			// Any model name ending in "C" counts as a card.
			this.IsCard = this.ModelName.EndsWith("C");

			// D and E prefixes have a fixed mode, which is set a few steps below.
			this.IsModeLocked = this.ModelName.StartsWith("DM-NVX-D") || this.ModelName.StartsWith("DM-NVX-E");

			// Names starting with "DM-NVX-3" have a scaler, as does D200; "DM-NVX-D30" matches
			// neither prefix.
			this.HasScaler = this.ModelName.StartsWith("DM-NVX-3") || this.ModelName.StartsWith("DM-NVX-D200");

			this.SupportsUsb = !this.ModelName.StartsWith("DM-NVX-D") && !this.ModelName.StartsWith("DM-NVX-E") && !this.IsSoftwareBased;

			this.SupportsAnalogMode = !this.ModelName.StartsWith("DM-NVX-D") && !this.ModelName.StartsWith("DM-NVX-E") && !this.IsSoftwareBased;

			// Uses Contains, not StartsWith, so a name with either number anywhere in it counts.
			this.SupportsDante = (this.ModelName.Contains("NVX-352") || this.ModelName.Contains("NVX-363"));

			this.FirmwareVersionNotSupported = (((this.FirmwareVersion < new Version(4, 1, 0, 0)) && (this.FirmwareVersion > new Version(1, 0, 0, 0))) && (this.IsSoftwareBased == false));

			// Only D and E names fix NvxMode here; other models keep whatever NvxMode already
			// holds.
			if (this.ModelName.StartsWith("DM-NVX-D"))
			{
				this.NvxMode = eNvxMode.Receiver;
			}
			else if (this.ModelName.StartsWith("DM-NVX-E"))
			{
				this.NvxMode = eNvxMode.Transmitter;
			}

			if (this.IsSoftwareBased == true)
			{
				this.SupportsSecondaryAudio = false;
			}
			else if ((this.ModelName.StartsWith("DM-NVX-D") == true) || (this.ModelName.StartsWith("DM-NVX-E") == true))
			{
				this.SupportsSecondaryAudio = (this.FirmwareVersion >= new Version(4, 1, 0, 0));
			}
			else
			{
				this.SupportsSecondaryAudio = true;
			}

			// The test generator and the background image share one decision. For software-based
			// units it reads NvxMode as it stands, since this method never sets the mode for them.
			if (this.IsSoftwareBased == true)
			{
				this.SupportsTestGen = (this.NvxMode == eNvxMode.Transmitter);
				this.SupportsBackgroundImage = (this.NvxMode == eNvxMode.Transmitter);
			}
			else if ((this.ModelName.EndsWith("20") == true) ||
					(this.ModelName.EndsWith("10") == true) ||
					(this.ModelName.EndsWith("20-2G") == true))
			{
				// Names ending in "20", "10" or "20-2G" lack both features; "DM-NVX-D200" ends in
				// "200", so it falls through to the firmware check.
				this.SupportsTestGen = false;
				this.SupportsBackgroundImage = false;
			}
			else if (this.ModelName.StartsWith("DM-NVX-35") == true)
			{
				this.SupportsTestGen = (this.FirmwareVersion >= new Version(6, 6, 0, 0));
				this.SupportsBackgroundImage = (this.FirmwareVersion >= new Version(6, 6, 0, 0));
			}
			else
			{
				this.SupportsTestGen = (this.FirmwareVersion >= new Version(6, 0, 0, 0));
				this.SupportsBackgroundImage = (this.FirmwareVersion >= new Version(6, 0, 0, 0));
			}

			// A name that matches none of these branches keeps its current SupportsPreview, which
			// is false by default.
			if (this.IsSoftwareBased == true)
			{
				this.SupportsPreview = false;
			}
			else if (this.ModelName.EndsWith("20") || this.ModelName.EndsWith("10") ||
					this.ModelName.EndsWith("200") || this.ModelName.EndsWith("20-2G"))
			{
				this.SupportsPreview = false;
			}
			else if (this.ModelName.StartsWith("DM-NVX-35") == true)
			{
				this.SupportsPreview = (this.FirmwareVersion >= new Version(6, 6, 0, 0));
			}
			else if ((this.ModelName.StartsWith("DM-NVX-E") == true) || (this.ModelName.StartsWith("DM-NVX-D") == true))
			{
				this.SupportsPreview = this.FirmwareVersion >= new Version(5, 1, 4651, 31);
			}
			else if (this.ModelName.StartsWith("DM-NVX-36") == true)
			{
				this.SupportsPreview = (this.FirmwareVersion >= new Version(4, 1, 4472, 21));
			}
			else if (this.ModelName.StartsWith("DM-NVX-38") == true)
			{
				this.SupportsPreview = (this.FirmwareVersion >= new Version(7, 3, 0, 0));
			}

			// Names ending in "200" stay at 60 whatever their prefix, and a name that matches no
			// branch keeps the default of 60.
			if (this.ModelName.EndsWith("200") == true)
			{
				this.MaxScalerRefresh = 60;
			}
			else if (this.ModelName.StartsWith("DM-NVX-35") == true)
			{
				this.MaxScalerRefresh = (this.FirmwareVersion >= new Version(6, 6, 0, 0)) ? 120 : 60;
			}
			else if (this.ModelName.StartsWith("DM-NVX-36") == true)
			{
				this.MaxScalerRefresh = (this.FirmwareVersion >= new Version(6, 6, 0, 0)) ? 240 : 60;
			}
			else if (this.ModelName.StartsWith("DM-NVX-38") == true)
			{
				this.MaxScalerRefresh = (this.FirmwareVersion >= new Version(7, 3, 0, 0)) ? 240 : 60;
			}

			if (this.ModelName.EndsWith("200") == true)
			{
				// Only entries whose text fits the pattern are offered: three resolutions at 24 to
				// 60 Hz, so 1920x1080@60 fits and 1920x1080@120 does not.
				this.ScalerResolutionValues = StaticUtils.GetScalerValidValues(typeof(eNvxScalerResolution), @"^(?<resolution>1280x720|1920x1080|3840x2160)@(?<refresh>24|25|30|50|60)$");
			}
			else if (this.ModelName.StartsWith("DM-NVX-38") == true)
			{
				var W = Stopwatch.StartNew();
				// The 38 series gets a fixed list of enum values, passed as ints, instead of a
				// filter by refresh rate.
				ScalerResolutionValues = StaticUtils.GetScalerValidValues(typeof(eNvxScalerResolution),
					new int[]
					{
						(int)eNvxScalerResolution.AutoScaleNative,
						(int)eNvxScalerResolution.AutoScale720x480P,
						(int)eNvxScalerResolution.AutoScale720x480I,
						(int)eNvxScalerResolution.AutoScale720x576P,
						(int)eNvxScalerResolution.AutoScale720x576I,
						(int)eNvxScalerResolution.AutoScale1280x720_24,
						(int)eNvxScalerResolution.AutoScale1280x720_25,
						(int)eNvxScalerResolution.AutoScale1280x720_30,
						(int)eNvxScalerResolution.AutoScale1280x720_50,
						(int)eNvxScalerResolution.AutoScale1280x720_60,
						(int)eNvxScalerResolution.AutoScale1344x756,
						(int)eNvxScalerResolution.AutoScale1360x768_25,
						(int)eNvxScalerResolution.AutoScale1360x768_30,
						(int)eNvxScalerResolution.AutoScale1360x768_50,
						(int)eNvxScalerResolution.AutoScale1360x768_60,
						(int)eNvxScalerResolution.AutoScale1366x768_25,
						(int)eNvxScalerResolution.AutoScale1366x768_30,
						(int)eNvxScalerResolution.AutoScale1366x768_50,
						(int)eNvxScalerResolution.AutoScale1366x768_60,
						(int)eNvxScalerResolution.AutoScale1024x768_25,
						(int)eNvxScalerResolution.AutoScale1024x768_30,
						(int)eNvxScalerResolution.AutoScale1024x768_50,
						(int)eNvxScalerResolution.AutoScale1024x768_60,
						(int)eNvxScalerResolution.AutoScale1280x800_24,
						(int)eNvxScalerResolution.AutoScale1280x800_25,
						(int)eNvxScalerResolution.AutoScale1280x800_30,
						(int)eNvxScalerResolution.AutoScale1280x800_50,
						(int)eNvxScalerResolution.AutoScale1280x800_60,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5023,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5024,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5030,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5050,
						(int)eNvxScalerResolution.AutoScale1280x800_RB5060,
						(int)eNvxScalerResolution.AutoScale1400x1050_25,
						(int)eNvxScalerResolution.AutoScale1400x1050_30,
						(int)eNvxScalerResolution.AutoScale1400x1050_50,
						(int)eNvxScalerResolution.AutoScale1400x1050_60,
						(int)eNvxScalerResolution.AutoScale1440x900_RB5024,
						(int)eNvxScalerResolution.AutoScale1440x900_25,
						(int)eNvxScalerResolution.AutoScale1440x900_30
				}
				);
				W.Stop();
			}
			else
			{
				// Other models are filtered by MaxScalerRefresh, so that value has to be set
				// before this line runs.
				this.ScalerResolutionValues = StaticUtils.GetScalerValidValues(typeof(eNvxScalerResolution), this.MaxScalerRefresh);
			}

			// Software-based units get zero DM input, HDMI input and HDMI output counts; hardware
			// counts are not set here.
			if (this.IsSoftwareBased == true)
			{
				this.NumberOfDmInputs = 0;
				this.NumberOfHdmiInputs = 0;
				this.NumberOfHdmiOutputs = 0;
			}

			// Both run last: SetStreamCapabilities reads IsSoftwareBased and FirmwareVersion, and
			// SetReadOnly reads IsSoftwareBased.
			this.SetStreamCapabilities();
			this.SetReadOnly();
		}

		private void SetStreamCapabilities()
		{
			// A null model name skips the codec part, but the bitrate list is still built.
			if (this.ModelName != null)
			{
				if (this.IsSoftwareBased == true)
				{
					this.SupportedCodecs = eNvxSupportedCodecs.PixelPerfect;
					this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
				}
				else if ((this.ModelName.EndsWith("10") == true) || (this.ModelName.EndsWith("20") == true) ||
					(this.ModelName.EndsWith("200") == true) || (this.ModelName.EndsWith("20-2G") == true))
				{
					this.SupportedCodecs = eNvxSupportedCodecs.LC;
					this.StreamEncoding = eNvxStreamEncodingType.LC;
				}
				else
				{
					// Every remaining hardware model has Pixel Perfect; LC is added depending on
					// prefix and firmware.
					this.SupportedCodecs = eNvxSupportedCodecs.PixelPerfect;

					if (this.ModelName.StartsWith("DM-NVX-35") == true)
					{
						// With both codecs available, the encoding is left unchanged here.
						if (this.FirmwareVersion >= new Version(6, 6, 0, 0))
						{
							this.SupportedCodecs |= eNvxSupportedCodecs.LC;
						}
						else
						{
							this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
						}
					}
					else if ((this.ModelName.StartsWith("DM-NVX-36") == true) ||
						(this.ModelName.StartsWith("DM-NVX-E") == true) ||
						(this.ModelName.StartsWith("DM-NVX-D") == true))
					{
						if (this.FirmwareVersion >= new Version(6, 0, 0, 0))
						{
							this.SupportedCodecs |= eNvxSupportedCodecs.LC;
						}
						else
						{
							this.StreamEncoding = eNvxStreamEncodingType.PixelPerfect;
						}
					}
					else if (this.ModelName.StartsWith("DM-NVX-38") == true)
					{
						this.SupportedCodecs |= eNvxSupportedCodecs.LC;
					}
				}

				var streamEncodingTypeValues = new List<KeyValuePair<Enum, String>>();

				// A flags test: a nonzero AND means the codec's bit is set.
				if ((this.SupportedCodecs & eNvxSupportedCodecs.PixelPerfect) > 0)
				{
					streamEncodingTypeValues.Add(new KeyValuePair<Enum, String>(eNvxStreamEncodingType.PixelPerfect, StaticUtils.Description(eNvxStreamEncodingType.PixelPerfect)));
				}

				if ((this.SupportedCodecs & eNvxSupportedCodecs.LC) > 0)
				{
					streamEncodingTypeValues.Add(new KeyValuePair<Enum, String>(eNvxStreamEncodingType.LC, StaticUtils.Description(eNvxStreamEncodingType.LC)));
				}

				streamEncodingTypeValues.Add(new KeyValuePair<Enum, String>(eNvxStreamEncodingType.Unknown, StaticUtils.Description(eNvxStreamEncodingType.Unknown)));
				this.StreamEncodingValues = streamEncodingTypeValues;
			}

			var bitrateModeValues = new List<KeyValuePair<Enum, String>>();

			bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Fixed, "Fixed"));

			if (this.IsSoftwareBased == false)
			{
				bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Adaptive, "Adaptive"));
			}

			if (this.StreamEncoding == eNvxStreamEncodingType.PixelPerfect && this.FirmwareVersion >= new Version(6, 6, 0, 0))
			{
				bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Variable, "Variable"));
				SupportsVBR = true;
			} else
			{
				SupportsVBR = false;
			}

			bitrateModeValues.Add(new KeyValuePair<Enum, String>(eNvxBitrateMode.Unknown, "Unknown"));
			this.BitrateModeValues = bitrateModeValues;
		}

		private void SetReadOnly()
		{
			if (GlobalVars.Instance.License.Features.ReadOnly ||
				this.ModelName.StartsWith("DMF-") || this.ModelName.StartsWith("DMCF-"))
			{
				this.IsReadOnly = true;
			}
			else
			{
				if (this.IsSoftwareBased == true)
				{
					this.IsReadOnly = false;
				}
				else if ((this.FirmwareVersion > new Version(4, 1, 0, 0)) || (this.FirmwareVersion < new Version(1, 0, 0, 0)))
				{
					this.IsReadOnly = false;
				}
				else
				{
					this.IsReadOnly = true;
				}
			}
		}

		#endregion // Private Methods
		#region Public Methods

		/// <summary>
		/// Picks one of two texts for each encoding, switching at 6.0.4835.46: 6.0.4835.45 gives
		/// "PixelPerfect" and 6.0.4835.46 gives "Pixel Perfect Processing". Any other type yields
		/// an empty string.
		/// </summary>
		public static string GetStreamEncodingTypeString(eNvxStreamEncodingType type, Version firmwareVersion)
		{
			if (type == eNvxStreamEncodingType.PixelPerfect)
			{
				if (firmwareVersion < new Version(6, 0, 4835, 46))
				{
					return "PixelPerfect";
				}
				else
				{
					return "Pixel Perfect Processing";
				}
			}
			else if (type == eNvxStreamEncodingType.LC)
			{
				if (firmwareVersion < new Version(6, 0, 4835, 46))
				{
					return "LowCostDMNVX";
				}
				else
				{
					return "DM-NVX-D10/D20 Series";
				}
			}

			return String.Empty;
		}

		/// <summary>
		/// Task.Run only starts SendSshCommands, which hands the session to a thread of its own, so
		/// this returns before the reboot is sent; failures come out through OnError and ErrorLog.
		/// </summary>
		public async void RebootViaSsh(String Username, String Password)
		{
			await Task.Run(() =>
			{
				this.SendSshCommands(Username, Password, new List<string>() { "reboot" }, false);
			});
		}

		/// <summary>
		/// Picks the restore command by model prefix, tested in this order: the 35, 36 and 38
		/// families and D3/E3 name "sdcard", DM-NVX-D20 names "sd0", and all others name no target.
		/// </summary>
		public async void RestoreViaSsh(String Username, String Password)
		{
			await Task.Run(() =>
			{
				String Commands;

				if ((this.ModelName.StartsWith("DM-NVX-35")) ||
					(this.ModelName.StartsWith("DM-NVX-36")) ||
					(this.ModelName.StartsWith("DM-NVX-38")) ||
					(this.ModelName.StartsWith("DM-NVX-D3")) ||
					(this.ModelName.StartsWith("DM-NVX-E3")))
				{
					Commands = "TFTPRESTORE all sdcard\r\n";
				}
				else if (this.ModelName.StartsWith("DM-NVX-D20"))
				{
					Commands = "TFTPRESTORE all sd0";
				}
				else
				{
					Commands = "TFTPRESTORE all\r\n";
				}

				this.SendSshCommands(Username, Password, new List<string>() { Commands }, false);
			});
		}

		/// <summary>
		/// Applies trust on first use across all devices in this run: the first key a host shows is
		/// stored and accepted, and a later different key gets the stored one back from GetOrAdd,
		/// fails the comparison, and is refused.
		/// </summary>
		public static bool IsHostKeyTrusted(string Host, HostKeyEventArgs e)
		{
			// The Base64 text of the key bytes is what gets stored and compared.
			string HostKey = Convert.ToBase64String(e.HostKey);
			return SshHostKeys.GetOrAdd(Host, HostKey) == HostKey;
		}

		/// <summary>
		/// Runs the session on a new thread and returns at once. Commands go to an interactive
		/// shell one by one, each waiting for a prompt ending in '&gt;' or a 5 s limit; then comes
		/// a closing getdigitaljoin read and, unless the caller is QueryAll, a full QueryAll.
		/// CallerMemberName supplies the calling member's name.
		/// </summary>
		public void SendSshCommands(string Username, string Password, List<String> CommandsToSend, Boolean SuppressErrors, [CallerMemberName] string CallerName = null)
		{
			Thread Thread = new Thread(new ThreadStart(() =>
			{
				// Waits up to 30 s for any other session to this device; on a timeout the commands
				// are dropped without an error.
				var gotLock = SshClientMutex.WaitOne(30000);

				if (!gotLock)
				{
					// We didn't get the mutex.  Let's bail
					return;
				}
				// Copied once the lock is held, so changes the caller makes after this point do
				// not alter what is sent.
				List<String> CommandsToSend2 = new List<string>(CommandsToSend);

				try
				{
					using (SshClient SshClient = new SshClient(this.IpAddress.ToString(), 22, Username, Password))
					{
						SshClient.HostKeyReceived += (s, e) =>
						{
							// Every key is checked against the first one this address showed
							// during this run.
							e.CanTrust = IsHostKeyTrusted(this.IpAddress.ToString(), e);
						};

						SshClient.Connect();

						if (SshClient.IsConnected)
						{
							String RxData = String.Empty;
							AutoResetEvent RxDelimiter = new AutoResetEvent(false);
							// Armed with -1 before the shell exists, so the handler below can
							// capture a timer and an event; each wait then restarts it with 5000.
							Timer RxTimeoutTimer = RxTimeout.Start(null, RxDelimiter, -1);

							// Opens a "dumb" terminal of 160 by 24 characters with a 1024-byte
							// buffer.
							using (var ShellStream = SshClient.CreateShellStream("dumb", 160, 24, 800, 600, 1024))
							{
								ShellStream.DataReceived += (s, e) =>
								{
									// Each byte becomes one char, and the text builds up in RxData
									// across chunks, so a prompt split over two chunks is still
									// seen.
									String str = new string(e.Data.Select(b => (char)b).ToArray());

									RxData += str;

									// A '>' at the end of everything received so far counts as the
									// prompt and ends the wait early through RxTimeout.Cancel.
									if (RxData.EndsWith(">"))
									{
										RxTimeout.Cancel(new RxTimeout.TimerEventPair(RxTimeoutTimer, RxDelimiter));
									}
								};

								bool setdigitaljoins = false;

								// The first wait is for the banner and prompt, before anything is
								// written.
								RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
								RxDelimiter.WaitOne();

								ShellStream.WriteLine("echo on");
								RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
								RxDelimiter.WaitOne();

								// After the first session, or after a failed one, the version and
								// host name are asked for again; WasOffline starts true.
								if (this.WasOffline)
								{
									ShellStream.WriteLine("ver");
									RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
									RxDelimiter.WaitOne();

									ShellStream.WriteLine("hostname");
									RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
									RxDelimiter.WaitOne();
								}

								foreach (String Command in CommandsToSend2)
								{
									// A CMDDELAY=N entry pauses for N ms instead of being sent;
									// for example, CMDDELAY=1000 sleeps one second.
									Match m = CmdDelayRegex.Match(Command);

									if (m.Success == true)
									{
										System.Threading.Thread.Sleep(int.Parse(m.Groups[1].Value));
									}
									else
									{
										ShellStream.WriteLine(Command);

										// These two commands, matched in any case through ToUpper,
										// are written without waiting for a reply, and either one
										// drops the closing getdigitaljoin read below.
										if (!Command.ToUpper().Equals("SETDIGITALJOIN 0 12 1") && !Command.ToUpper().Equals("REBOOT"))
										{
											RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
											RxDelimiter.WaitOne();
										}
										else
										{
											setdigitaljoins = true;
										}
									}
								}

								// Sent only when neither special command was; the final wait below
								// runs either way.
								if (!setdigitaljoins)
								{
									ShellStream.WriteLine("getdigitaljoin 0 12");
								}

								RxTimeoutTimer = RxTimeout.Start(RxTimeoutTimer, RxDelimiter, 5000);
								RxDelimiter.WaitOne();

							}

							// Marked online only once the shell part has finished without an
							// exception.
							this.WasOffline = false;

							SshClient.Disconnect();

							// A session started from QueryAll does not start another QueryAll.
							if (CallerName != "QueryAll")
							{
								this.QueryAll(Username, Password);
							}
						}
					}
				}
				catch (Exception Ex)
				{
					// Any failure, a refused connection included, marks the device offline, so the
					// next session repeats ver and hostname.
					this.WasOffline = true;

					if (SuppressErrors == false)
					{
						OnError?.Invoke(this, new ErrorEventArgs(Ex));

						ErrorLog.Add(Ex, "Error sending SSH Commands");
					}
				}
				finally
				{
					// Released on the thread that took it, as a Mutex requires; gotLock is always
					// true here, because a timeout returns before the try.
					if (gotLock)
					{
						SshClientMutex.ReleaseMutex();
					}
				}
			}));
			Thread.Start();
		}

		/// <summary>
		/// Sends the caller's commands, then a one-second CMDDELAY, then the read-backs, so [A, B]
		/// becomes [A, B, CMDDELAY=1000, read-backs]. Passing its own name as CallerName means
		/// QueryAll still follows.
		/// </summary>
		public void SendSecondaryAudioCommands(string Username, string Password, List<String> CommandsToSend, bool SuppressErrors)
		{
			List<String> CommandsToSend2 = CommandsToSend.Concat(DelayCommand).Concat(SecondaryAudioCommandList).ToList();

			SendSshCommands(Username, Password, CommandsToSend2, SuppressErrors, nameof(SendSecondaryAudioCommands));
		}

		/// <summary>
		/// Posts the credentials as a form to userlogin.html and reads the outcome from the final
		/// response: a redirect to createUser.html means the unit has no user yet, and any other
		/// success means logged in. Returns HttpLoggedIn, so every failure path gives false.
		/// </summary>
		public async Task<bool> AuthenticateHttps(String Username, String Password)
		{
			var FormData = new Dictionary<String, String>()
			{
				{ "login", Username },
				{ "passwd", Password }
			};

			try
			{
				FormUrlEncodedContent Form = new FormUrlEncodedContent(FormData);
				string Url = String.Format("https://{0}/userlogin.html", this.IpAddress);
				HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Url);
				request.Content = Form;
				request.Headers.Add("Origin", this.IpAddress.ToString());
				request.Headers.Add("Referer", Url);

				using (HttpResponseMessage Response = await this.HttpClient.SendAsync(request))
				{
					if (Response.IsSuccessStatusCode)
					{
						// A reply without the header leaves the earlier token in place.
						if (Response.Headers.TryGetValues("CREST-XSRF-TOKEN", out var csrf))
						{
							this.CrestXsrfToken = csrf.FirstOrDefault();
						}

						// HttpClientHandler follows redirects by default, so RequestMessage is the
						// last request made; ending at createUser.html means no session was
						// opened.
						if (Response.RequestMessage.RequestUri.LocalPath.EndsWith("createUser.html", StringComparison.InvariantCultureIgnoreCase))
						{
							HttpLoggedIn = false;
							RequiresUserSetup = true;

							if (Response.Headers.TryGetValues("Set-Cookie", out var track))
							{
								TrackId = track.FirstOrDefault();
								// Keeps only the name=value part, so "id=7; Path=/" becomes
								// "id=7".
								TrackId = TrackId.Split(';')[0];
							}

							OnError?.Invoke(this, new ErrorEventArgs(new ArgumentException("HTTP Authentication Error"), "Initial user setup not complete"));
							ErrorLog.Add(new ArgumentException("HTTP Authentication Error"), "Initial user setup not complete");
						}
						else
						{
							HttpLoggedIn = true;
							RequiresUserSetup = false;

							// The old timer is stopped and disposed before the new one is made, so
							// repeated logins leave a single keep-alive pending.
							IdleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
							IdleTimer?.Dispose();
							IdleTimer = null;
							// One-shot, with period 0: it fires once after 30 to 59 s (a Next
							// result of 42 gives 42000 ms), and the credentials reach
							// HttpKeepAlive as its state.
							IdleTimer = new Timer(HttpKeepAlive, new Tuple<string, string>(Username, Password), IdleRandom.Next(IdleTimerMin, IdleTimerMax) * 1000, 0);

							await Response.Content.ReadAsStringAsync();

							if (this.FirmwareVersion >= new Version(4, 1, 0, 0) && Namespace == "NVXTool")
							{
								WebSocketConnect();
							}
						}
					}
					else
					{
						// Only a non-success status sets LoginError; the code and reason are
						// reported together, for example "401 Unauthorized".
						HttpLoggedIn = false;
						RequiresUserSetup = false;
						LoginError = true;

						OnError?.Invoke(this, new ErrorEventArgs(new ArgumentException("HTTP Authentication Error"),
							((int)Response.StatusCode).ToString() + " " + Response.ReasonPhrase));
						ErrorLog.Add(new ArgumentException("HTTP Authentication Error"),
							((int)Response.StatusCode).ToString() + " " + Response.ReasonPhrase);
					}
				}
			}
			catch (Exception Ex)
			{
				// A thrown exception, such as a network or certificate failure, clears the session
				// flags but leaves LoginError as it was.
				HttpLoggedIn = false;
				RequiresUserSetup = false;

				OnError?.Invoke(this, new ErrorEventArgs(Ex, "HTTP Authentication Error"));
				ErrorLog.Add(Ex, "HTTP Authentication Error");
			}
			return HttpLoggedIn;
		}

		/// <summary>
		/// Stops the keep-alive, closes the web socket, expires the session cookies and clears
		/// HttpLoggedIn, in that order; an exception from any step ends the sequence quietly, so
		/// the later steps do not run.
		/// </summary>
		public void Deauthenticate()
		{
			try
			{
				try
				{
					// Change is wrapped on its own, so a timer that is already disposed still lets
					// Dispose and the later steps run.
					IdleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
				}
				catch
				{
				}
				IdleTimer?.Dispose();
				IdleTimer = null;
				WebSocketDisconnect();
				InvalidateCookies();
				HttpLoggedIn = false;
			} catch (Exception)
			{

			}
		}

		/// <summary>
		/// Marks each cookie held for this address as expired, which stops the container sending
		/// it; the cookies themselves are not removed.
		/// </summary>
		private void InvalidateCookies()
		{
			foreach (Cookie item in this.Handler.CookieContainer.GetCookies(new Uri(String.Format("https://{0}", this.IpAddress))))
			{
				item.Expired = true;
			}
		}

		public void WebSocketDisconnect()
		{
			WebSocket.Disconnect();
		}

		public void WebSocketConnect()
		{
			WebSocket.Connect(null);
		}

		/// <summary>
		/// The consumer loop for RxQueue, run on the constructor's background thread: Take blocks
		/// until an item arrives, and each object goes through ProcessJObject in the order it
		/// arrived.
		/// </summary>
		public void DequeueJson()
		{
			while (true)
			{
				try
				{
					var item = RxQueue.Take();

					// A null item is the stop signal: the queue is disposed and the thread ends.
					if (item == null)
					{
						RxQueue?.Dispose();
						break;
					}

					// An exception from one message is swallowed, so the messages after it are
					// still processed.
					this.ProcessJObject(item);
				}
				catch
				{

				}
			}
		}

		#endregion // Public Methods
	}
}
