using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using static NVXTool.Tests.TestDevices;

namespace NVXTool.Tests
{
    /// <summary>
    /// The director utilities' jobs, called as the window calls them (the licence hides the window itself).
    /// </summary>
    public class DirectorTests
    {
        /// <summary>
        /// AllowedCerts is set before the director is built, matching what StandIn.Device does for
        /// ordinary devices.
        /// </summary>
        static NvxDirector Director()
        {
            StandIn.Start();
            GlobalVars.Instance.AllowedCerts = CertType.SelfSigned;
            return new NvxDirector(Discovered("127.0.0.12", "DM-NVX-DIR-80", "2.1.0.5", "DIR-J"));
        }

        [Fact]
        public async Task LoginFetchesTheLogManifestAndEachLogItListsIsSaved()
        {
            var director = Director();
            // AuthenticateHttps must succeed first; director.Username is then reused for the
            // manifest and downloads.
            Assert.True(await director.AuthenticateHttps("admin", StandIn.Password));
            await director.GetLogManifest(director.Username, StandIn.Password);

            // As the Logs button saves them, each under the last part of its path.
            string dir = Path.Combine(Path.GetTempPath(), "nvx-logs");
            Directory.CreateDirectory(dir);
            // The manifest lists the two paths in Start's 'Logs' tree, '/logs/messages.log' and
            // '/logs/audit.log', and the server's audit file holds "<hostname> audit", hence
            // "DIR-J audit".
            foreach (string log in director.LogManifest["Files"])
            {
                Assert.True(await director.DownloadLog(director.Username, StandIn.Password, log, Path.Combine(dir, Path.GetFileName(log))));
            }
            Assert.Equal("DIR-J audit", File.ReadAllText(Path.Combine(dir, "audit.log")));
        }

        [Fact]
        public void DomainsAreFetchedAndWrittenOneXmlFileEach()
        {
            var director = Director();
            director.GetDomains("admin", StandIn.Password);
            // GetDomains is not awaited, so the count is polled; the two domains are the tree's
            // entries keyed '0' and '4'.
            Assert.True(WaitFor(() => director.Domains.Count == 2));

            string dir = Path.Combine(Path.GetTempPath(), "nvx-domains");
            Directory.CreateDirectory(dir);
            foreach (var domain in director.Domains)
            {
                // The name the window builds, with characters Windows forbids made '_'.
                string name = $"{director.Hostname}_Domain{int.Parse(domain.ID) + 1:D3}_{domain.Name}.xml".Replace('/', '_');
                domain.WriteXml(Path.Combine(dir, name), director.IpAddress.ToString());
            }

            var lobby = XDocument.Load(Path.Combine(dir, "DIR-J_Domain001_Lobby.xml")).Root;
            Assert.Equal("Lobby", lobby.Element("Name").Value);
            Assert.Equal("127.0.0.12", lobby.Element("DirectorAddress").Value);
            Assert.True(File.Exists(Path.Combine(dir, "DIR-J_Domain005_Board_Room.xml")));
        }

        [Fact]
        public async Task FailedLoginIsRecordedInTheErrorLog()
        {
            var director = Director();
            Assert.False(await director.AuthenticateHttps("admin", "wrong"));

            Assert.True(director.ErrorLog.HasErrors);
            // The last ErrorLog entry's Note carries the HTTP status line of the refused request.
            Assert.Equal("403 Forbidden", director.ErrorLog.ErrorList.Last().Note);
        }
    }
}
