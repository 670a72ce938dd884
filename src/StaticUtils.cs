/*
 * Turns enum members into display texts, filters scaler enums by their "WxH@rate" descriptions,
 * checks hostnames, gateways and multicast addresses, expands address ranges, and reads names and
 * hashes from certificates. The methods share no state; the compiled regexes are only read. Each
 * scaler filter builds on GetAllValuesAndDescriptions, which builds on Description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace NVXTool
{
    /// <summary>
    /// Helpers shared by the device model and the windows: enum texts, address checks and
    /// certificate names.
    /// </summary>
    public static class StaticUtils
    {
        /// <summary>
        /// Each dot-separated label is letters and digits, with dashes allowed only inside it, so
        /// "a-b.c" matches but "-a" and "a..b" do not.
        /// </summary>
        private static readonly Regex HostnameRegex = new Regex(@"^([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9])(\.([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9]))*$", RegexOptions.Compiled);
        private static readonly Regex RangeRegex = new Regex(@"^(?<prefix>(\d{1,3}\.){3})(?<first>\d{1,3})-((\d{1,3}\.){3})?(?<last>\d{1,3})$", RegexOptions.Compiled);
        /// <summary>
        /// Captures the number after "@", so "1920x1080p@60" yields 60. Anything after those digits
        /// is allowed.
        /// </summary>
        private static readonly Regex RefreshRegex = new Regex(@"^\d+x\d+p?@(?<refresh>\d+)", RegexOptions.Compiled);

        /// <summary>
        /// The enum member's [Description] text, or its name when it has none.
        /// </summary>
        public static string Description(this Enum Value)
        {
            // GetField returns null when the value is not a named member, for example an undefined
            // number, and the null check then falls back to ToString.
            FieldInfo Field = Value.GetType().GetField(Value.ToString());
            // The first DescriptionAttribute that is not an AvioV2DescriptionAttribute is used, so
            // the AvioV2 text never appears as the plain description.
            return Field?.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>()
                .FirstOrDefault(a => !(a is AvioV2DescriptionAttribute))?.Description ?? Value.ToString();
        }

        /// <summary>
        /// The text AvioV2 firmware uses for the value, or its Description when it has none.
        /// </summary>
        public static string AvioV2Description(this Enum Value)
        {
            FieldInfo Field = Value.GetType().GetField(Value.ToString());
            // Falls back through Description, so the chain is AvioV2 text, then [Description],
            // then the member name.
            return Field?.GetCustomAttribute<AvioV2DescriptionAttribute>()?.Description ?? Value.Description();
        }

        public static IEnumerable<KeyValuePair<Enum, string>> GetAllValuesAndDescriptions(Type EnumType)
        {
            // Materialised with ToList so the reflection runs once, however often the result is
            // enumerated.
            return Enum.GetValues(EnumType).Cast<Enum>().Select(e => new KeyValuePair<Enum, string>(e, e.Description())).ToList();
        }

        /// <summary>
        /// The scaler values whose description ("WxH@rate") matches the pattern.
        /// </summary>
        public static IEnumerable<KeyValuePair<Enum, string>> GetScalerValidValues(Type EnumType, string Pattern)
        {
            return GetAllValuesAndDescriptions(EnumType).Where(kvp => Regex.IsMatch(kvp.Value, Pattern)).ToList();
        }

        public static IEnumerable<KeyValuePair<Enum, string>> GetScalerValidValues(Type EnumType, int[] Values)
        {
            // Entries come out in the order of the Values array. A number that is not a defined
            // member still gets an entry, and its description is the number itself.
            return Values.Select(v => (Enum)Enum.ToObject(EnumType, v)).Select(e => new KeyValuePair<Enum, string>(e, e.Description())).ToList();
        }

        /// <summary>
        /// Auto and every "WxH@rate" value up to the given refresh rate.
        /// </summary>
        public static IEnumerable<KeyValuePair<Enum, string>> GetScalerValidValues(Type EnumType, int MaxRefresh)
        {
            return GetAllValuesAndDescriptions(EnumType).Where(kvp =>
            {
                Match M = RefreshRegex.Match(kvp.Value);
                // Value 0 is kept whatever its text. Otherwise "3840x2160@30" passes for
                // MaxRefresh 60, and "1920x1080@120" is dropped. A description that does not match
                // the pattern is excluded.
                return Convert.ToInt32(kvp.Key) == 0 || (M.Success && int.Parse(M.Groups["refresh"].Value) <= MaxRefresh);
            }).ToList();
        }

        /// <summary>
        /// The Ethernet address an IPv4 multicast group maps to: 01-00-5E and the low 23 bits.
        /// </summary>
        public static PhysicalAddress GetMulticastMac(IPAddress Address)
        {
            byte[] Ip = Address.GetAddressBytes();
            return new PhysicalAddress(new byte[] { 0x01, 0x00, 0x5E, (byte)(Ip[1] & 0x7F), Ip[2], Ip[3] });
        }

        public static bool ValidateHostname(string Hostname)
        {
            return !string.IsNullOrWhiteSpace(Hostname) && Hostname.Length <= 253 && HostnameRegex.IsMatch(Hostname)
                && !IPAddress.TryParse(Hostname, out _);
        }

        /// <summary>
        /// True when the gateway lies in the subnet of the address and mask.
        /// </summary>
        public static bool ValidateGateway(string Address, string SubnetMask, string Gateway)
        {
            if (!IPAddress.TryParse(Address, out IPAddress Ip) || !IPAddress.TryParse(SubnetMask, out IPAddress Mask) || !IPAddress.TryParse(Gateway, out IPAddress Gw))
            {
                return false;
            }
            byte[] I = Ip.GetAddressBytes(), M = Mask.GetAddressBytes(), G = Gw.GetAddressBytes();
            return I.Length == M.Length && I.Length == G.Length && Enumerable.Range(0, I.Length).All(n => (I[n] & M[n]) == (G[n] & M[n]));
        }

        /// <summary>
        /// Splits a list on commas, semicolons and white space, and expands each "a.b.c.d-e" or
        /// "a.b.c.d-a.b.c.e" range into its addresses. Other entries are passed on as they are.
        /// </summary>
        public static IEnumerable<string> ExpandRange(string Text)
        {
            List<string> Entries = new List<string>();
            foreach (string Entry in (Text ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Match M = RangeRegex.Match(Entry);
                if (M.Success && int.Parse(M.Groups["first"].Value) <= int.Parse(M.Groups["last"].Value) && int.Parse(M.Groups["last"].Value) <= 255)
                {
                    for (int i = int.Parse(M.Groups["first"].Value); i <= int.Parse(M.Groups["last"].Value); i++)
                    {
                        Entries.Add(M.Groups["prefix"].Value + i);
                    }
                }
                else
                {
                    Entries.Add(Entry);
                }
            }
            return Entries;
        }

        public static bool IsMulticastIP(string Address)
        {
            // Masking the first octet with 0xF0 and comparing with 224 accepts 224 through 239,
            // the IPv4 multicast block. IPv6 addresses fail the length check.
            return IPAddress.TryParse(Address, out IPAddress Ip) && Ip.GetAddressBytes().Length == 4 && (Ip.GetAddressBytes()[0] & 0xF0) == 224;
        }

        public static bool IsZeroIP(string Address)
        {
            return IPAddress.TryParse(Address, out IPAddress Ip) && Ip.Equals(IPAddress.Any);
        }

        /// <summary>
        /// The DNS names of the certificate's Subject Alternative Name extension.
        /// </summary>
        public static IEnumerable<string> GetSubjectAlternativeNames(X509Certificate2 Certificate)
        {
            List<string> Names = new List<string>();
            foreach (X509Extension Extension in Certificate.Extensions)
            {
                if (Extension.Oid.Value == "2.5.29.17")
                {
                    foreach (string Line in Extension.Format(true).Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int Equal = Line.IndexOfAny(new[] { '=', ':' });
                        // A line such as "DNS Name=host.example" is split at its first '=' or ':'.
                        // Only lines whose label starts with "DNS" are kept, which skips IP and
                        // other name types.
                        if (Equal > 0 && Line.Substring(0, Equal).Trim().StartsWith("DNS", StringComparison.OrdinalIgnoreCase))
                        {
                            Names.Add(Line.Substring(Equal + 1).Trim());
                        }
                    }
                }
            }
            return Names;
        }

        public static string GetCommonName(X509Certificate Certificate)
        {
            return new X509Certificate2(Certificate).GetNameInfo(X509NameType.SimpleName, false);
        }

        public static string GetSha256(byte[] Data)
        {
            using (SHA256 Sha = SHA256.Create())
            {
                // The result is 64 uppercase hex characters with BitConverter's dashes removed.
                return BitConverter.ToString(Sha.ComputeHash(Data)).Replace("-", "");
            }
        }

        public static string LastWord(this string Text)
        {
            // Splits on single spaces only, so "Model  X" still yields "X", the part after the
            // last space.
            return Text.Trim().Split(' ').Last();
        }

        public static string ToStringFormatted(this PhysicalAddress Address, string Separator)
        {
            // With Separator ":" the result reads like "00:10:7f:aa:bb:cc", lowercase with two
            // digits per byte.
            return string.Join(Separator, Address.GetAddressBytes().Select(b => b.ToString("x2")));
        }

        public static string ToTitleCase(this string Text)
        {
            // Lowercasing first matters because ToTitleCase leaves all-uppercase words unchanged.
            // With it, "HDMI INPUT" becomes "Hdmi Input".
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Text.ToLower());
        }
    }
}
