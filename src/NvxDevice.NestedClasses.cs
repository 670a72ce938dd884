/*
 * Part of NvxDevice that holds its nested data types and a few helpers. The types are event
 * payloads, an interned EDID value and observable HDMI input and output models. The helpers are a
 * TLS certificate check and background image fetching. Edid instances are shared through a static
 * per-type, per-name store. Each HDMI model rebuilds its Tooltip whenever a status setter runs and
 * writes one CSV row that lines up with its header. The certificate check remembers accepted
 * certificates per IP in GlobalVars.CertificateCache. Downloaded images go into
 * NvxImageStore.ByteCache keyed by SHA-256 hash, and the device keeps only the hash.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Task = System.Threading.Tasks.Task;

namespace NVXTool
{
   public partial class NvxDevice : DiscoveredDevice, IErrorLog
   {
      #region Classes

      /// <summary>
      /// Carries the device that the reboot event refers to.
      /// </summary>
      public class RebootEventArgs : EventArgs
      {
         public RebootEventArgs(NvxDevice Device)
         {
            this.Device = Device;
         }

         public NvxDevice Device { get; set; }
      }

      /// <summary>
      /// The constructor fills only the two addresses, so Transmitter and Receiver stay null until
      /// the raiser assigns them.
      /// </summary>
      public class MulticastChangeEventArgs : EventArgs
      {
         public MulticastChangeEventArgs(ComparableIPAddress OldAddress, ComparableIPAddress NewAddress)
         {
            this.OldAddress = OldAddress;
            this.NewAddress = NewAddress;
         }

         public ComparableIPAddress OldAddress { get; set; }
         public ComparableIPAddress NewAddress { get; set; }
         public NvxDevice Transmitter { get; set; }
         public NvxDevice Receiver { get; set; }
      }

      public class ActionResultEventArgs : EventArgs
      {
         /// <summary>
         /// Result must not be null. Missing string keys become empty strings, and StatusId stays 0
         /// when "StatusId" is missing or not an integer; for example "abc" leaves 0 and "200"
         /// gives 200.
         /// </summary>
         public ActionResultEventArgs(JObject Result)
         {
            this.Path = Result["Path"]?.ToString() ?? string.Empty;
            this.Property = Result["Property"]?.ToString() ?? string.Empty;
            if (int.TryParse(Result["StatusId"]?.ToString(), out int StatusId))
            {
               this.StatusId = StatusId;
            }
            this.StatusInfo = Result["StatusInfo"]?.ToString() ?? string.Empty;
         }

         public string Path { get; set; }
         public string Property { get; set; }
         public int StatusId { get; set; }
         public string StatusInfo { get; set; }
      }

      /// <summary>
      /// Compares by Name, ignoring case, and by Type. Instances are normally obtained through
      /// CreateEdid, which hands back one shared object per Type and Name.
      /// </summary>
      public class Edid : System.ComponentModel.INotifyPropertyChanged, IEquatable<Edid>
      {
         #region Fields

         private string _Name;
         private eNvxEdidType _Type = eNvxEdidType.Unknown;
         /// <summary>
         /// Captures the text between the quotes after name= in an EDID file; for example
         /// name="Custom 1080p" yields Custom 1080p.
         /// </summary>
         private static Regex EdidNameRegex = new Regex("name=\"(?<EdidName>[^\"]*)\"", RegexOptions.Compiled);
         /// <summary>
         /// The outer key is the EDID type and the inner key is the exact name. The store is
         /// static, so entries are shared by every device and thread and live for the whole
         /// process.
         /// </summary>
         private static ConcurrentDictionary<eNvxEdidType, ConcurrentDictionary<string, Edid>> EdidStore = new ConcurrentDictionary<eNvxEdidType, ConcurrentDictionary<string, Edid>>();

         #endregion

         public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

         protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
         {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
         }

         #region Constructor(s)
         /// <summary>
         /// Constructors are private so that callers go through CreateEdid. This one yields an
         /// uncached Unknown/Unknown value that still compares equal to the cached one.
         /// </summary>
         private Edid()
         {
            this.Name = "Unknown";
            this.Type = eNvxEdidType.Unknown;
         }

         private Edid(JToken E)
         {
            // _Name has no initializer, so when "Name" is absent the fallback here is null.
            this.Name = E["Name"]?.ToString() ?? this.Name;
            // Type stays Unknown when "Type" is missing or doesn't parse.
            if (Enum.TryParse(E["Type"]?.ToString(), out eNvxEdidType type))
            {
               this.Type = type;
            }
         }

         private Edid(string name, eNvxEdidType type)
         {
            this.Name = name;
            this.Type = type;
         }
         #endregion

         #region Properties
         public string Name
         {
            get
            {
               return this._Name;
            }
            set
            {
               this._Name = value;
               this.RaisePropertyChanged();
            }
         }

         public eNvxEdidType Type
         {
            get
            {
               return this._Type;
            }
            set
            {
               this._Type = value;
               this.RaisePropertyChanged();
            }
         }
         #endregion

         #region Utilities
         /// <summary>
         /// Names that are empty or whitespace get a fresh, uncached Edid with Type Unknown, not
         /// the requested Type; CreateEdid("", anyType) returns Unknown/Unknown. Store keys use the
         /// dictionary's default case-sensitive comparison, so "Foo" and "foo" give two cached
         /// objects that Equals still treats as equal.
         /// </summary>
         public static Edid CreateEdid(string Name, eNvxEdidType Type)
         {
            // The outer dictionary must exist before EdidStore[Type] is indexed below, or the
            // indexer would throw for an unseen type.
            if (!EdidStore.ContainsKey(Type))
            {
               EdidStore.TryAdd(Type, new ConcurrentDictionary<string, Edid>());
            }
            if (!string.IsNullOrWhiteSpace(Name))
            {
               if (EdidStore[Type].ContainsKey(Name))
               {
                  return EdidStore[Type][Name];
               }
               else
               {
                  Edid NewEdid = new Edid(Name, Type);
                  EdidStore[Type].TryAdd(Name, NewEdid);
                  // The value is read back from the store rather than returning NewEdid, so if
                  // another thread added the same key first and TryAdd failed, both callers still
                  // get the one stored instance.
                  return EdidStore[Type][Name];
               }
            }
            return new Edid();
         }

         /// <summary>
         /// E must not be null. "Type" has to parse as an eNvxEdidType; Enum.TryParse also accepts
         /// a numeric string. If parsing fails, or the name is blank, a fresh Unknown/Unknown Edid
         /// comes back and nothing is cached.
         /// </summary>
         public static Edid CreateEdid(JToken E)
         {
            if (Enum.TryParse(E["Type"]?.ToString(), out eNvxEdidType type))
            {
               if (!EdidStore.ContainsKey(type))
               {
                  EdidStore.GetOrAdd(type, new ConcurrentDictionary<string, Edid>());
               }
               string Name = E["Name"]?.ToString();
               if (!string.IsNullOrWhiteSpace(Name))
               {
                  if (EdidStore[type].ContainsKey(Name))
                  {
                     return EdidStore[type][Name];
                  }
                  else
                  {
                     Edid NewEdid = new Edid(Name, type);
                     EdidStore[type].TryAdd(Name, NewEdid);
                     return EdidStore[type][Name];
                  }
               }
            }
            return new Edid();
         }

         /// <summary>
         /// The name is non-blank, so every call returns the same cached Unknown/Unknown instance.
         /// HdmiInput's defaults rely on this.
         /// </summary>
         public static Edid CreateEdid()
         {
            return Edid.CreateEdid("Unknown", eNvxEdidType.Unknown);
         }

         /// <summary>
         /// The EDID's name as a JSON string, the value EdidPreferredTimingString takes.
         /// </summary>
         public string GetTimingCommandString()
         {
            // JsonConvert.ToString adds the surrounding double quotes and escapes inner quotes; a
            // name My "X" becomes "My \"X\"".
            return Newtonsoft.Json.JsonConvert.ToString(this.Name);
         }

         /// <summary>
         /// Returns an empty string both when the file can't be read and when it has no name
         /// attribute, since the catch swallows every exception. Callers can't tell those two cases
         /// apart.
         /// </summary>
         public static string GetNameFromFile(string Filename)
         {
            try
            {
               string FileText = File.ReadAllText(Filename);
               Match EdidNameMatch = EdidNameRegex.Match(FileText);
               if (EdidNameMatch.Success)
               {
                  return EdidNameMatch.Groups["EdidName"].Value;
               }
            }
            catch { }
            return string.Empty;
         }

         public override bool Equals(object obj)
         {
            return this.Equals(obj as Edid);
         }

         /// <summary>
         /// This instance's Name must be non-null. The comparison ignores case under the invariant
         /// culture, so "Custom" and "CUSTOM" of the same Type are equal.
         /// </summary>
         public bool Equals(Edid other)
         {
            return other != null &&
                   this.Name.Equals(other.Name, StringComparison.InvariantCultureIgnoreCase) &&
                   this.Type == other.Type;
         }

         /// <summary>
         /// Hashes the name with the same case-insensitive comparer that Equals uses, so equal
         /// Edids get equal hash codes. A null name is hashed as empty, and unchecked lets the
         /// multiplications wrap instead of throwing.
         /// </summary>
         public override int GetHashCode()
         {
            unchecked
            {
               int hashCode = -243844509;
               hashCode = hashCode * -1521134295 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.Name ?? string.Empty);
               hashCode = hashCode * -1521134295 + this.Type.GetHashCode();
               return hashCode;
            }
         }

         public static bool operator ==(Edid edid1, Edid edid2)
         {
            // EqualityComparer<Edid>.Default handles nulls before calling Equals(Edid): two nulls
            // are equal and one null is unequal. This avoids recursing into this operator.
            return EqualityComparer<Edid>.Default.Equals(edid1, edid2);
         }

         public static bool operator !=(Edid edid1, Edid edid2)
         {
            return !(edid1 == edid2);
         }
         #endregion
      }

      /// <summary>
      /// Status model for one HDMI input. Every status setter raises its own change and then
      /// rebuilds Tooltip, which raises a Tooltip change as well. These setters notify even when
      /// the value is unchanged. EdidList, CurrentEdid and Tooltip don't trigger a rebuild.
      /// </summary>
      public class HdmiInput : System.ComponentModel.INotifyPropertyChanged
      {
         #region Fields
         private bool _Exists = true;
         private bool _SyncDetected;
         private bool _Interlaced;
         private bool _HdcpActive;
         private eNvxHdcpCapability _HdcpCapability = eNvxHdcpCapability.Unknown;
         /// <summary>
         /// Starts with the shared Unknown Edid, so the list and CurrentEdid refer to the same
         /// cached object until real data arrives.
         /// </summary>
         private ObservableCollection<Edid> _EdidList = new ObservableCollection<Edid>() { Edid.CreateEdid() };
         private Edid _CurrentEdid = Edid.CreateEdid();
         private int _HorizontalPixels;
         private int _VerticalPixels;
         private int _FrameRate;
         private int _AudioChannels;
         private eNvxAudioFormat _AudioFormat;
         /// <summary>
         /// Shown until the first status setter runs GenerateTooltip.
         /// </summary>
         private string _Tooltip = "Please Wait";
         #endregion

         public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

         protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
         {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
         }

         #region Properties
         public bool Exists
         {
            get
            {
               return this._Exists;
            }
            set
            {
               this._Exists = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public bool SyncDetected
         {
            get
            {
               return this._SyncDetected;
            }
            set
            {
               this._SyncDetected = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public bool Interlaced
         {
            get
            {
               return this._Interlaced;
            }
            set
            {
               this._Interlaced = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public bool HdcpActive
         {
            get
            {
               return this._HdcpActive;
            }
            set
            {
               this._HdcpActive = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public eNvxHdcpCapability HdcpCapability
         {
            get
            {
               return this._HdcpCapability;
            }
            set
            {
               this._HdcpCapability = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public ObservableCollection<Edid> EdidList
         {
            get
            {
               return this._EdidList;
            }
            set
            {
               this._EdidList = value;
               this.RaisePropertyChanged();
            }
         }

         public Edid CurrentEdid
         {
            get
            {
               return this._CurrentEdid;
            }
            set
            {
               this._CurrentEdid = value;
               this.RaisePropertyChanged();
            }
         }

         public int HorizontalPixels
         {
            get
            {
               return this._HorizontalPixels;
            }
            set
            {
               this._HorizontalPixels = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public int VerticalPixels
         {
            get
            {
               return this._VerticalPixels;
            }
            set
            {
               this._VerticalPixels = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public int FrameRate
         {
            get
            {
               return this._FrameRate;
            }
            set
            {
               this._FrameRate = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public int AudioChannels
         {
            get
            {
               return this._AudioChannels;
            }
            set
            {
               this._AudioChannels = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public eNvxAudioFormat AudioFormat
         {
            get
            {
               return this._AudioFormat;
            }
            set
            {
               this._AudioFormat = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public string Tooltip
         {
            get
            {
               return this._Tooltip;
            }
            set
            {
               this._Tooltip = value;
               this.RaisePropertyChanged();
            }
         }
         #endregion

         #region Utilities
         /// <summary>
         /// Without sync, every other field is ignored, and Exists is never consulted. Example:
         /// sync on, 1920x1080, 60, progressive, HDCP active, 2 channels gives "1920x1080 @ 60Hz
         /// (Progressive) HDCP" and then a line with the audio format description followed by
         /// "2CH".
         /// </summary>
         private void GenerateTooltip()
         {
            string NewTooltip = string.Empty;
            if (this.SyncDetected)
            {
               NewTooltip += $"{this.HorizontalPixels}x{this.VerticalPixels} @ {this.FrameRate}Hz ({(this.Interlaced ? "Interlaced" : "Progressive")}) {(this.HdcpActive ? "HDCP" : "")}\r\n";
               NewTooltip += $"Audio: {StaticUtils.Description(this.AudioFormat)} {this.AudioChannels}CH";
            }
            else
            {
               NewTooltip = "No Sync Detected";
            }
            this.Tooltip = NewTooltip;
            return;
         }

         /// <summary>
         /// Five columns that match GenerateCsvData's order; InputNumber 2 gives "Input2
         /// Resolution, Input2 Refresh, Input2 Interlaced, Input2 HDCP, Input2 Audio".
         /// </summary>
         public static string GenerateCsvHeader(int InputNumber)
         {
            return string.Format("Input{0} Resolution, Input{0} Refresh, Input{0} Interlaced, Input{0} HDCP, Input{0} Audio", InputNumber);
         }

         public string GenerateCsvData()
         {
            string InputData = string.Empty;
            if (this.SyncDetected)
            {
               InputData = $"{this.HorizontalPixels}x{this.VerticalPixels},{this.FrameRate}Hz,{(this.Interlaced ? "Interlaced" : "Progressive")},{(this.HdcpActive ? "Yes" : "No")},{StaticUtils.Description(this.AudioFormat)} {this.AudioChannels}CH";
            }
            else
            {
               // Four "[null]" placeholders keep the row at five columns, so later devices'
               // columns stay aligned under the header.
               InputData = "No Sync Detected,[null],[null],[null],[null]";
            }
            return InputData;
         }
         #endregion
      }

      /// <summary>
      /// Status model for one HDMI output. Resolution, frame rate, HDCP and EDID setters notify and
      /// rebuild Tooltip only when the value actually changes. Exists, HotPlugDetected and
      /// Interlaced always do. VideoTimeout and VideoOutputTimeoutDisabled never touch the tooltip.
      /// </summary>
      public class HdmiOutput : System.ComponentModel.INotifyPropertyChanged
      {
         #region Fields
         private bool _Exists = true;
         private bool _HotPlugDetected;
         private bool _Interlaced;
         private int _HorizontalPixels;
         private int _VerticalPixels;
         private int _FrameRate;
         private eNvxHdcpStatus _HdcpStatus;
         private string _EdidManufacturer;
         private string _EdidPreferredTiming;
         private int _VideoTimeout;
         private bool _VideoOutputTimeoutDisabled;
         private string _Tooltip = "Please Wait";
         #endregion

         public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

         protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
         {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
         }

         #region Properties
         public bool Exists
         {
            get
            {
               return this._Exists;
            }
            set
            {
               this._Exists = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public bool HotPlugDetected
         {
            get
            {
               return this._HotPlugDetected;
            }
            set
            {
               this._HotPlugDetected = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public bool Interlaced
         {
            get
            {
               return this._Interlaced;
            }
            set
            {
               this._Interlaced = value;
               this.RaisePropertyChanged();
               this.GenerateTooltip();
            }
         }

         public int HorizontalPixels
         {
            get
            {
               return this._HorizontalPixels;
            }
            set
            {
               // When the device reports the same value again, this skips both the change
               // notification and the tooltip rebuild.
               if (value != this.HorizontalPixels)
               {
                  this._HorizontalPixels = value;
                  this.RaisePropertyChanged();
                  this.GenerateTooltip();
               }
            }
         }

         public int VerticalPixels
         {
            get
            {
               return this._VerticalPixels;
            }
            set
            {
               if (value != this.VerticalPixels)
               {
                  this._VerticalPixels = value;
                  this.RaisePropertyChanged();
                  this.GenerateTooltip();
               }
            }
         }

         public int FrameRate
         {
            get
            {
               return this._FrameRate;
            }
            set
            {
               if (value != this.FrameRate)
               {
                  this._FrameRate = value;
                  this.RaisePropertyChanged();
                  this.GenerateTooltip();
               }
            }
         }

         public eNvxHdcpStatus HdcpStatus
         {
            get
            {
               return this._HdcpStatus;
            }
            set
            {
               if (value != this.HdcpStatus)
               {
                  this._HdcpStatus = value;
                  this.RaisePropertyChanged();
                  this.GenerateTooltip();
               }
            }
         }

         public string EdidManufacturer
         {
            get
            {
               return this._EdidManufacturer;
            }
            set
            {
               // String != compares by value with ordinal rules, and null against null counts as
               // unchanged.
               if (value != this.EdidManufacturer)
               {
                  this._EdidManufacturer = value;
                  this.RaisePropertyChanged();
                  this.GenerateTooltip();
               }
            }
         }

         public string EdidPreferredTiming
         {
            get
            {
               return this._EdidPreferredTiming;
            }
            set
            {
               if (value != this.EdidPreferredTiming)
               {
                  this._EdidPreferredTiming = value;
                  this.RaisePropertyChanged();
                  this.GenerateTooltip();
               }
            }
         }

         public int VideoTimeout
         {
            get
            {
               return this._VideoTimeout;
            }
            set
            {
               this._VideoTimeout = value;
               this.RaisePropertyChanged();
            }
         }

         public bool VideoOutputTimeoutDisabled
         {
            get
            {
               return this._VideoOutputTimeoutDisabled;
            }
            set
            {
               this._VideoOutputTimeoutDisabled = value;
               this.RaisePropertyChanged();
            }
         }

         public string Tooltip
         {
            get
            {
               return this._Tooltip;
            }
            set
            {
               this._Tooltip = value;
               this.RaisePropertyChanged();
            }
         }
         #endregion

         #region Utilities
         /// <summary>
         /// Without hotplug, the other fields are ignored. With it, the tooltip has four lines:
         /// timing, HDCP description, a blank line, then manufacturer and preferred timing. For
         /// example "1920x1080 @ 60Hz (Progressive)" opens the text.
         /// </summary>
         private void GenerateTooltip()
         {
            string NewTooltip = string.Empty;
            if (this.HotPlugDetected)
            {
               NewTooltip += $"{this.HorizontalPixels}x{this.VerticalPixels} @ {this.FrameRate}Hz ({(this.Interlaced ? "Interlaced" : "Progressive")})\r\n";
               NewTooltip += $"HDCP: {StaticUtils.Description(this.HdcpStatus)}\r\n\r\n";
               NewTooltip += $"Manufacturer: {this.EdidManufacturer}\r\n";
               NewTooltip += $"Preferred Timing: {this.EdidPreferredTiming}";
            }
            else
            {
               NewTooltip = "No Hotplug Detected";
            }
            this.Tooltip = NewTooltip;
            return;
         }

         /// <summary>
         /// Six columns in the same order GenerateCsvData writes them.
         /// </summary>
         public static string GenerateCsvHeader(int OutputNumber)
         {
            return string.Format("Output{0} Resolution, Output{0} Refresh, Output{0} Interlaced, Output{0} HDCP, Output{0} Manf, Output{0} Timing", OutputNumber);
         }

         public string GenerateCsvData()
         {
            string OutputData = string.Empty;
            if (this.HotPlugDetected)
            {
               OutputData = $"{this.HorizontalPixels}x{this.VerticalPixels},{this.FrameRate}Hz,{(this.Interlaced ? "Interlaced" : "Progressive")},{StaticUtils.Description(this.HdcpStatus)},{this.EdidManufacturer},{this.EdidPreferredTiming}";
            }
            else
            {
               // Five "[null]" placeholders keep the row at six columns so it lines up with the
               // header.
               OutputData = "No Hotplug Detected,[null],[null],[null],[null],[null]";
            }
            return OutputData;
         }
         #endregion
      }
      #endregion

      #region Utilities

      /// <summary>
      /// Shaped as a RemoteCertificateValidationCallback. Checks run in order: no policy errors, IP
      /// cache, certificate presence, the AnyCert setting, validity dates, self-signed handling,
      /// chain errors, subject alternative names, then common name. The first check that decides
      /// returns at once. Only acceptance through a SAN or CN match writes the certificate into the
      /// per-IP cache.
      /// </summary>
      internal static bool ServerVerification(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
      {
         // With no policy errors, nothing below runs, including the cache and the configured
         // certificate policy.
         if (sslPolicyErrors == SslPolicyErrors.None) { return true; }

         GlobalVars GlobalVars = GlobalVars.Instance;

         // Both strings are in local time and are parsed with the current culture. They are
         // compared with DateTime.Now below.
         DateTime cert_valid_from = DateTime.Parse(certificate.GetEffectiveDateString());
         DateTime cert_valid_until = DateTime.Parse(certificate.GetExpirationDateString());

         IPAddress HostIp = null;
         NvxDevice err_dev = null;

         // HostIp is set only for HttpWebRequest senders whose Host is an IP literal. Otherwise it
         // stays null, err_dev stays null so logging does nothing, and no resolved address equals
         // null in the name checks.
         if (sender is HttpWebRequest Request)
         {
            if (IPAddress.TryParse(Request.Host, out HostIp))
            {
               // A certificate already accepted for this IP is accepted again at once when its raw
               // data string matches, even with policy errors. A changed certificate on the same
               // IP goes through the full checks.
               if (GlobalVars.CertificateCache.ContainsKey(HostIp) && (certificate.GetRawCertDataString() == GlobalVars.CertificateCache[HostIp]))
               {
                  return true;
               }

               // The matching device is used only to record why validation failed.
               err_dev = GlobalVars.DiscoveredNvxDevices.Where(d => d.IpAddress.Equals(HostIp)).FirstOrDefault();
            }
         }

         if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
         {
            // The device must have an identity certificate
            err_dev?.ErrorLog.Add(new Exception(), "Device did not present a certificate");
            return false;
         }

         // Check to see if we need to check the certificate at all
         if (GlobalVars.AllowedCerts == CertType.AnyCert) { return true; }

         // Check certificate is not yet valid.
         if (cert_valid_from > DateTime.Now)
         {
            err_dev?.ErrorLog.Add(new Exception(), "Certificate not yet valid");
            return false;
         }

         // Check for certificate expiry.
         if (DateTime.Now > cert_valid_until)
         {
            err_dev?.ErrorLog.Add(new Exception(), "Certificate expired");
            return false;
         }

         // Check if certificate is self signed.
         if (certificate.Issuer == certificate.Subject)
         {
            if (GlobalVars.AllowedCerts == CertType.OnlyCA)
            {
               err_dev?.ErrorLog.Add(new Exception(), "Self-signed certificate presented. Application not configured to allow self-signed certificates.");
               GlobalVars.SelfSignedErrors = true;
               return false;
            }
            else { return true; }
         }

         // At this point certificate is not self-signed so must be CA
         if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
         {
            // Logs one entry per chain status element, so a chain with two problems produces two
            // log lines before rejecting.
            foreach (var state in chain.ChainStatus)
            {
               err_dev?.ErrorLog.Add(new Exception(), state.StatusInformation);
            }
            return false;
         }

         if (certificate is X509Certificate2 Cert2)
         {
            // Check Subject Alternative Names
            var SANs = StaticUtils.GetSubjectAlternativeNames(Cert2);
            // Each SAN is resolved through DNS in turn, and the first one whose addresses include
            // HostIp accepts. A SAN that throws during resolution is skipped, and a SAN that
            // resolves elsewhere just moves on to the next.
            foreach (var san in SANs)
            {
               try
               {
                  if (Dns.GetHostAddresses(san).Contains(HostIp))
                  {
                     // AddOrUpdate replaces whatever certificate was cached for this IP before.
                     GlobalVars.CertificateCache.AddOrUpdate(HostIp, certificate.GetRawCertDataString(), (k, v) => { return certificate.GetRawCertDataString(); });
                     return true;
                  }
               }
               catch (Exception)
               {
                  // Not a valid DNS name. Probably an Email or IP address, so just ignore it
               }
            }
         }

         // Check Common Name
         string CN = StaticUtils.GetCommonName(certificate);
         if (!string.IsNullOrWhiteSpace(CN))
         {
            // Handle wildcard common names
            CN = CN.Replace("*", err_dev?.Hostname ?? "*");

            try
            {
               // Unlike the SAN loop, a CN that resolves to other addresses rejects straight away.
               // A resolution exception falls through to the final rejection below.
               if (Dns.GetHostAddresses(CN).Contains(HostIp))
               {
                  GlobalVars.CertificateCache.AddOrUpdate(HostIp, certificate.GetRawCertDataString(), (k, v) => { return certificate.GetRawCertDataString(); });
                  return true;
               }
               else
               {
                  err_dev?.ErrorLog.Add(new Exception(), "Unable to validate certificate common or alternative name");
                  return false;
               }
            }
            catch (Exception)
            {
               // Not a valid DNS name. Probably an Email or IP address, so just ignore it
            }
         }

         // Reached when no SAN matched and the CN is blank or its lookup threw.
         err_dev?.ErrorLog.Add(new Exception(), "Unable to validate certificate common or alternative name");
         return false;
      }

      /// <summary>
      /// Fetches the changed background from the device, stores its bytes in the shared cache and
      /// records the hash on LocalImages[e.Index]. e.Path is appended right after the host, so it
      /// must begin with "/". Exceptions escaping an async void method would be rethrown on the
      /// caller's synchronization context, so the catch keeps failures local and leaves the image's
      /// hash unchanged.
      /// </summary>
      private async void ImageManagement_BackgroundChanged(object sender, BackgroundChangedEventArgs e)
      {
         try
         {
            using (HttpResponseMessage Response = await HttpClient.GetAsync($"https://{this.IpAddress}{e.Path}"))
            {
               if (Response.IsSuccessStatusCode)
               {
                  byte[] Buffer = await Response.Content.ReadAsByteArrayAsync();
                  string FileHash = StaticUtils.GetSha256(Buffer);
                  // ByteCache is shared by all devices. The lock makes the check and the insert
                  // one step, so identical bytes fetched from different devices or paths end up as
                  // a single entry.
                  lock (NvxImageStore.ByteCache)
                  {
                     if (!NvxImageStore.ByteCache.ContainsKey(FileHash))
                     {
                        NvxImageStore.ByteCache[FileHash] = Buffer;
                     }
                  }
                  this.ImageManagement.LocalImages[e.Index].ImageHash = FileHash;
               }
            }
         }
         catch
         {
            // Ignore any errors that occur.
         }
      }

      /// <summary>
      /// For a local source, the preview hash comes from LocalImages by name with no network call.
      /// Otherwise the image is downloaded only when the device is logged in over HTTP. When not
      /// logged in, or on any failure, BackgroundPreviewHash keeps its previous value.
      /// </summary>
      public async void UpdateBackgroundPreview(eNvxBackgroundSource Source, string NameOrPath)
      {
         if (Source == eNvxBackgroundSource.Local)
         {
            // FirstOrDefault yields null when no image has this name or its hash isn't filled yet,
            // and that null is assigned to the preview.
            string hash = this.ImageManagement.LocalImages.Where(i => i.Value.Name == NameOrPath).Select(i => i.Value.ImageHash).FirstOrDefault();
            this.BackgroundPreviewHash = hash;
         }
         else if (this.HttpLoggedIn)
         {
            try
            {
               using (HttpResponseMessage Response = await HttpClient.GetAsync($"https://{this.IpAddress}{NameOrPath}"))
               {
                  if (Response.IsSuccessStatusCode)
                  {
                     byte[] Buffer = await Response.Content.ReadAsByteArrayAsync();
                     string FileHash = StaticUtils.GetSha256(Buffer);
                     lock (NvxImageStore.ByteCache)
                     {
                        if (!NvxImageStore.ByteCache.ContainsKey(FileHash))
                        {
                           NvxImageStore.ByteCache[FileHash] = Buffer;
                        }
                     }

                     // The preview holds only the hash, and the bytes are looked up in
                     // NvxImageStore.ByteCache by whoever displays it.
                     this.BackgroundPreviewHash = FileHash;
                  }
               }
            }
            catch (Exception) { }
         }
      }

      #endregion
   }
}
