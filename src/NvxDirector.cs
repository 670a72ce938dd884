/*
 * Talks to a director over HTTPS through one HttpClient whose handler keeps the login cookies.
 * Each query first logs in with AuthenticateHttps if HttpLoggedIn is false. It then GETs a /Device
 * section and passes the JSON to ParseHttpResponse, which sets LogManifest or rebuilds Domains. A
 * non-success reply clears HttpLoggedIn, as WebSocketDisconnect does, so the next call logs in
 * again. The network methods add exceptions to ErrorLog rather than throwing them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    /// <summary>
    /// A director unit found by discovery. It is reached over HTTPS the way a device is: a login
    /// on /userlogin.html, then JSON under /Device (its log manifest and its domains).
    /// </summary>
    public class NvxDirector : DiscoveredDevice, IErrorLog
    {
        /// <summary>
        /// One domain from a director report: the report's property name becomes ID, and its JSON
        /// value is kept whole as Settings.
        /// </summary>
        public class Domain
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public JObject Settings { get; set; }

            /// <summary>
            /// Writes the domain as XML, with the address of the director that holds it.
            /// </summary>
            public void WriteXml(string Path, string IpAddress)
            {
                // Copies Settings so the added keys leave the stored object unchanged. ID, Name
                // and DirectorAddress overwrite any keys of the same name.
                JObject Content = new JObject(Settings ?? new JObject()) { ["ID"] = ID, ["Name"] = Name, ["DirectorAddress"] = IpAddress };
                // Everything is wrapped under one "Domain" property because Json.NET's XML
                // conversion needs a single root element.
                XDocument Xml = JsonConvert.DeserializeXNode(new JObject { ["Domain"] = Content }.ToString());
                File.WriteAllText(Path, Xml.ToString());
            }
        }

        /// <summary>
        /// The cookie container holds the session cookie from login for every later request.
        /// WebSocketDisconnect expires its cookies.
        /// </summary>
        private readonly HttpClientHandler Handler = new HttpClientHandler() { CookieContainer = new CookieContainer() };
        private readonly HttpClient HttpClient;

        public ErrorLogger ErrorLog { get; } = new ErrorLogger();

        public string Username { get { return _Username; } set { SetValue(ref _Username, value); } }
        /// <summary>
        /// Starts from the program-wide user name and is replaced only after a successful login.
        /// </summary>
        private string _Username = GlobalVars.Instance.Username;

        public bool HttpLoggedIn { get { return _HttpLoggedIn; } set { SetValue(ref _HttpLoggedIn, value); } }
        private bool _HttpLoggedIn;

        public JObject LogManifest { get { return _LogManifest; } set { SetValue(ref _LogManifest, value); } }
        private JObject _LogManifest;

        public ObservableCollection<Domain> Domains { get; } = new ObservableCollection<Domain>();

        public NvxDirector(DiscoveredDevice Device) : base(Device)
        {
            // Server certificate checks are handed to the static NvxDevice.ServerVerification.
            Handler.ServerCertificateCustomValidationCallback = (Request, Certificate, Chain, Errors) => NvxDevice.ServerVerification(Request, Certificate, Chain, Errors);
            HttpClient = new HttpClient(Handler);
        }

        public async Task<bool> AuthenticateHttps(string Username, string Password)
        {
            try
            {
                string Url = String.Format("https://{0}/userlogin.html", this.IpAddress);
                var Form = new FormUrlEncodedContent(new Dictionary<string, string> { { "login", Username }, { "passwd", Password } });
                using (HttpResponseMessage Response = await HttpClient.PostAsync(Url, Form))
                {
                    // HttpClient follows redirects, so RequestUri is the final address. A success
                    // status that lands on createUser.html counts as a failed login.
                    HttpLoggedIn = Response.IsSuccessStatusCode && !Response.RequestMessage.RequestUri.LocalPath.EndsWith("createUser.html", StringComparison.InvariantCultureIgnoreCase);
                    if (HttpLoggedIn)
                    {
                        this.Username = Username;
                    }
                    else if (!HttpLoggedIn)
                    {
                        // The note carries the status as number and reason, e.g. "401
                        // Unauthorized".
                        ErrorLog.Add(new ArgumentException("HTTP Authentication Error"), ((int)Response.StatusCode).ToString() + " " + Response.ReasonPhrase);
                    }
                }
            }
            catch (Exception Ex)
            {
                // Any exception leaves the director marked logged out, and the method returns that
                // flag.
                HttpLoggedIn = false;
                ErrorLog.Add(Ex, "HTTP Authentication Error");
            }
            return HttpLoggedIn;
        }

        public Task GetLogManifest(string Username, string Password)
        {
            return Query(Username, Password, "Logs");
        }

        /// <summary>
        /// Saves one log the manifest lists, by its path on the director, to Destination.
        /// </summary>
        public async Task<bool> DownloadLog(string Username, string Password, string LogPath, string Destination)
        {
            if (!HttpLoggedIn && !await AuthenticateHttps(Username, Password))
            {
                return false;
            }
            try
            {
                using (HttpResponseMessage Response = await HttpClient.GetAsync(String.Format("https://{0}{1}", this.IpAddress, LogPath)))
                {
                    // A non-success status returns false with no ErrorLog entry and leaves
                    // HttpLoggedIn as it was.
                    if (Response.IsSuccessStatusCode)
                    {
                        File.WriteAllBytes(Destination, await Response.Content.ReadAsByteArrayAsync());
                        return true;
                    }
                }
            }
            catch (Exception Ex)
            {
                ErrorLog.Add(Ex, "HTTP Log Download Error");
            }
            return false;
        }

        /// <summary>
        /// Callers cannot await this, so results appear only through the Domains collection. Query
        /// catches its own exceptions.
        /// </summary>
        public async void GetDomains(string Username, string Password)
        {
            await Query(Username, Password, "Domains");
        }

        private async Task Query(string Username, string Password, string Section)
        {
            if (!HttpLoggedIn && !await AuthenticateHttps(Username, Password))
            {
                return;
            }
            try
            {
                using (HttpResponseMessage Response = await HttpClient.GetAsync(String.Format("https://{0}/Device/{1}", this.IpAddress, Section)))
                {
                    // A non-success reply marks the session lost, so the next query logs in again.
                    HttpLoggedIn = Response.IsSuccessStatusCode;
                    if (HttpLoggedIn)
                    {
                        // A body that is not a JSON object makes JObject.Parse throw, and the
                        // exception goes to ErrorLog.
                        ParseHttpResponse(JObject.Parse(await Response.Content.ReadAsStringAsync()));
                    }
                }
            }
            catch (Exception Ex)
            {
                ErrorLog.Add(Ex, "HTTP Query Error");
            }
        }

        /// <summary>
        /// Applies a director report; null, sent when the director list is torn down, does nothing.
        /// </summary>
        public void ParseHttpResponse(JObject Response)
        {
            // Each section is applied only when present as an object, so a Domains report leaves
            // LogManifest untouched and the reverse.
            if (Response?["Device"]?["Logs"] is JObject Logs)
            {
                LogManifest = Logs;
            }
            if (Response?["Device"]?["Domains"] is JObject NewDomains)
            {
                // Clearing and refilling happen under a lock on the collection, so code that takes
                // the same lock never sees Domains half rebuilt.
                lock (Domains)
                {
                    Domains.Clear();
                    foreach (JProperty D in NewDomains.Properties())
                    {
                        // Example: {"Device":{"Domains":{"7":{"Name":"Lobby"}}}} gives one Domain
                        // with ID "7" and Name "Lobby". Without a Name the ID is used, and a
                        // non-object value leaves Settings null.
                        Domains.Add(new Domain() { ID = D.Name, Name = D.Value["Name"]?.ToString() ?? D.Name, Settings = D.Value as JObject });
                    }
                }
            }
        }

        /// <summary>
        /// Ends the session: its cookies are dropped and the next call logs in again.
        /// </summary>
        public void WebSocketDisconnect()
        {
            foreach (Cookie Item in Handler.CookieContainer.GetCookies(new Uri(String.Format("https://{0}", this.IpAddress))))
            {
                Item.Expired = true;
            }
            HttpLoggedIn = false;
        }
    }
}
