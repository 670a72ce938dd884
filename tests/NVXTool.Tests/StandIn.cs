/*
 * Runs one Python process, stubs/nvx_device.py, for the whole test run and talks to it through a
 * local HTTP control port. Start turns each row of Devices into a JSON entry with login, a fixed
 * set of files and a Device tree, writes them to a temp config file, launches python3 with that
 * file and the port, and blocks until the process prints "ready". Device returns an NvxDevice for
 * a listed address, while State and Change read and write one device's state at /state/<address>.
 * Server is the shared state: once it is set, Start returns at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NVXTool.Tests
{
    /// <summary>
    /// Runs stubs/nvx_device.py once for the whole test run: one stand-in device per loopback address.
    /// </summary>
    static class StandIn
    {
        public const string Password = "secret";
        /// <summary>
        /// Port of the control interface only; State and Change use it, while the NvxDevice objects
        /// address the devices by their loopback IPs.
        /// </summary>
        const int ControlPort = 18443;
        static Process Server;

        // ip, model, firmware, hostname, answers broadcasts, first boot
        static readonly object[][] Devices =
        {
            new object[] { "127.0.0.2", "DM-NVX-360", "6.1.0.123", "NVX-RX-A", true, false },
            new object[] { "127.0.0.3", "DM-NVX-E30", "6.1.0.123", "NVX-TX-B", true, false },
            new object[] { "127.0.0.4", "DM-NVX-D30", "6.1.0.123", "NVX-RX-C", false, false },
            new object[] { "127.0.0.5", "DM-NVX-360", "6.1.0.123", "NVX-NEW-D", false, true },
            new object[] { "127.0.0.6", "DM-NVX-360", "4.3.0.10", "NVX-OLD-E", false, false },
            new object[] { "127.0.0.7", "DM-NVX-360", "6.1.0.123", "NVX-RX-F", false, false },
            new object[] { "127.0.0.8", "DM-NVX-E30", "6.1.0.123", "NVX-TX-G", false, false },
            new object[] { "127.0.0.9", "DM-NVX-360", "6.1.0.123", "NVX-RX-H", false, false },
            new object[] { "127.0.0.10", "DM-NVX-360", "6.1.0.123", "NVX-NEW-I", false, true },
            new object[] { "127.0.0.11", "DM-NVX-360", "6.1.0.123", "NVX-RX-PW", false, false },
            new object[] { "127.0.0.12", "DM-NVX-DIR-80", "2.1.0.5", "DIR-J", false, false },
            new object[] { "127.0.0.13", "DM-NVX-360", "7.1.5259.40", "NVX-NEW-K", false, true },
            new object[] { "127.0.0.14", "DM-NVX-E30", "6.1.0.123", "NVX-TX-L", false, false },
        };

        /// <summary>
        /// Starts the server if needed, then passes the row's model and firmware to
        /// TestDevices.Device; an address not in Devices throws ArgumentException carrying the
        /// address.
        /// </summary>
        public static NvxDevice Device(string Address, string Username = "admin", string Password = Password)
        {
            Start();
            GlobalVars.Instance.AllowedCerts = CertType.SelfSigned;
            foreach (var d in Devices)
            {
                if ((string)d[0] == Address) return TestDevices.Device(Address, (string)d[1], (string)d[2]);
            }
            throw new ArgumentException(Address);
        }

        public static void Start()
        {
            // Locking on the Devices array makes concurrent callers wait, and the null check
            // inside the lock means the process is launched once.
            lock (Devices)
            {
                if (Server != null) return;
                var devices = new JArray();
                foreach (var d in Devices)
                {
                    devices.Add(new JObject
                    {
                        ["ip"] = (string)d[0], ["model"] = (string)d[1], ["firmware"] = (string)d[2], ["hostname"] = (string)d[3],
                        ["broadcast"] = (bool)d[4], ["new"] = (bool)d[5], ["username"] = "admin", ["password"] = Password,
                        ["files"] = new JObject { ["/edid/sink.cedid"] = $"<edid name=\"{d[3]} sink\"/>", ["/preview/1.jpg"] = $"{d[3]} preview 1",
                            ["/logs/messages.log"] = $"{d[3]} messages", ["/logs/audit.log"] = $"{d[3]} audit" },
                        ["tree"] = JObject.Parse(@"{'DeviceInfo':{'DeviceVersion':'" + d[2] + @"','BuildDate':'Jan 10 2024'},
                            'DeviceSpecific':{'DeviceMode':'" + (((string)d[1]).Contains("-E") ? "Transmitter" : "Receiver") + @"','AutoInitiationMode':false},
                            'Ethernet':{'HostName':'" + d[3] + @"','IgmpVersion':'v2','Adapters':[{'IPv4':{'IsDhcpEnabled':false,
                                'Addresses':[{'Address':'" + d[0] + @"','SubnetMask':'255.0.0.0'}],'DefaultGateway':'127.0.0.1','DnsServers':['127.0.0.1'],
                                'StaticAddresses':[{'Address':'" + d[0] + @"','SubnetMask':'255.0.0.0'}],'StaticDefaultGateway':'127.0.0.1','StaticDns':['127.0.0.1']}}]},
                            'IpTable':{'MaxEntries':8,'Entries':[{'IpId':'3','Address':'127.0.0.1','Status':'ONLINE','ProgramInstanceId':''}]},
                            'AvioV2':{'Inputs':{'Input1':{'InputInfo':{'Ports':{'Port1':{'IsSyncDetected':true,'HorizontalResolution':1920,'VerticalResolution':1080,'FramesPerSecond':60}}}}},
                                      'Outputs':{'Output1':{'OutputInfo':{'Ports':{'Port1':{'IsSinkConnected':true}}}}}},
                            'Logs':{'Files':['/logs/messages.log','/logs/audit.log']},
                            'Domains':{'0':{'Name':'Lobby','Rooms':2},'4':{'Name':'Board/Room','Rooms':1}}}")
                    });
                }
                string config = Path.GetTempFileName();
                File.WriteAllText(config, new JObject { ["devices"] = devices }.ToString());
                // Both paths are wrapped in quotes so spaces in the temp or build directory do not
                // split the arguments.
                Server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Script("nvx_device.py")}\" \"{config}\" {ControlPort}")
                {
                    UseShellExecute = false, RedirectStandardOutput = true
                });
                // Kill errors are ignored, for example when the process has already exited.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Server.Kill(); } catch { } };
                // The first output line must be exactly "ready"; any other line, or end of output,
                // throws, with Server already assigned, so later Start calls return without
                // launching again.
                if (Server.StandardOutput.ReadLine() != "ready") throw new InvalidOperationException("device stand-in did not start");
            }
        }

        public static string Script(string Name)
        {
            // Walks from the test's base directory up to the root, returning the first
            // stubs/<Name> found; if none exists, FileNotFoundException names the script.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "stubs", Name);
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException(Name);
        }

        /// <summary>The stand-in's own state of one device: its Device tree, uploaded files and requests.</summary>
        public static JObject State(string Address)
        {
            using (var client = new WebClient())
            {
                // Parses a fresh copy of the server's state on each call, so callers never hold a
                // live view.
                return JObject.Parse(client.DownloadString($"http://127.0.0.1:{ControlPort}/state/{Address}"));
            }
        }

        /// <summary>A change made on the device's side, as a user at the device would.</summary>
        public static void Change(string Address, string DeviceJson)
        {
            using (var client = new WebClient())
            {
                // The given JSON is wrapped under "Device" before posting; test strings use single
                // quotes, which JObject.Parse accepts.
                client.UploadString($"http://127.0.0.1:{ControlPort}/state/{Address}", new JObject { ["Device"] = JObject.Parse(DeviceJson) }.ToString());
            }
        }
    }
}
