using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NVXTool
{
    /// <summary>
    /// All usable information from the Manifest File
    /// </summary>
    public class ZipInfo
    {
        /// <summary>
        /// Stays null when the data has no VERSION= match.
        /// </summary>
        public Version Version { get; set; }
        /// <summary>
        /// Stays empty when the data has no TARGETS= match.
        /// </summary>
        public List<string> Targets = new List<string>();

        /// <summary>
        /// Only the first match is used. The Version constructor needs two to four numeric parts:
        /// "VERSION=1.2.3" gives 1.2.3, while "VERSION=1" matches here but makes the constructor
        /// throw.
        /// </summary>
        private static Regex VersionRegex = new Regex(@"VERSION=([0-9\.]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// '.' does not match '\n', so the capture ends at the line break. A '\r' before it is
        /// captured and later removed by Trim.
        /// </summary>
        private static Regex TargetsRegex = new Regex(@"TARGETS=(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// New Empty constructor
        /// </summary>
        public ZipInfo()
        {
        }

        /// <summary>
        /// Decodes the contents of the INI file in a scan zip
        /// </summary>
        /// <param name="IniData"></param>
        public ZipInfo(string IniData)
        {
            // IniData must not be null, because Regex.Match throws on null input.
            var VersionMatch = VersionRegex.Match(IniData);
            if(VersionMatch.Success)
            {
                this.Version = new Version(VersionMatch.Groups[1].Value);
            }

            var TargetsMatch = TargetsRegex.Match(IniData);
            if (TargetsMatch.Success)
            {
                Targets.Clear();
                // "TARGETS=A, B\r" gives ["A", "B"]. Empty items are kept: "A,,B" gives ["A", "",
                // "B"].
                foreach (var Target in TargetsMatch.Groups[1].Value.Split(','))
                {
                    Targets.Add(Target.Trim());
                }
            }
        }

        /// <summary>
        /// Determines whether the file is targeted to a device or not
        /// </summary>
        /// <param name="DeviceModel">model of device with scanned file</param>
        /// <returns>True if the device is a target of the file</returns>
        public bool ContainsDevice(string DeviceModel)
        {
            // The match is a whole-string comparison that ignores case, against the trimmed
            // targets. A null DeviceModel or an empty Targets list gives false.
            if(Targets.Any(s => s.Equals(DeviceModel, StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
