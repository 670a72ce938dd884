/*
 * Turns a discovery reply into device fields. The constructor cuts the model name before the first
 * '[', pulls firmware and TSID out of the description with the static patterns, derives the serial
 * from the TSID, and reads the MAC from the id text. Setting Firmware also refreshes
 * FirmwareVersion, and changes are raised for binding. Subclasses copy every field through the
 * protected constructor, and equality and hashing go by IP address alone.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace NVXTool
{
    /// <summary>
    /// A unit that answered the UDP discovery request. The reply's description reads
    /// "MODEL [vFIRMWARE ..., #TSID]" and the text after '@' carries the unit's MAC address.
    /// </summary>
    public class DiscoveredDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// Matches the first '[' with an optional 'v', then two to four dot-separated numbers;
        /// "[v6.2.1234.5678, #0012ABCD]" gives "6.2.1234.5678".
        /// </summary>
        private static Regex FirmwareRegex = new Regex(@"\[v?(?<firmware>\d+(\.\d+){1,3})", RegexOptions.Compiled);
        /// <summary>
        /// Needs exactly eight hex digits after '#' followed by a word boundary, so a longer hex
        /// run does not match.
        /// </summary>
        private static Regex TsidRegex = new Regex(@"#(?<tsid>[0-9A-Fa-f]{8})\b", RegexOptions.Compiled);
        /// <summary>
        /// Matches twelve hex digits in pairs, each pair after the first optionally led by '-', ':'
        /// or '.', so "00-10-7F-AB-CD-EF" and "00107fabcdef" both match.
        /// </summary>
        private static Regex MacRegex = new Regex(@"(?<mac>[0-9A-Fa-f]{2}([-:.]?[0-9A-Fa-f]{2}){5})", RegexOptions.Compiled);

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Assigns and raises PropertyChanged on every call, without comparing against the old
        /// value.
        /// </summary>
        protected void SetValue<T>(ref T Field, T Value, [CallerMemberName] string PropertyName = null)
        {
            Field = Value;
            RaisePropertyChanged(PropertyName);
        }

        private string _Hostname = String.Empty;
        private string _Firmware = String.Empty;
        private Version _FirmwareVersion = new Version(0, 0, 0, 0);

        public IPAddress IpAddress { get; protected set; }
        public string ModelName { get; protected set; } = String.Empty;
        public string TSID { get; protected set; } = String.Empty;
        public string SerialNumber { get; protected set; } = "Unknown";
        public PhysicalAddress MacAddress { get; protected set; }

        public string Hostname
        {
            get { return _Hostname; }
            set { _Hostname = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// Setting the text also sets FirmwareVersion, which stays 0.0.0.0 (never null) for text
        /// that holds no version.
        /// </summary>
        public string Firmware
        {
            get { return _Firmware; }
            set
            {
                _Firmware = value ?? String.Empty;
                // At least two numeric parts are required, which is what Version accepts: "6.2"
                // gives 6.2, while "v6" has one part and leaves 0.0.0.0.
                Match M = Regex.Match(_Firmware, @"\d+(\.\d+){1,3}");
                FirmwareVersion = M.Success ? new Version(M.Value) : new Version(0, 0, 0, 0);
                RaisePropertyChanged();
            }
        }

        public Version FirmwareVersion
        {
            get { return _FirmwareVersion; }
            private set { _FirmwareVersion = value; RaisePropertyChanged(); }
        }

        public DiscoveredDevice(IPEndPoint Endpoint, string Hostname, string Description, string DevId)
        {
            this.IpAddress = Endpoint.Address;
            this.Hostname = Hostname;
            int Bracket = Description.IndexOf('[');
            // With no '[' the whole trimmed description becomes the model name.
            this.ModelName = (Bracket >= 0 ? Description.Substring(0, Bracket) : Description).Trim();
            Match Fw = FirmwareRegex.Match(Description);
            this.Firmware = Fw.Success ? Fw.Groups["firmware"].Value : String.Empty;
            Match Tsid = TsidRegex.Match(Description);
            if (Tsid.Success)
            {
                // When no TSID is found, TSID stays empty and SerialNumber stays "Unknown".
                this.TSID = Tsid.Groups["tsid"].Value.ToUpperInvariant();
                this.SerialNumber = GetSerialFromTSID(this.TSID);
            }
            Match Mac = MacRegex.Match(DevId ?? String.Empty);
            if (Mac.Success)
            {
                // Separators are stripped and the text upper-cased so PhysicalAddress.Parse gets
                // twelve plain hex digits, e.g. "00107FABCDEF". Without a match, MacAddress stays
                // null.
                this.MacAddress = PhysicalAddress.Parse(Regex.Replace(Mac.Value, "[-:.]", "").ToUpperInvariant());
            }
        }

        /// <summary>
        /// Copying Firmware through its setter re-derives FirmwareVersion instead of copying it.
        /// </summary>
        protected DiscoveredDevice(DiscoveredDevice Device)
        {
            this.IpAddress = Device.IpAddress;
            this.Hostname = Device.Hostname;
            this.ModelName = Device.ModelName;
            this.Firmware = Device.Firmware;
            this.TSID = Device.TSID;
            this.SerialNumber = Device.SerialNumber;
            this.MacAddress = Device.MacAddress;
        }

        /// <summary>
        /// Assumed, because the code does not give the conversion: the serial number is the TSID's
        /// 32-bit value in decimal; "Unknown" for anything that is not eight hex digits.
        /// </summary>
        public static string GetSerialFromTSID(string TSID)
        {
            // Example: "0012ABCD" parses as 0x0012ABCD and is returned as "1223629".
            if (TSID != null && TSID.Length == 8 && uint.TryParse(TSID, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint Value))
            {
                return Value.ToString(CultureInfo.InvariantCulture);
            }
            return "Unknown";
        }

        /// <summary>
        /// Two entries are the same unit when they answer from the same address.
        /// </summary>
        public static bool operator ==(DiscoveredDevice A, DiscoveredDevice B)
        {
            if (ReferenceEquals(A, B)) return true;
            if (A is null || B is null) return false;
            // Two entries with null addresses compare equal, because object.Equals(null, null) is
            // true.
            return Equals(A.IpAddress, B.IpAddress);
        }

        public static bool operator !=(DiscoveredDevice A, DiscoveredDevice B)
        {
            return !(A == B);
        }

        public override bool Equals(object obj)
        {
            return obj is DiscoveredDevice D && this == D;
        }

        public override int GetHashCode()
        {
            // The hash follows the address, consistent with ==, and a null address hashes to 0.
            return IpAddress?.GetHashCode() ?? 0;
        }
    }
}
