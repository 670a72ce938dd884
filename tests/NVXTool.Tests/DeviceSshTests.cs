/*
 * Exercises the device jobs that go through the SSH console (a multicast address edit, a restore
 * and the first-boot account dialogue) against devices served by StandIn's Python process, and
 * also builds a firmware bundle to check PufManager. Each device test gets its NvxDevice from
 * StandIn.Device, which starts the shared server on first use. The SSH calls here are not awaited,
 * so results are polled with WaitFor, either on the model or on StandIn.State for the same
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static NVXTool.Tests.TestDevices;

namespace NVXTool.Tests
{
    /// <summary>
    /// The jobs that reach a device's console over SSH, against the stand-in's console.
    /// </summary>
    public class DeviceSshTests
    {
        /// <summary>
        /// Pass is StandIn.Password, the password Start gives every configured device, so these
        /// logins match the server's accounts.
        /// </summary>
        const string User = "admin", Pass = StandIn.Password;

        /// <summary>
        /// Reads the "operations" array that StandIn reports for one address; each call makes a new
        /// HTTP request, so polling it inside WaitFor sees entries added later.
        /// </summary>
        static IEnumerable<string> Operations(string Address) => StandIn.State(Address)["operations"].Select(o => (string)o);

        [Fact]
        public async Task MulticastAddressEditIsSentOverSshAndTheModelRefreshes()
        {
            var tx = StandIn.Device("127.0.0.14");
            Assert.True(await tx.QueryAll(User, Pass));
            Assert.True(WaitFor(() => tx.NvxMode == eNvxMode.Transmitter));

            // The commands the grid's "Multicast IP" edit sends.
            tx.SendSshCommands(User, Pass, new List<string> { "setserialjoin 0 4 239.8.8.8", "CMDDELAY=1000", "getserialjoin 0 4", "getserialjoin 3 4" },
                false, "DiscoveredDevicesGrid_OnCellEditEnding");

            // Allows 20 s instead of WaitFor's 5 s default, leaving room for the 1000 ms CMDDELAY
            // and the two getserialjoin reads that refresh the model.
            Assert.True(WaitFor(() => tx.PrimaryMulticastIp?.ToString() == "239.8.8.8", 20000));
            Assert.Equal("239.8.8.8", (string)StandIn.State("127.0.0.14")["Device"]["StreamTransmit"]["Streams"][0]["MulticastAddress"]);
            // The expected MAC comes from StaticUtils.GetMulticastMac on the same address, so the
            // test checks consistency rather than a fixed MAC.
            Assert.Equal(StaticUtils.GetMulticastMac(System.Net.IPAddress.Parse("239.8.8.8")), tx.PrimaryMulticastMac);
        }

        [Fact]
        public void RestoreSendsTheModelsCommandOverSsh()
        {
            var device = StandIn.Device("127.0.0.14");
            device.RestoreViaSsh(User, Pass);
            // The restore is checked only through the command text the server records in the
            // device's operations list.
            Assert.True(WaitFor(() => Operations("127.0.0.14").Contains("Restore all sdcard"), 20000));
        }

        [Fact]
        public void FirstBootAccountIsCreatedThroughTheConsoleDialogue()
        {
            var device = StandIn.Device("127.0.0.13");
            // A password the device refuses: it asks again until the program stops answering,
            // and the console is free for the next attempt.
            device.SshSetInitialPassword("installer", "short");
            // The one-second pause gives the refused attempt time to stop before the second
            // attempt opens its own session.
            System.Threading.Thread.Sleep(1000);
            device.SshSetInitialPassword("installer", "F1rst-Passw0rd");

            Assert.True(WaitFor(() => device.HttpLoggedIn, 30000));
            var state = StandIn.State("127.0.0.13");
            Assert.False((bool)state["new"]);
            Assert.Equal("F1rst-Passw0rd", (string)state["conf"]["password"]);
        }

        [Fact]
        public void FirmwareBundleGivesEachModelItsZipAndCleansUp()
        {
            // The .puf is built as a zip of per-model zips, each holding a ~info.ini whose TARGETS
            // line lists models, so ContainsDevice must find "DM-NVX-351" inside "DM-NVX-350,
            // DM-NVX-351".
            string puf = Path.Combine(Path.GetTempPath(), "bundle.puf");
            File.Delete(puf);
            using (var bundle = ZipFile.Open(puf, ZipArchiveMode.Create))
            {
                foreach (var (name, targets) in new[] { ("DM-NVX-35x_6.1.zip", "DM-NVX-350, DM-NVX-351"), ("DM-NVX-E30_6.1.zip", "DM-NVX-E30") })
                {
                    using (var inner = new ZipArchive(bundle.CreateEntry(name).Open(), ZipArchiveMode.Create))
                    using (var ini = new StreamWriter(inner.CreateEntry("~info.ini").Open(), Encoding.ASCII))
                    {
                        ini.Write($"VERSION=6.1.0.100\r\nTARGETS={targets}\r\n");
                    }
                }
            }

            string zip;
            using (var manager = new PufManager(puf))
            {
                Assert.True(manager.ContainsDevice("DM-NVX-351"));
                Assert.False(manager.ContainsDevice("DM-NVX-360"));
                zip = manager.GetFirmwareZip("DM-NVX-E30");
                Assert.Equal("DM-NVX-E30_6.1.zip", Path.GetFileName(zip));
            }
            // The zip handed out by GetFirmwareZip must no longer exist once the manager is
            // disposed.
            Assert.False(File.Exists(zip));
        }
    }
}
