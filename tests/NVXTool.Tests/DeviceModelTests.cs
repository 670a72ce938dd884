/*
 * Checks how NvxDevice turns reports and model data into its properties, and checks the static
 * helpers for multicast, discovery exports and manual address lists. Reports go straight into
 * ParseHttpResponse instead of being queried, and capability checks use models that
 * TestDevices.Device builds from an address, model name and firmware. Exports are written to temp
 * files and read back. Asynchronous effects are awaited by polling TestDevices.WaitFor. Tests that
 * change the default culture put it back, and tests that add to GlobalVars.Instance remove what
 * they added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NVXTool.Tests
{
    public class DeviceModelTests
    {
        [Fact]
        public void DeviceReportReachesTheModelThroughTheConsumer()
        {
            // A device whose certificate dates are read on a machine set to French.
            var previous = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
            // DefaultThreadCurrentCulture applies to threads that have not set their own culture,
            // so parsing on worker threads sees fr-FR while the report's English month names are
            // read.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            var device = TestDevices.Device("127.0.0.2");
            var report = JObject.Parse(@"{'Device':{
                'DeviceSpecific':{'DeviceMode':'Receiver','AutoInitiationMode':'true'},
                'DeviceInfo':{'DeviceVersion':'6.2.0.10','BuildDate':'Jan 1 2024'},
                'AvioV2':{'Inputs':{'Input1':{'InputInfo':{'Ports':{'Port1':{'IsSyncDetected':true,'HorizontalResolution':1920,'VerticalResolution':1080,'FramesPerSecond':60}}}}},
                          'Outputs':{'Output1':{'OutputInfo':{'Ports':{'Port1':{'IsSinkConnected':true}}}}}},
                'IpTable':{'MaxEntries':8,'Entries':[{'IpId':'1A','Address':'10.0.0.5','Status':'ONLINE','ProgramInstanceId':''}]},
                'NaxAudio':{'NaxRx':{'NaxRxStreams':{'Stream01':{'StreamStatus':'Stream Started','NetworkAddressStatus':'239.1.1.1'}}}},
                'CertificateStore':{'Root':{'Certificates':{'01':{'Name':'root-ca','StartDate':'Jan 1 00:00:00 2024','Expiration':'Jan 1 00:00:00 2034','Uuid':'u-1'}}}}
            }}");

            try
            {
                device.ParseHttpResponse(report);
                // The wait covers the certificate store and the NAX address before the culture is
                // put back, so parsing finishes under fr-FR.
                Assert.True(TestDevices.WaitFor(() => device.CertificateStore.Root.Count == 1 && device.NaxRxIp != null));
            }
            finally { System.Globalization.CultureInfo.DefaultThreadCurrentCulture = previous; }

            Assert.Equal(eNvxMode.Receiver, device.NvxMode);
            Assert.True(device.AutoInitiation);
            Assert.Equal(new Version(6, 2, 0, 10), device.FirmwareVersion);
            Assert.True(device.UsesAvioV2);
            Assert.True(device.HdmiInputs[0].SyncDetected);
            Assert.Equal(1920, device.HdmiInputs[0].HorizontalPixels);
            Assert.True(device.HdmiOutputs[0].HotPlugDetected);
            Assert.Equal("10.0.0.5", device.IpTable.Single().Address);
            Assert.Equal(8, device.IpTableMax);
            Assert.Equal(eNvxSteamStatus.Started, device.NaxRxStreamStatus);
            Assert.Equal("239.1.1.1", device.NaxRxIp.ToString());
            Assert.Equal("root-ca", device.CertificateStore.Root[0].Name);

            // A report that cannot be applied is recorded in the device's error log.
            Assert.False(device.ErrorLog.HasErrors);
            // An empty Device object with an Actions array must end up in ErrorLog without
            // ParseHttpResponse throwing here.
            device.ParseHttpResponse(JObject.Parse("{'Device':{},'Actions':[]}"));
            Assert.True(TestDevices.WaitFor(() => device.ErrorLog.HasErrors));
        }

        [Fact]
        public void CapabilitiesFollowModelAndFirmware()
        {
            // Only address, model name and firmware are given; the model name alone makes the E30
            // a locked transmitter.
            var tx = TestDevices.Device("127.0.0.2", "DM-NVX-E30", "6.1.0.1");
            Assert.Equal(eNvxMode.Transmitter, tx.NvxMode);
            Assert.True(tx.IsModeLocked);
            Assert.False(tx.SupportsUsb);
            Assert.True(tx.SupportsTestGen);
            Assert.Contains(tx.StreamEncodingValues, v => (eNvxStreamEncodingType)v.Key == eNvxStreamEncodingType.LC);

            // A 350 on 3.0 firmware counts as unsupported and read-only, defaults to PixelPerfect
            // and lists no scaler entry ending @120.
            var old350 = TestDevices.Device("127.0.0.3", "DM-NVX-350", "3.0.0.1");
            Assert.True(old350.FirmwareVersionNotSupported);
            Assert.True(old350.IsReadOnly);
            Assert.False(old350.SupportsBackgroundImage);
            Assert.Equal(eNvxStreamEncodingType.PixelPerfect, old350.StreamEncoding);
            Assert.DoesNotContain(old350.ScalerResolutionValues, v => v.Value.EndsWith("@120"));

            // The 384 on 7.3 firmware allows scaler refresh up to 240 and can be written.
            var new38 = TestDevices.Device("127.0.0.4", "DM-NVX-384", "7.3.0.1");
            Assert.Equal(240, new38.MaxScalerRefresh);
            Assert.False(new38.IsReadOnly);
        }

        [Fact]
        public void StreamEncodingTextDependsOnFirmware()
        {
            // The PixelPerfect text changes between builds 6.0.4835.45 and 6.0.4835.46, so these
            // two asserts pin the boundary from both sides.
            Assert.Equal("PixelPerfect", NvxDevice.GetStreamEncodingTypeString(eNvxStreamEncodingType.PixelPerfect, new Version(6, 0, 4835, 45)));
            Assert.Equal("Pixel Perfect Processing", NvxDevice.GetStreamEncodingTypeString(eNvxStreamEncodingType.PixelPerfect, new Version(6, 0, 4835, 46)));
            // LC reads differently on 5.0 and 7.0 firmware.
            Assert.Equal("LowCostDMNVX", NvxDevice.GetStreamEncodingTypeString(eNvxStreamEncodingType.LC, new Version(5, 0, 0, 0)));
            Assert.Equal("DM-NVX-D10/D20 Series", NvxDevice.GetStreamEncodingTypeString(eNvxStreamEncodingType.LC, new Version(7, 0, 0, 0)));
            Assert.Equal("", NvxDevice.GetStreamEncodingTypeString(eNvxStreamEncodingType.Unknown, new Version(7, 0, 0, 0)));
        }

        [Fact]
        public void MulticastAddressesMapToMacsAndWellKnownCollisionsAreFound()
        {
            // 239.128.0.251 differs from mDNS's 224.0.0.251 only in bits the mapping drops.
            var mac = StaticUtils.GetMulticastMac(IPAddress.Parse("239.128.0.251"));
            // IPv4 multicast maps to 01-00-5E plus the low 23 bits, so 128 (0x80) in the second
            // octet loses its top bit and both addresses give 01-00-5E-00-00-FB.
            Assert.Equal(PhysicalAddress.Parse("01005E0000FB"), mac);
            Assert.Contains(WellKnownMulticast.GetFromMac(mac), e => e.Item1.Equals(IPAddress.Parse("224.0.0.251")));
            Assert.Empty(WellKnownMulticast.GetFromMac(StaticUtils.GetMulticastMac(IPAddress.Parse("239.10.20.30"))));
        }

        [Fact]
        public void DiscoveryExportsWriteAddressBookXioCloudAndSummary()
        {
            // Only address, model, firmware and hostname are passed; the MAC and TSID expected in
            // the CSV are whatever TestDevices.Discovered fills in.
            var devices = new List<DiscoveredDevice> { TestDevices.Discovered("127.0.0.2", "DM-NVX-360", "6.1.0.123", "NVX-A") };
            string dir = Path.Combine(Path.GetTempPath(), "nvx-exports");
            Directory.CreateDirectory(dir);

            AutoDiscovery.WriteAddressBook(Path.Combine(dir, "a.xadr"), devices);
            AutoDiscovery.WriteXioCloudData(Path.Combine(dir, "x.csv"), devices);
            AutoDiscovery.WriteDeviceSummaryData(Path.Combine(dir, "s.txt"), devices);

            Assert.Contains("NVX-A=auto 127.0.0.2", File.ReadAllText(Path.Combine(dir, "a.xadr")));
            // The CSV is compared whole: header, one row, CRLF line ends, and the serial that
            // GetSerialFromTSID derives.
            Assert.Equal("MAC Address,Serial Number\r\n00.10.7f.12.34.56," + DiscoveredDevice.GetSerialFromTSID("0A1B2C3D") + "\r\n", File.ReadAllText(Path.Combine(dir, "x.csv")));
            var summary = File.ReadAllLines(Path.Combine(dir, "s.txt"));
            Assert.StartsWith("Hostname", summary[0]);
            // summary[0] holds the header and summary[2] the device.
            Assert.Contains("DM-NVX-360", summary[2]);
        }

        [Fact]
        public void ManualListResolvesAddressesAndNamesAndSkipsWhatDoesNotResolve()
        {
            var gv = GlobalVars.Instance;
            gv.ManualDevices.Clear();
            // A literal address, a name that resolves, a name under the reserved .invalid domain,
            // and text that is not a valid host name.
            foreach (var entry in new[] { "127.0.0.9", "localhost", "no-such-host.invalid", "bad name!" }) gv.ManualDevices.Add(entry);

            // .Result blocks until resolution ends; the list is cleared at once because
            // GlobalVars.Instance is shared.
            var list = gv.GetManualIpList().Result;
            gv.ManualDevices.Clear();

            // The literal comes back first; the All check shows the two unresolvable entries added
            // nothing, since anything they gave would also have to be loopback.
            Assert.Equal(IPAddress.Parse("127.0.0.9"), list[0]);
            Assert.Contains(IPAddress.Loopback, list.Skip(1));
            Assert.All(list, a => Assert.True(IPAddress.IsLoopback(a)));
        }

        [Fact]
        public void AddedDeviceReachesTheListOnceThroughTheUiContext()
        {
            var gv = GlobalVars.Instance;
            gv.uiContext = new SynchronizationContext();
            var device = TestDevices.Device("127.0.0.77");

            // Two separate models of one address; only one may end up in the list.
            gv.AddDiscoveredDevice(device);
            gv.AddDiscoveredDevice(TestDevices.Device("127.0.0.77"));

            Assert.True(TestDevices.WaitFor(() => gv.DiscoveredNvxDevices.Contains(device)));
            // The pause gives a late second add time to land before the count.
            Thread.Sleep(1200);
            // ToList takes a snapshot before Single counts the matches.
            Assert.Single(gv.DiscoveredNvxDevices.ToList(), d => d.IpAddress.Equals(IPAddress.Parse("127.0.0.77")));
            gv.uiContext.Send(_ => gv.DiscoveredNvxDevices.Remove(device), null);
        }
    }
}
