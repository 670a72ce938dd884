using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static NVXTool.Tests.TestDevices;

namespace NVXTool.Tests
{
    /// <summary>
    /// Each dialog's device call, made as its window makes it, read back from the stand-in's own state.
    /// </summary>
    public class DeviceSettingsTests
    {
        const string User = "admin", Pass = StandIn.Password;

        /// <summary>
        /// Writes Text under a fixed name in the temp folder, replacing any earlier file, and
        /// returns the full path.
        /// </summary>
        static string TempFile(string Name, string Text)
        {
            string path = Path.Combine(Path.GetTempPath(), Name);
            File.WriteAllText(path, Text);
            return path;
        }

        /// <summary>
        /// The Device subtree of StandIn's state for that address.
        /// </summary>
        static JToken Tree(string Address) => StandIn.State(Address)["Device"];

        /// <summary>
        /// Runs the openssl found on PATH; stderr is drained before WaitForExit so a full pipe
        /// cannot stall the child, and a failed run shows only through later asserts.
        /// </summary>
        static void Openssl(string Arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("openssl", Arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }

        [Fact]
        public async Task EdidIsUploadedAppliedDeletedAndDownloadedInBothFirmwareForms()
        {
            // As Manage EDID loads a file: listed under the name the file carries, then chosen for input 2.
            var v5 = StandIn.Device("127.0.0.2");
            // The file is named Wall5 but carries the name Lobby Wall, which is the name the list
            // must show.
            string file = TempFile("Wall5.cedid", "<edid name=\"Lobby Wall\"/>");
            Assert.True(await v5.SendEdid(User, Pass, file));
            // Contains compares against an Edid built from GetNameFromFile, so the match rests on
            // Edid equality.
            Assert.True(WaitFor(() => v5.HdmiInputs[0].EdidList.Contains(NvxDevice.Edid.CreateEdid(NvxDevice.Edid.GetNameFromFile(file), eNvxEdidType.Custom))));
            // Index 1 is zero-based: it targets the second input, read back as HdmiInputs[1].
            Assert.True(await v5.ApplyEdid(User, Pass, 1, NvxDevice.Edid.CreateEdid("Lobby Wall", eNvxEdidType.Custom)));
            // Read back by a model that has not seen the write's reply, as Manage EDID refreshes an AvioV2 device.
            var shown = StandIn.Device("127.0.0.2");
            shown.QueryPath(User, Pass, "EdidMgmnt");
            Assert.True(WaitFor(() => shown.HdmiInputs[1].EdidList.Any(e => e.Name == "Lobby Wall")));
            shown.QueryPath(User, Pass, "AvioV2");
            Assert.True(WaitFor(() => shown.HdmiInputs[1].CurrentEdid.Name == "Lobby Wall"));
            Assert.True(await v5.DeleteEdid(User, Pass, "Lobby Wall"));
            Assert.True(WaitFor(() => !v5.HdmiInputs[0].EdidList.Any(e => e.Name == "Lobby Wall")));

            var v4 = StandIn.Device("127.0.0.6");
            Assert.True(await v4.SendEdid(User, Pass, TempFile("Wall4.cedid", "<edid name=\"Wall4\"/>")));
            Assert.Equal("<edid name=\"Wall4\"/>", Encoding.UTF8.GetString(Convert.FromBase64String(
                (string)StandIn.State("127.0.0.6")["files"]["/Wall4.cedid"])));
            Assert.True(WaitFor(() => v4.HdmiInputs[0].EdidList.Any(e => e.Name == "Wall4")));
            Assert.True(await v4.DeleteEdid(User, Pass, "Wall4"));
            Assert.True(WaitFor(() => !v4.HdmiInputs[0].EdidList.Any(e => e.Name == "Wall4")));

            string sink = Path.Combine(Path.GetTempPath(), "sink.cedid");
            // The output's sink EDID is saved to a local file whose text must match exactly.
            Assert.True(await v5.DownloadOutputEdid(User, Pass, sink));
            Assert.Equal("<edid name=\"NVX-RX-A sink\"/>", File.ReadAllText(sink));
        }

        [Fact]
        public async Task HdcpCapabilityChosenForAPortShowsOnThatInput()
        {
            var device = StandIn.Device("127.0.0.2");
            // Port 0 maps to HdmiInputs[0]; the writing model must see the change, and so must a
            // fresh model after both queries.
            Assert.True(await device.SetHdcpCapability(User, Pass, 0, eNvxHdcpCapability.HDCP22));
            Assert.True(WaitFor(() => device.HdmiInputs[0].HdcpCapability == eNvxHdcpCapability.HDCP22));
            var shown = StandIn.Device("127.0.0.2");
            shown.QueryPath(User, Pass, "EdidMgmnt");
            shown.QueryPath(User, Pass, "AvioV2");
            Assert.True(WaitFor(() => shown.HdmiInputs[0].HdcpCapability == eNvxHdcpCapability.HDCP22));
        }

        [Fact]
        public async Task StreamStartsAndStops()
        {
            var device = StandIn.Device("127.0.0.3");
            Assert.True(await device.StartStream(User, Pass));
            // StandIn keeps IsEnabled as the strings true and false, hence the string casts.
            Assert.Equal("true", (string)Tree("127.0.0.3")["StreamTransmit"]["Config"]["IsEnabled"]);
            Assert.True(await device.StopStream(User, Pass));
            Assert.Equal("false", (string)Tree("127.0.0.3")["StreamTransmit"]["Config"]["IsEnabled"]);
        }

        [Fact]
        public async Task CertificatesLoadIntoEachStoreAreRemovedAndAWebServerChangeReboots()
        {
            var device = StandIn.Device("127.0.0.9");
            string pem = Path.Combine(Path.GetTempPath(), "lobby.pem"), pfx = Path.Combine(Path.GetTempPath(), "lobby.pfx");
            // A self-signed key pair valid for 30 days with CN lobby-cert; the pkcs12 bundle adds
            // the key under pfx-password.
            Openssl($"req -x509 -newkey rsa:2048 -nodes -keyout \"{pem}.key\" -out \"{pem}\" -days 30 -subj /CN=lobby-cert");
            Openssl($"pkcs12 -export -in \"{pem}\" -inkey \"{pem}.key\" -out \"{pfx}\" -passout pass:pfx-password");
            foreach (eNvxCertificateType store in Enum.GetValues(typeof(eNvxCertificateType)))
            {
                // Machine and WebServer stores get the pfx with its private key; every other store
                // gets the bare PEM.
                bool personal = store == eNvxCertificateType.Machine || store == eNvxCertificateType.WebServer;
                Assert.True(await device.UploadCertificate(User, Pass, personal ? pfx : pem, store, "pfx-password"));
                // Each upload must appear as entry 1 of its store, named from the certificate's
                // CN.
                Assert.Equal("lobby-cert", (string)Tree("127.0.0.9")["CertificateStore"][store.ToString()]["Certificates"]["1"]["Name"]);
            }
            // With -days 30, expiry falls on today plus 30 days in UTC; only the date part is
            // compared.
            Assert.True(WaitFor(() => device.CertificateStore.Root.Any(c => c.Expiration.Date == DateTime.UtcNow.AddDays(30).Date)));
            // Text that is not a certificate must make the upload return false.
            Assert.False(await device.UploadCertificate(User, Pass, TempFile("junk.cer", "certificate bytes"), eNvxCertificateType.Root, ""));

            var cert = Tree("127.0.0.9")["CertificateStore"]["Root"]["Certificates"]["1"];
            // Removal names the certificate and the Uuid read from StandIn's state; afterwards the
            // Root Certificates object must be empty.
            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'CertificateStore':{'Root':{'RemoveCertificate':{'Name':'lobby-cert','Uuid':'" + cert["Uuid"] + "'}}}}}"));
            Assert.False(((JObject)Tree("127.0.0.9")["CertificateStore"]["Root"]["Certificates"]).HasValues);

            device.RebootViaHttp(User, Pass);
            // RebootViaHttp is not awaited, so its effect is polled in StandIn's operations log.
            Assert.True(WaitFor(() => StandIn.State("127.0.0.9")["operations"].Any(o => (string)o == "Reboot")));

            // A device that went away after its login: the failed reboot is logged, and nothing escapes.
            var gone = Device("127.0.0.99");
            // gone comes from TestDevices.Device through the using static, not StandIn.Device;
            // setting HttpLoggedIn lets the call go ahead as if a session existed.
            gone.HttpLoggedIn = true;
            gone.RebootViaHttp(User, Pass);
            Assert.True(WaitFor(() => gone.ErrorLog.HasErrors));
        }

        [Fact]
        public async Task BackgroundImagesUploadFromFileAndBytesClearAndPreview()
        {
            var device = StandIn.Device("127.0.0.9");
            // QueryAll logs in and fills the model before any upload.
            Assert.True(await device.QueryAll(User, Pass));
            byte[] image = Encoding.ASCII.GetBytes("jpeg bytes");
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "lobby.jpg"), image);

            // Slots 3 and 4 show up as Image03 and Image04; slot 5 names a file that does not
            // exist, so it must fail.
            Assert.True(await Task.Run(() => device.UploadBackgroundImage(User, Pass, 3, Path.Combine(Path.GetTempPath(), "lobby.jpg"))));
            Assert.True(await Task.Run(() => device.UploadBackgroundImage(User, Pass, 4, "copy.jpg", image)));
            Assert.False(await Task.Run(() => device.UploadBackgroundImage(User, Pass, 5, Path.Combine(Path.GetTempPath(), "no-such.jpg"))));
            var state = StandIn.State("127.0.0.9");
            Assert.Equal("lobby.jpg", (string)state["Device"]["ImageMgmnt"]["LocalImages"]["Image03"]["Name"]);
            Assert.Equal("copy.jpg", (string)state["Device"]["ImageMgmnt"]["LocalImages"]["Image04"]["Name"]);
            Assert.Equal(image, Convert.FromBase64String((string)state["files"]["/copy.jpg"]));
            // The byte upload is seen as a request to /Device carrying an UploadImage part.
            Assert.Contains(state["requests"], r => ((string)r["path"]) == "/Device" && r["parts"]?["UploadImage"] != null);

            // LocalImages[3] must have a hash before the preview is asked for.
            Assert.True(WaitFor(() => device.ImageManagement.LocalImages[3].ImageHash != null));
            device.UpdateBackgroundPreview(eNvxBackgroundSource.Local, "lobby.jpg");
            // The preview counts as shown when its hash equals the SHA-256 of the uploaded bytes.
            Assert.True(WaitFor(() => device.BackgroundPreviewHash == StaticUtils.GetSha256(image)));

            Assert.True(await Task.Run(() => device.ClearBackgroundImage(User, Pass, 3)));
            // Clearing slot 3 removes the Image03 entry from the state altogether.
            Assert.Null(Tree("127.0.0.9")["ImageMgmnt"]["LocalImages"]["Image03"]);

            // A device that went away after its login: neither the clear nor the upload of bytes claims success.
            var gone = Device("127.0.0.99");
            gone.HttpLoggedIn = true;
            Assert.False(await Task.Run(() => gone.ClearBackgroundImage(User, Pass, 3)));
            Assert.False(await Task.Run(() => gone.UploadBackgroundImage(User, Pass, 4, "copy.jpg", image)));
        }

        [Fact]
        public async Task SubscriptionsDownloadToXmlUploadAndClear()
        {
            var device = StandIn.Device("127.0.0.2");
            // The subscription is put in place before QueryAll so the model starts with it.
            StandIn.Change("127.0.0.2", "{'XioSubscription':{'Subscriptions':{'abc':{'Position':1,'UniqueId':'abc','Address':'127.0.0.3'}}}}");
            Assert.True(await device.QueryAll(User, Pass));
            // A download of the changed subscription updates the receiver's one entry in place.
            StandIn.Change("127.0.0.2", "{'XioSubscription':{'Subscriptions':{'abc':{'Address':'127.0.0.4'}}}}");
            string file = Path.Combine(Path.GetTempPath(), "subs.xml");
            Assert.True(await device.DownloadSubscriptions(User, Pass, file));
            Assert.True(WaitFor(() => device.XioSubscriptions.Any(s => s.Address == "127.0.0.4")));
            Assert.Single(device.XioSubscriptions, s => s.UniqueId == "abc");
            // The XML names an element after the UniqueId, Unique-abc.
            Assert.Contains("<Unique-abc>", File.ReadAllText(file));
            // A folder that does not exist makes the download return false.
            Assert.False(await device.DownloadSubscriptions(User, Pass, Path.Combine(Path.GetTempPath(), "no-such-folder", "subs.xml")));

            await device.UploadSubscriptions(User, Pass, JObject.Parse("{'Device':{'XioSubscription':{'Subscriptions':{'def':{'Position':1,'UniqueId':'def'}}}}}"));
            var subs = (JObject)Tree("127.0.0.2")["XioSubscription"]["Subscriptions"];
            // The upload replaces the set: only def remains and abc is gone.
            Assert.Equal(new[] { "def" }, subs.Properties().Select(p => p.Name));

            Assert.True(await device.ClearSubscriptions(User, Pass));
            Assert.False(Tree("127.0.0.2")["XioSubscription"]["Subscriptions"].HasValues);
        }

        [Fact]
        public async Task GlobalIgmpMovesEveryV2DeviceToV3AndTheyReboot()
        {
            var devices = new[] { StandIn.Device("127.0.0.8"), StandIn.Device("127.0.0.9") };
            // QueryAll reads each device's IGMP version, which the v2 filter that follows depends
            // on.
            foreach (var d in devices) Assert.True(await d.QueryAll(User, Pass));

            // As Global IGMP's Set v3: only the v2 devices are sent the change; the counts re-read the list.
            foreach (var d in devices.Where(a => a.IgmpVersion == eNvxIgmpVersion.v2)) d.HttpSetIgmp(User, Pass, eNvxIgmpVersion.v3);
            // HttpSetIgmp is not awaited, so this wait reads the versions back from the models.
            Assert.True(WaitFor(() => devices.Count(a => a.IgmpVersion == eNvxIgmpVersion.v3) == 2));
            // Both addresses must have logged a Reboot operation.
            Assert.All(new[] { "127.0.0.8", "127.0.0.9" }, a => Assert.Contains("Reboot", StandIn.State(a)["operations"].Select(o => (string)o)));

            var gone = Device("127.0.0.99");
            gone.HttpLoggedIn = true;
            gone.HttpSetIgmp(User, Pass, eNvxIgmpVersion.v3);
            Assert.True(WaitFor(() => gone.ErrorLog.HasErrors));
        }

        [Fact]
        public async Task PasswordIsPatchedAndItsResultArrives()
        {
            var device = StandIn.Device("127.0.0.11");
            Assert.True(await device.AuthenticateHttps(User, Pass));
            NvxDevice.ActionResultEventArgs result = null;
            // The filter keeps only the result for path Device.Users.User.admin.
            device.OnActionResult += (s, e) => { if (e.Path == "Device.Users.User." + User) result = e; };
            // Not awaited here, so the result is waited for; further down the call is awaited and
            // ErrorLog is checked at once.
            device.HttpSetPassword(User, Pass, "n3w-Passw0rd");
            Assert.True(WaitFor(() => result != null));
            Assert.Equal("n3w-Passw0rd", (string)StandIn.State("127.0.0.11")["conf"]["password"]);

            var gone = Device("127.0.0.99");
            gone.HttpLoggedIn = true;
            await gone.HttpSetPassword(User, Pass, "n3w-Passw0rd");
            Assert.True(gone.ErrorLog.HasErrors);
        }

        [Fact]
        public async Task FirstAdminAccountIsCreatedAndARefusedReplyEndsTheResends()
        {
            var refused = StandIn.Device("127.0.0.10");
            // Empty credentials are refused; after 1.5 seconds exactly five requests to
            // /Device/Authentication must have been made.
            refused.HttpSetInitialPassword("", "");
            await Task.Delay(1500);
            Assert.Equal(5, StandIn.State("127.0.0.10")["requests"].Count(r => (string)r["path"] == "/Device/Authentication"));

            // A fresh model completes the setup: StandIn's new flag must be cleared, the username
            // stored, and the model logged in.
            var device = StandIn.Device("127.0.0.10");
            device.HttpSetInitialPassword("installer", "F1rst-Passw0rd");
            Assert.True(WaitFor(() => device.HttpLoggedIn));
            var state = StandIn.State("127.0.0.10");
            Assert.False((bool)state["new"]);
            Assert.Equal("installer", (string)state["conf"]["username"]);
        }

        [Fact]
        public async Task RebootRaisesOnRebootAndRestoreReachesTheDevice()
        {
            var device = StandIn.Device("127.0.0.7");
            Assert.True(await device.AuthenticateHttps(User, Pass));
            bool rebooted = false;
            device.OnReboot += (s, e) => rebooted = true;
            // Reboot is not awaited; the test waits for OnReboot to fire.
            device.Reboot(User, Pass);
            Assert.True(WaitFor(() => rebooted));
            // The reboot ended the session: that call fails and the next one logs in again.
            Assert.False(await device.QueryAll(User, Pass));
            Assert.True(await device.QueryAll(User, Pass));

            // As the Reboot/Restore dialog calls it: on a logged-in device, with no credentials.
            device.RestoreViaHttp("", "");
            Assert.True(WaitFor(() => StandIn.State("127.0.0.7")["operations"].Any(o => (string)o == "Restore")));
            Assert.True(WaitFor(() => !device.HttpLoggedIn));
        }

        [Fact]
        public async Task IpTableEntriesAreRemovedAndAddedThenReRead()
        {
            var device = StandIn.Device("127.0.0.8");
            Assert.True(await device.QueryIpTable(User, Pass));
            Assert.True(WaitFor(() => device.IpTable.Count == 1));

            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'IpTable':{'RemoveEntries':[{'Address':'127.0.0.1','IpId':'3'}]}}}"));
            await device.HttpSetObject(User, Pass, JObject.Parse("{'Device':{'IpTable':{'AddEntries':[{'Address':'127.0.0.20','IpId':'1A'}]}}}"));
            Assert.True(await device.QueryIpTable(User, Pass));
            Assert.True(WaitFor(() => device.IpTable.Count == 1 && device.IpTable[0].Address == "127.0.0.20"));
        }

        [Fact]
        public async Task EthernetSettingsAreAppliedAndReRead()
        {
            var device = StandIn.Device("127.0.0.8");
            var adapter = JObject.Parse("{'IPv4':{'IsDhcpEnabled':false,'StaticAddresses':[{'Address':'127.0.0.8','SubnetMask':'255.255.0.0'}],'StaticDefaultGateway':'127.0.0.1','StaticDns':['127.0.0.53','']}}");
            // Adapters is an array holding the single IPv4 adapter, sent together with the new
            // host name.
            var body = new JObject { ["Device"] = new JObject { ["Ethernet"] = new JObject { ["Adapters"] = new JArray(adapter), ["HostName"] = "NVX-TX-RENAMED" } } };
            Assert.True(await device.HttpSetObject(User, Pass, body));

            // QueryEthernet is not awaited, so the new mask and host name are polled.
            device.QueryEthernet(User, Pass);
            Assert.True(WaitFor(() => device.StaticAddresses.SubnetMask == "255.255.0.0" && device.Hostname == "NVX-TX-RENAMED"));
            Assert.Equal("127.0.0.53", device.StaticDns[0]);
        }

        [Fact]
        public async Task PreviewImagesAreFetchedAndSavedToAFolderWhileSavingIsOn()
        {
            var device = StandIn.Device("127.0.0.7");
            // Image1 and Image3 both point at /preview/1.jpg and no Image2 is listed, so
            // GetImageData(2) must return null.
            StandIn.Change("127.0.0.7", "{'Preview':{'IsPreviewOutputEnabled':true,'ImageList':{'Image1':{'Url':'/preview/1.jpg'},'Image3':{'Url':'/preview/1.jpg'}}}}");
            Assert.True(await device.QueryAll(User, Pass));
            Assert.True(WaitFor(() => device.Preview.IsPreviewOutputEnabled));

            var image = await device.GetImageData(1);
            Assert.Equal("NVX-RX-F preview 1", Encoding.ASCII.GetString(image.ToArray()));
            Assert.Null(await device.GetImageData(2));

            // As the row menu's Save Preview turns saving on, then off.
            string dir = Path.Combine(Path.GetTempPath(), "nvx-previews");
            Directory.CreateDirectory(dir);
            // The folder is set before saving is switched on, and cleared before it is switched
            // off.
            device.SavePreviewPath = dir;
            device.SavePreviewEnabled = true;
            // Saved files are named from the host name plus _Preview_ and must not be empty.
            Assert.True(WaitFor(() => Directory.GetFiles(dir, device.Hostname + "_Preview_*.jpg").Any(f => new FileInfo(f).Length > 0)));
            device.SavePreviewPath = string.Empty;
            device.SavePreviewEnabled = false;
            await Task.Delay(500);
            Assert.Equal("NVX-RX-F preview 1", File.ReadAllText(Directory.GetFiles(dir)[0]));
            // After the files are deleted, 1.6 seconds with an empty folder shows that no save
            // happens once saving is off.
            foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
            await Task.Delay(1600);
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
