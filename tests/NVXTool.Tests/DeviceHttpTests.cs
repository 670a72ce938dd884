/*
 * Drives AutoDiscovery, GlobalVars and NvxDevice against devices that StandIn serves, checking
 * results on the model and, where it matters, in StandIn's recorded state. Model updates land
 * after the calls return, so tests poll with WaitFor. Tests that touch static discovery or the
 * shared GlobalVars.Instance undo their changes in finally blocks. The assembly runs its tests one
 * at a time, so that shared state passes cleanly from one test to the next.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static NVXTool.Tests.TestDevices;

namespace NVXTool.Tests
{
    /// <summary>
    /// Discovery, login and refresh against the device stand-in, through the program's own classes.
    /// </summary>
    public class DeviceHttpTests
    {
        const string User = "admin", Pass = StandIn.Password;

        [Fact]
        public void BroadcastDiscoveryFindsDevicesAndTheyJoinTheDeviceList()
        {
            StandIn.Start();
            // While another program holds the discovery port on the test interface, discovery runs
            // without that interface and stops cleanly.
            var address = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).First(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Address;
            // ExclusiveAddressUse has to be set before Bind, because a socket that is already
            // bound rejects the change.
            using (var holder = new System.Net.Sockets.UdpClient { ExclusiveAddressUse = true })
            {
                // Holds the port on the first non-loopback IPv4 address found; the using block
                // releases it before the real discovery below.
                holder.Client.Bind(new IPEndPoint(address, 41794));
                AutoDiscovery.Discover();
                AutoDiscovery.StopDiscover();
            }
            Assert.False(AutoDiscovery.IsDiscovering);

            var found = new ConcurrentDictionary<string, DiscoveredDevice>();
            // Keyed by address text, so repeated replies from one device overwrite a single entry;
            // the concurrent dictionary accepts writes from whichever thread raises the event
            // while WaitFor reads.
            EventHandler<DiscoveredDeviceEventArgs> handler = (s, e) => found[e.Device.IpAddress.ToString()] = e.Device;
            AutoDiscovery.OnDeviceDiscovered += handler;
            try
            {
                AutoDiscovery.Discover();
                Assert.True(WaitFor(() => found.ContainsKey("127.0.0.2") && found.ContainsKey("127.0.0.3")));
            }
            finally
            {
                // Stopping and unsubscribing in finally keeps the static AutoDiscovery quiet for
                // later tests even when the wait fails.
                AutoDiscovery.StopDiscover();
                AutoDiscovery.OnDeviceDiscovered -= handler;
            }
            Assert.False(AutoDiscovery.IsDiscovering);
            Assert.False(found.ContainsKey("127.0.0.4"));
            var tx = found["127.0.0.3"];
            Assert.Equal("DM-NVX-E30", tx.ModelName);
            Assert.Equal("NVX-TX-B", tx.Hostname);
            Assert.Equal(new Version(6, 1, 0, 123), tx.FirmwareVersion);

            // As the main window's discovery handler does with a DM-NVX unit.
            var gv = GlobalVars.Instance;
            // A plain SynchronizationContext posts work to the thread pool and runs Send on the
            // caller, so the list update needs no WPF dispatcher.
            gv.uiContext = new System.Threading.SynchronizationContext();
            var device = new NvxDevice(tx);
            gv.AddDiscoveredDevice(device);
            Assert.True(WaitFor(() => gv.DiscoveredNvxDevices.Contains(device)));
            // Removed through the same context so the shared list is left as it was.
            gv.uiContext.Send(_ => gv.DiscoveredNvxDevices.Remove(device), null);
        }

        [Fact]
        public async Task ManualListFindsADeviceTheBroadcastDoesNotReach()
        {
            StandIn.Start();
            var gv = GlobalVars.Instance;
            gv.ManualDevices.Clear();
            gv.ManualDevices.Add("no-such-host.invalid");
            gv.ManualDevices.Add("127.0.0.4");
            DiscoveredDevice found = null;
            EventHandler<DiscoveredDeviceEventArgs> handler = (s, e) => { if (e.Device.IpAddress.Equals(IPAddress.Parse("127.0.0.4"))) found = e.Device; };
            AutoDiscovery.OnDeviceDiscovered += handler;
            try
            {
                foreach (var address in await gv.GetManualIpList()) AutoDiscovery.Discover(address);
                Assert.True(WaitFor(() => found != null));
            }
            finally
            {
                AutoDiscovery.StopDiscover();
                AutoDiscovery.OnDeviceDiscovered -= handler;
                gv.ManualDevices.Clear();
            }
            Assert.Equal("NVX-RX-C", found.Hostname);
        }

        [Fact]
        public async Task LoginKeepsTheSessionAWrongPasswordIsReportedAndANewDeviceNeedsSetup()
        {
            var device = StandIn.Device("127.0.0.2");
            Assert.True(await device.AuthenticateHttps(User, Pass));
            Assert.False(string.IsNullOrEmpty(device.CrestXsrfToken));

            // A second model of the same address, so the first one's session plays no part in the
            // refused login.
            var wrong = StandIn.Device("127.0.0.2");
            ErrorEventArgs error = null;
            wrong.OnError += (s, e) => error = e;
            Assert.False(await wrong.AuthenticateHttps(User, "wrong"));
            Assert.False(wrong.HttpLoggedIn);
            // The refusal arrives through OnError with the HTTP status text as its note, while the
            // call itself only returns false.
            Assert.Equal("403 Forbidden", error.Note);

            var fresh = StandIn.Device("127.0.0.5");
            Assert.False(await fresh.AuthenticateHttps(User, Pass));
            Assert.True(fresh.RequiresUserSetup);
            Assert.StartsWith("TRACKID=", fresh.TrackId);
        }

        [Fact]
        public async Task RefreshFillsTheModelAndEachPartialQueryRefreshesItsPart()
        {
            var device = StandIn.Device("127.0.0.7");
            // QueryAll logs in by itself; the fields fill after it returns, so they are polled.
            Assert.True(await device.QueryAll(User, Pass));
            Assert.True(WaitFor(() => device.Hostname == "NVX-RX-F" && device.IpTable.Count == 1));
            Assert.Equal(eNvxIgmpVersion.v2, device.IgmpVersion);
            Assert.Equal("127.0.0.7", device.Addresses.Address);
            Assert.True(device.HdmiInputs[0].SyncDetected);

            // Changes four parts of the device's state at once, each then read back by its own
            // partial query below.
            StandIn.Change("127.0.0.7", @"{'DeviceSpecific':{'AutoInitiationMode':true},'Ethernet':{'HostName':'RENAMED'},
                'IpTable':{'Entries':[{'IpId':'3','Address':'127.0.0.1','Status':'ONLINE'},{'IpId':'4','Address':'127.0.0.9','Status':'OFFLINE'}]},
                'AvioV2':{'Inputs':{'Input1':{'InputInfo':{'Ports':{'Port1':{'HorizontalResolution':1280}}}}}}}");
            // Only QueryIpTable is awaited; the other three are not, so the single WaitFor covers
            // them all.
            device.QueryPath(User, Pass, "DeviceSpecific");
            device.QueryEthernet(User, Pass);
            Assert.True(await device.QueryIpTable(User, Pass));
            device.QueryInputOutputSync(User, Pass);
            Assert.True(WaitFor(() => device.AutoInitiation && device.Hostname == "RENAMED" && device.IpTable.Count == 2 && device.HdmiInputs[0].HorizontalPixels == 1280));
        }

        [Fact]
        public async Task WriteChangesTheDeviceAndTheReplyUpdatesTheModel()
        {
            var device = StandIn.Device("127.0.0.7");
            // The write is checked on StandIn's state and on the model, which takes FriendlyName
            // from the reply.
            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'Localization':{'Name':'Lobby Display'}}}"));

            Assert.Equal("Lobby Display", (string)StandIn.State("127.0.0.7")["Device"]["Localization"]["Name"]);
            Assert.True(WaitFor(() => device.FriendlyName == "Lobby Display"));
        }

        [Fact]
        public async Task LongpollReceivesADeviceSideChangeUntilStopped()
        {
            var device = StandIn.Device("127.0.0.8");
            Assert.True(await device.AuthenticateHttps(User, Pass));
            device.StartLongpoll(User, Pass);
            // The one-second pause lets the long poll begin before the device-side change is made.
            await Task.Delay(1000);

            StandIn.Change("127.0.0.8", "{'Localization':{'Name':'Pushed'}}");
            Assert.True(WaitFor(() => device.FriendlyName == "Pushed"));

            device.StopLongpoll();
            Assert.False(device.EnableLongpolling);
        }

        [Fact]
        public async Task SelfSignedCertificateIsRefusedByDefaultAndAcceptedWhenAllowed()
        {
            var device = StandIn.Device("127.0.0.6");
            GlobalVars.Instance.AllowedCerts = CertType.OnlyCA;
            try
            {
                Assert.False(await device.AuthenticateHttps(User, Pass));
            }
            finally { GlobalVars.Instance.AllowedCerts = CertType.SelfSigned; }

            Assert.True(await StandIn.Device("127.0.0.6").AuthenticateHttps(User, Pass));
        }

        [Fact]
        public async Task LogoutDropsTheSessionAndTheNextCallLogsInAgain()
        {
            var device = StandIn.Device("127.0.0.2");
            Assert.True(await device.AuthenticateHttps(User, Pass));
            // StandIn's login counter is the baseline; exactly one more login must follow the
            // Deauthenticate, made by QueryAll on its own.
            int logins = (int)StandIn.State("127.0.0.2")["logins"];

            device.Deauthenticate();
            Assert.False(device.HttpLoggedIn);
            Assert.True(await device.QueryAll(User, Pass));
            Assert.Equal(logins + 1, (int)StandIn.State("127.0.0.2")["logins"]);
        }
    }
}
