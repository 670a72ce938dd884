/*
 * Tests the logic behind window actions by calling device, settings and utility methods directly:
 * CSV export, IpTableEntry keys, read-only frame units, bundled help resources, grid toggles and
 * cell edits, starting all streams, background settings and the manual address parser. The tests
 * that change devices use StandIn.Device, call QueryAll first, send the same bodies the window
 * sends, and then check StandIn.State or poll the model with WaitFor.
 */
using System;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static NVXTool.Tests.TestDevices;

namespace NVXTool.Tests
{
    /// <summary>
    /// What the windows' jobs rest on outside the window classes (WPF does not load under Mono).
    /// </summary>
    public class WindowJobsTests
    {
        const string User = "admin", Pass = StandIn.Password;

        [Fact]
        public void CsvExportHasAHeaderAndOneRowPerDevice()
        {
            // Both devices keep the default hostname NVX-TEST, which rows[1] expects; these
            // devices are never queried, so the rows come from discovery data.
            var rows = new[] { Device("127.0.0.2", "DM-NVX-360"), Device("127.0.0.3", "DM-NVX-E30") }.Select(d => d.GetCsvRow()).ToArray();
            // Every row must split into as many fields as the header, which holds only while no
            // field contains a comma.
            int columns = NvxDevice.CsvHeader.Split(',').Length;

            Assert.StartsWith("IP Address,Hostname,Model", NvxDevice.CsvHeader);
            Assert.All(rows, r => Assert.Equal(columns, r.Split(',').Length));
            Assert.StartsWith("127.0.0.3,NVX-TEST,DM-NVX-E30,6.1.0.123,", rows[1]);
            Assert.Contains(",Transmitter,", rows[1]);
        }

        [Fact]
        public void IpTableEntriesThatDifferOnlyInLetterCaseAreOneKeyForTheCollisionCheck()
        {
            // The main window groups every device's entries in a Dictionary keyed by IpTableEntry.
            var entries = new System.Collections.Generic.Dictionary<IpTableEntry, int> { [new IpTableEntry("1A", "10.0.0.5")] = 1 };
            // The lookup relies on IpTableEntry's equality and hash treating "1A" and "1a" as the
            // same IP ID.
            Assert.True(entries.ContainsKey(new IpTableEntry("1a", "10.0.0.5")));
        }

        [Fact]
        public void FrameUnitsStayReadOnly()
        {
            Assert.True(Device("127.0.0.2", "DMF-CI-8", "5.0.0.1").IsReadOnly);
        }

        [Fact]
        public void HelpTopicsAndLegalTextShipAsResources()
        {
            var resources = new ResourceManager("NVXTool.Properties.Resources", typeof(NvxDevice).Assembly);
            // Checks "Legal" plus the first other non-public static property of the Resources
            // class, skipping ResourceManager and Culture; both must start with "ITSF", the
            // signature of compiled HTML Help files.
            foreach (var name in new[] { "Legal", typeof(NvxDevice).Assembly.GetType("NVXTool.Properties.Resources").GetProperties(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Select(p => p.Name).First(n => n != "Legal" && n != "ResourceManager" && n != "Culture") })
            {
                var chm = (byte[])resources.GetObject(name);
                Assert.Equal("ITSF", System.Text.Encoding.ASCII.GetString(chm, 0, 4));
            }
        }

        [Fact]
        public async Task GridTogglesAndNaxButtonsChangeTheDevice()
        {
            var device = StandIn.Device("127.0.0.14");
            Assert.True(await device.QueryAll(User, Pass));
            // NaxStreamId becomes "Stream01" once QueryAll's results arrive.
            Assert.True(WaitFor(() => device.NaxStreamId == "Stream01"));

            await device.SetAutoInit(GlobalVars.Instance.NVXTimeout, User, Pass);
            await device.SetAutoRoute(User, Pass);
            await device.SetAdaptiveBitrate(User, Pass);
            await device.StartNaxTxStream(User, Pass);
            await device.SetNaxRxAutoInit(User, Pass);
            // A raw path write sets the first transmit stream's bitrate to 750.
            await device.SetValueByPath("{\"Device\":{\"StreamTransmit\":{\"Streams\":[{\"Bitrate\":750}]}}}");

            var tree = StandIn.State("127.0.0.14")["Device"];
            Assert.True((bool)tree["DeviceSpecific"]["AutoInitiationMode"]);
            Assert.True((bool)tree["DeviceSpecific"]["AutoInputRoutingEnabled"]);
            Assert.True((bool)tree["StreamTransmit"]["Streams"][0]["IsAdaptiveBitrateMode"]);
            Assert.Equal(750, (int)tree["StreamTransmit"]["Streams"][0]["Bitrate"]);
            Assert.True((bool)tree["NaxAudio"]["NaxTx"]["NaxTxStreams"]["Stream01"]["StartRequested"]);
            Assert.True((bool)tree["NaxAudio"]["NaxRx"]["NaxRxStreams"]["Stream01"]["IsAutomaticInitiationEnabled"]);
            // The model's flags update after the writes, so they are polled rather than read at
            // once.
            Assert.True(WaitFor(() => device.AutoInitiation && device.AutomaticRouting));
        }

        [Fact]
        public async Task GridCellEditsAreCarriedOutAndShowInTheRow()
        {
            var device = StandIn.Device("127.0.0.14");
            // Sets the USB port's transport to Layer3 on the device side before QueryAll, so the
            // query reports a Layer3 USB port.
            StandIn.Change("127.0.0.14", "{'Usb':{'UsbPorts':[{'Transport':'Layer3'}]}}");
            Assert.True(await device.QueryAll(User, Pass));

            // The bodies the video source combo and the NAX Tx IP, NAX Rx IP and USB Remote ID cells send.
            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'DeviceSpecific':{'VideoSource':'USB-C1'}}}"));
            // Re-reads DeviceSpecific so the model's VideoSource picks up the change; this call is
            // not awaited.
            device.QueryPath(User, Pass, "DeviceSpecific");
            // The stream key comes from the queried NaxStreamId, so QueryAll has to come first.
            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'NaxAudio':{'NaxTx':{'NaxTxStreams':{'" + device.NaxStreamId + "':{'NetworkAddressRequested':'239.5.5.5'}}}}}}"));
            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'NaxAudio':{'NaxRx':{'NaxRxStreams':{'" + device.NaxStreamId + "':{'NetworkAddressRequested':'239.6.6.6'}}}}}}"));
            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'Usb':{'UsbPorts':[{'RemoteDeviceId':'00107F9A0001'}]}}}"));

            // The sent value "USB-C1" has to show up as eNvxVideoSource.USB_C1.
            Assert.True(WaitFor(() => device.VideoSource == eNvxVideoSource.USB_C1 && device.NaxTxIp?.ToString() == "239.5.5.5"
                && device.NaxRxIp?.ToString() == "239.6.6.6" && device.UsbRemoteId == "00107F9A0001"));
        }

        [Fact]
        public async Task StartAllStreamsStartsEveryStreamOnEachDevice()
        {
            var devices = new[] { StandIn.Device("127.0.0.2"), StandIn.Device("127.0.0.3") };
            // Both streams are set to stopped first, so a Started status later can only come from
            // the play commands.
            StandIn.Change("127.0.0.2", "{'StreamReceive':{'Streams':[{'Status':'Stream Stopped'}]}}");
            StandIn.Change("127.0.0.3", "{'StreamTransmit':{'Streams':[{'Status':'Stream Stopped'}]}}");
            foreach (var d in devices) Assert.True(await d.QueryAll(User, Pass));

            // What each button sends to every device, then the section it re-reads.
            foreach (var (verb, header, section) in new[] { ("receivers", "receiver:%ALL%&%ALL%", "StreamReceive"), ("transmitters", "transmitter:%ALL%", "StreamTransmit") })
            {
                // The play request is HTTP text carried in an appCommand that invokes
                // processDevPostRequest on /webapi, with credentials "admin:secret" and a 5000 ms
                // msec value.
                var play = new JObject { ["device"] = new JObject { ["sap"] = 10004, ["appCommand"] = new JObject { ["type"] = "invoke", ["object"] = "/webapi",
                    ["function"] = "processDevPostRequest", ["parameter"] = new JObject { ["credentials"] = User + ":" + Pass,
                    ["cmd"] = $"POST /{GlobalVars.Instance.UsersPath}/{verb}/play HTTP/1.1\r\n{header}\r\n\r\n", ["id"] = "play-all-streams-of-DM-NVX-Tool", ["msec"] = 5000 } } } };
                foreach (var d in devices)
                {
                    await d.HttpSetObject(User, Pass, play);
                    d.QueryPath(User, Pass, section);
                }
            }
            // Passes only when every device's StreamStatus reads Started within the default 5 s.
            Assert.True(WaitFor(() => devices.All(d => d.StreamStatus == eNvxSteamStatus.Started)));
        }

        [Fact]
        public void BackgroundSettingsAreFilledFromAReportAndClonedDeeply()
        {
            var settings = new NvxBackgroundSettings();
            // PopulateObject fills the existing instance from single-quoted JSON, including the
            // nested Local and RemoteServer objects.
            Newtonsoft.Json.JsonConvert.PopulateObject(@"{'ImageDisplayMode':'Stretch','HostBackgroundImage':'Local','IsEnabled':true,
                'Local':{'ImageName':'lobby.jpg'},'RemoteServer':{'ServerPath':'http://127.0.0.1/bg.png','PreviewImage':'/preview.png'}}", settings);

            Assert.Equal(eNvxBackgroundAspect.Stretch, settings.ImageDisplayMode);
            // With HostBackgroundImage set to Local, the preview name is the local image name.
            Assert.Equal("lobby.jpg", settings.PreviewNameOrPath);

            // Changing the copy's Local.ImageName leaves the original untouched, so Clone copies
            // the nested Local object too.
            var copy = (NvxBackgroundSettings)settings.Clone();
            copy.Local.ImageName = "other.jpg";
            Assert.Equal("lobby.jpg", settings.Local.ImageName);
            Assert.Equal(eNvxBackgroundSource.Local, copy.HostBackgroundImage);
        }

        [Fact]
        public void ManualDeviceTextExpandsRangesListsAndNamesAndKeepsBadEntriesForTheCheck()
        {
            var entries = StaticUtils.ExpandRange("127.0.0.8-10, lobby-nvx;127.0.0.20 bad_name!").ToList();

            Assert.Equal(new[] { "127.0.0.8", "127.0.0.9", "127.0.0.10", "lobby-nvx", "127.0.0.20", "bad_name!" }, entries);
            Assert.True(StaticUtils.ValidateHostname("lobby-nvx"));
            Assert.False(StaticUtils.ValidateHostname("bad_name!"));
            // A range written with full addresses at both ends, equal here, yields that one
            // address.
            Assert.Equal(new[] { "127.0.0.5" }, StaticUtils.ExpandRange("127.0.0.5-127.0.0.5"));
        }
    }
}
