/*
 * Helpers shared by the tests: Discovered builds a DiscoveredDevice as discovery hands it over,
 * after setting the default licence; Device wraps that in an NvxDevice; WaitFor polls a condition
 * until it holds or time runs out.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace NVXTool.Tests
{
    /// <summary>
    /// Devices as discovery hands them over, and the state the program sets before any device report.
    /// </summary>
    static class TestDevices
    {
        public static DiscoveredDevice Discovered(string Address, string Model, string Firmware, string Hostname = "NVX-TEST")
        {
            // The licence is reset to NvxLicense.Default on every call, before the device object
            // exists.
            GlobalVars.Instance.License = NvxLicense.Default;
            return new DiscoveredDevice(new IPEndPoint(IPAddress.Parse(Address), 41794), Hostname,
                Model + " [v" + Firmware + " (Jan 10 2024), #0A1B2C3D]", "00107F123456");
        }

        public static NvxDevice Device(string Address, string Model = "DM-NVX-360", string Firmware = "6.1.0.123")
        {
            return new NvxDevice(Discovered(Address, Model, Firmware));
        }

        /// <summary>
        /// The condition is checked at least once, then every 20 ms; false is returned only when
        /// more than Milliseconds has passed and the condition still fails.
        /// </summary>
        public static bool WaitFor(Func<bool> Condition, int Milliseconds = 5000)
        {
            var Watch = Stopwatch.StartNew();
            while (!Condition())
            {
                if (Watch.ElapsedMilliseconds > Milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
