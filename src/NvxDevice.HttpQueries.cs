/*
 * Talks to the device's HTTPS REST interface. Query methods GET a branch of the /Device tree.
 * Setting methods PUT or POST JSON, or multipart EDID files. Download methods save a reply to
 * disk. Each request method first logs in when HttpLoggedIn is false, and a reply that fails its
 * status check sets HttpLoggedIn back to false so the next call logs in again. Parsed replies are
 * not applied here but handed to RxQueue through ParseHttpResponse, while ParseOutputRx is a
 * separate step that copies output-port values from a reply into HdmiOutput objects.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        #region Parser

        #region Parser Interface

        /// <summary>
        /// Doesn't read the reply itself: the object is added to RxQueue for later processing, so
        /// callers go on without waiting for parsing. An exception raised by TryAdd is caught here
        /// and goes no further.
        /// </summary>
        public void ParseHttpResponse(JObject Response)
        {
            try
            {
                RxQueue.TryAdd(Response);
            }
            catch (Exception ex)
            {
                string dbgMsg = ex.Message;
            }
        }

        /// <summary>
        /// Text entry point for replies. It parses with the same JsonLoadSettings the stream
        /// readers below use. Text that isn't a JSON object makes Parse throw, the empty catch ends
        /// the call, and nothing is queued.
        /// </summary>
        public void ParseHttpResponse(string Response)
        {
            try
            {
                JObject jsonObj = JObject.Parse(Response, JsonLoadSettings);
                this.ParseHttpResponse(jsonObj);
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        #region Parser Header

        /// <summary>
        /// Copies EDID, HDCP and port-state values from the Device.AudioVideoInputOutput.Outputs
        /// array into HdmiOutputs, pairing the nth JSON output with HdmiOutputs[n]. A value that is
        /// missing or doesn't parse leaves the matching property unchanged. Returns true only
        /// through one of the early exits tied to the total token count, and false otherwise.
        /// </summary>
        bool ParseOutputRx(JObject Json, ObservableCollection<HdmiOutput> HdmiOutputs)
        {
            var checkJson = Json.Descendants();

            // Descendants walks the whole reply, so this count covers every nested property and
            // value, not just one output. It is computed once and compared with fixed totals
            // below.
            int JsonCount = Json.Descendants().Count();

            // The null-conditional chain yields null when any level is missing or when Outputs
            // isn't an array. The method then returns false without touching HdmiOutputs.
            JArray outputs = Json["Device"]?["AudioVideoInputOutput"]?["Outputs"] as JArray;
            if (outputs != null)
            {
                // Position in HdmiOutputs. It advances only at the end of the loop body, after
                // every field of the current output has been tried.
                int index = 0;
                foreach (JObject o in outputs)
                {
                    // HdmiOutputs must hold an entry for every output the loop reaches; the
                    // collection indexer throws ArgumentOutOfRangeException when index is past its
                    // end.
                    HdmiOutput hdmiOut = HdmiOutputs[index];

                    // Only the first port of each output is read; every lookup below goes through
                    // Ports[0]. A missing ManufacturerString or PrefTimingString keeps the old
                    // value through the ?? fallback.
                    JObject EdidObject = o["Ports"]?[0]?["DownstreamEdid"] as JObject;
                    if (EdidObject != null)
                    {
                        hdmiOut.EdidManufacturer = EdidObject["ManufacturerString"]?.ToString() ?? hdmiOut.EdidManufacturer;
                        hdmiOut.EdidPreferredTiming = EdidObject["PrefTimingString"]?.ToString() ?? hdmiOut.EdidPreferredTiming;
                        // With a token count of exactly 14, the method returns true as soon as the
                        // first output carrying a DownstreamEdid object has its two EDID strings
                        // applied. The HDCP and port fields, and any later outputs, are then not
                        // read.
                        if (JsonCount == 14) return true;
                    }

                    JObject HdmiObj = o["Ports"]?[0]?["Hdmi"] as JObject;
                    if (HdmiObj != null)
                    {
                        eNvxHdcpStatus hdcp;
                        // HdcpState must match an eNvxHdcpStatus member name, matched
                        // case-sensitively by this overload, or a numeric value, which
                        // Enum.TryParse also accepts. Any other text, or a missing field giving
                        // null, leaves HdcpStatus as it was.
                        if (Enum.TryParse(HdmiObj["HdcpState"]?.ToString(), out hdcp))
                        {
                            hdmiOut.HdcpStatus = hdcp;
                            if (JsonCount == 14) return true;
                        }
                    }

                    // Connection
                    if (bool.TryParse(o["Ports"]?[0]?["IsSinkConnected"]?.ToString(), out bool sinkState)) {hdmiOut.HotPlugDetected = sinkState;if (JsonCount == 12)return true;}
                    // These four fields follow the same pattern as IsSinkConnected above: each is
                    // applied only when it parses. A JSON true becomes the text True through
                    // ToString, which bool.TryParse accepts. The int fields need whole numbers, so
                    // a value such as 59.94 for FramesPerSecond leaves FrameRate unchanged. With a
                    // token count of exactly 12, the first field that is applied returns true.
                    if (bool.TryParse(o["Ports"]?[0]?["IsInterlacedDetected"]?.ToString(), out bool interlacedState)) { hdmiOut.Interlaced = interlacedState; if (JsonCount == 12) return true; }
                    if (int.TryParse(o["Ports"]?[0]?["HorizontalResolution"]?.ToString(), out int hres)) { hdmiOut.HorizontalPixels = hres; if (JsonCount == 12) return true; }
                    if (int.TryParse(o["Ports"]?[0]?["VerticalResolution"]?.ToString(), out int vres)) { hdmiOut.VerticalPixels = vres; if (JsonCount == 12) return true; }
                    if (int.TryParse(o["Ports"]?[0]?["FramesPerSecond"]?.ToString(), out int frames)) { hdmiOut.FrameRate = frames; if (JsonCount == 12) return true; }

                    // With a count of 12, the loop also stops after the first output even when
                    // none of its fields parsed, so in that case only HdmiOutputs[0] can change.
                    if (JsonCount == 12) return true;
                    index++;
                }
            }
            return false;
        }



        #endregion


        #endregion

        #region Http

        #region Keep Alive
        /// <summary>
        /// Expects its state argument to be a Tuple&lt;string, string&gt; carrying the username and
        /// password; anything else, including null, does nothing. DeviceSpecific is queried only
        /// while HttpLoggedIn is true, so this never starts a fresh login. Because QueryPath is
        /// async void, the call doesn't wait for the reply.
        /// </summary>
        public void HttpKeepAlive(object O)
        {
            Tuple<string, string> tuple = O as Tuple<string, string>;
            if (tuple != null)
            {
                if (HttpLoggedIn)
                    this.QueryPath(tuple.Item1, tuple.Item2, "DeviceSpecific");
            }
        }

        /// <summary>
        /// Restarts IdleTimer with a random delay in whole seconds, converted to milliseconds.
        /// Random.Next excludes its upper bound, so with IdleTimerMin 30 and IdleTimerMax 60 the
        /// delay is one of 30000, 31000, ... 59000 ms. IdleRandom is reached through the type name,
        /// so one generator serves every NvxDevice. Nothing happens while IdleTimer is null.
        /// </summary>
        void ResetIdleTimer()
        {
            this.IdleTimer?.Change(NvxDevice.IdleRandom.Next(IdleTimerMin, IdleTimerMax) * 1000, 0);
        }
        #endregion


        #region Queries

        /// <summary>
        /// Fetches the whole /Device tree and returns HttpLoggedIn. That is false when login fails
        /// or the status isn't 200. After a caught exception it is whatever it was at that moment,
        /// which can be true even though the query failed.
        /// </summary>
        public async Task<bool> QueryAll(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                // AuthenticateHttps is expected to set HttpLoggedIn; if it is still false here, no
                // request is sent. The same check follows the login step in every request method
                // below.
                if (!HttpLoggedIn) return HttpLoggedIn;
                string uri = string.Format("https://{0}/Device", IpAddress);
                using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    // Only 200 counts as success here and in the other query, download and JSON
                    // POST methods. Any other status, including other 2xx codes, clears
                    // HttpLoggedIn so the next call authenticates again.
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        // A successful full read empties ErrorLog, so errors logged earlier by any
                        // method are dropped once the complete tree has been fetched again.
                        ErrorLog.Clear();
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                // JObject.Load reads one object from the body. A body that isn't a
                                // JSON object throws into the catch below, after ErrorLog was
                                // cleared and HttpLoggedIn set to true.
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }

                        // When FirmwareVersionNotSupported is set, the SSH command list runs in
                        // addition to the HTTP read. Its result isn't used, so it doesn't change
                        // the return value.
                        if (FirmwareVersionNotSupported)
                            this.SendSshCommands(Username, Password, SecondaryAudioCommandList, true, "QueryAll");

                        // LastUpdated is stamped in local time and only on this success path,
                        // after parsing and the SSH step.
                        LastUpdated = DateTime.Now;
                        return HttpLoggedIn;
                    }
                    else
                    {
                        HttpLoggedIn = false;
                        return HttpLoggedIn;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported twice: through the OnError event, if anything subscribes,
                // and in ErrorLog.
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Query All Error"));
                ErrorLog.Add(ex, "HTTP Query All Error");
                return HttpLoggedIn;
            }

        }

        public async void QueryPath(string Username, string Password, string Path)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                if (!HttpLoggedIn) return;
                string uri = string.Format("https://{0}/Device/{1}", IpAddress, Path);

                using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                        return;
                    }
                    else
                    {
                        HttpLoggedIn = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, string.Format("HTTP Query Path Error ({0})", Path)));
                ErrorLog.Add(ex, string.Format("HTTP Query Path Error ({0})", Path));
            }
        }

        /// <summary>
        /// Same flow as QueryPath, with the path fixed to Ethernet and its own error label.
        /// </summary>
        public async void QueryEthernet(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                if (!HttpLoggedIn) return;
                string uri = string.Format("https://{0}/Device/Ethernet", IpAddress);

                using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                        return;
                    }
                    else
                    {
                        HttpLoggedIn = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Query Ethernet Error"));
                ErrorLog.Add(ex, "HTTP Query Ethernet Error");
            }
        }


        /// <summary>
        /// Awaitable form of the same flow for /Device/IpTable. Callers can await the reply and
        /// read HttpLoggedIn as the result.
        /// </summary>
        public async Task<bool> QueryIpTable(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                string uri = string.Format("https://{0}/Device/IpTable", IpAddress);

                using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                        return HttpLoggedIn;
                    }
                    else
                    {
                        HttpLoggedIn = false;
                        return HttpLoggedIn;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Query IP Table Error"));
                ErrorLog.Add(ex, "HTTP Query IP Table Error");
            }

            // Reached only after the catch, since the try returns on every other path. The value
            // is whatever HttpLoggedIn held when the exception was thrown.
            return HttpLoggedIn;
        }


        /// <summary>
        /// Reads the audio/video branch. UsesAvioV2 chooses between the AvioV2 and
        /// AudioVideoInputOutput endpoints, so that flag must already be correct when this runs.
        /// </summary>
        public async void QueryInputOutputSync(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                if (!HttpLoggedIn) return;
                string uri;
                if (UsesAvioV2)
                    uri = string.Format("https://{0}/Device/AvioV2", IpAddress);
                else
                    uri = string.Format("https://{0}/Device/AudioVideoInputOutput", IpAddress);

                using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();

                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                        return;
                    }
                    else
                    {
                        HttpLoggedIn = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Query Sync Error"));
                ErrorLog.Add(ex, "HTTP Query Sync Error");
            }
        }


        /// <summary>
        /// Fetches DeviceInfo. As with the other async void queries, the parsed reply is only
        /// queued, so device fields change when RxQueue is processed, not when this returns.
        /// </summary>
        public async void QueryFirmware(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                if (!HttpLoggedIn) return;
                string uri = string.Format("https://{0}/Device/DeviceInfo", IpAddress);

                using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                        return;
                    }
                    else
                    {
                        HttpLoggedIn = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Query Firmware Error"));
                ErrorLog.Add(ex, "HTTP Query Firmware Error");
            }
        }
        #endregion

        #region Settings

        /// <summary>
        /// Static wrapper that forwards to the instance overload on Device, returning its task
        /// unchanged. Device must not be null.
        /// </summary>
        public static Task<bool> HttpSetObject(NvxDevice Device, string Username, string Password, JObject Value)
        {
            return Device.HttpSetObject(Username, Password, Value);
        }

        /// <summary>
        /// Posts Value unchanged as the whole body of one request to /Device; ClearSubscriptions
        /// posts a body of the same shape, rooted at Device. A 200 reply is queued like a query
        /// result and restarts the idle timer.
        /// </summary>
        public async Task<bool> HttpSetObject(string Username, string Password, JObject Value)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            string uri = string.Format(@"https://{0}/Device", IpAddress);

            // JToken.ToString produces indented JSON, which is sent as UTF-8 with an
            // application/json content type.
            var content = new StringContent(Value.ToString(), System.Text.Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Content = content;
            // The XSRF header is added only when CrestXsrfToken holds non-blank text. Every PUT
            // and JSON POST in this file follows this rule, while the multipart uploads and the
            // GET and DELETE requests add no such header.
            if (!string.IsNullOrWhiteSpace(CrestXsrfToken))
                request.Headers.Add("X-CREST-XSRF-TOKEN", CrestXsrfToken);

            try
            {
                // The request was already built above. When login failed, the method returns false
                // here without sending it.
                if (!HttpLoggedIn) return HttpLoggedIn;
                using (HttpResponseMessage Response = await HttpClient.SendAsync(request))
                {
                    // SendAsync with the default completion option buffers the body, which is why
                    // it can be read as a string here and again as a stream below.
                    string ResponseString = await Response.Content.ReadAsStringAsync();
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }

                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Set Object Error"));
                ErrorLog.Add(ex, "HTTP Set Object Error");
            }

            return HttpLoggedIn;
        }

        public async Task<bool> SendEdid(string Username, string Password, string Filename)
        {
            if (FirmwareVersion >= new Version(5, 0, 0, 0))
                return await SendEdidV5(Username, Password, Filename);
            return await SendEdidV4(Username, Password, Filename);
        }

        /// <summary>
        /// Uploads an EDID file as multipart form data to input 0's Edid endpoint. If the file
        /// can't be opened, the FileStream constructor throws, and the catch logs it and returns
        /// false. On every path, including the early return after a failed login, the finally block
        /// starts a refresh of AudioVideoInputOutput.
        /// </summary>
        private async Task<bool> SendEdidV4(string Username, string Password, string Filename)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string url = string.Format("https://{0}/Device/AudioVideoInputOutput/Inputs/0/Ports/Edid/", IpAddress);
            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;

                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                using (var Content = new MultipartFormDataContent(string.Format("----WebKitFormBoundaryYEUWjkmDdyUSRFqx")))
                {
                    UploadProgress prog = new UploadProgress();

                    var fileContent = new StreamContent(fs);

                    // Add gives the part a form-data disposition with name filename plus filename
                    // and filename* parameters; the lines below replace the name and drop
                    // filename*.
                    Content.Add(fileContent, "filename", Path.GetFileName(Filename));

                    // MultipartFormDataContent writes its boundary in quotes in the default
                    // Content-Type. Replacing the header makes the boundary appear unquoted, and
                    // TryAddWithoutValidation lets that raw value through. The text must stay
                    // identical to the boundary passed to the constructor, or the separators in
                    // the body won't match the header.
                    Content.Headers.Remove("Content-Type");
                    Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                    // The quotes are part of the string, so the header carries name="UploadEdid".
                    fileContent.Headers.ContentDisposition.Name = "\"UploadEdid\"";
                    fileContent.Headers.ContentDisposition.FileNameStar = null;
                    // The file part is labelled application/octet-stream whatever the file holds.
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    using (HttpResponseMessage Response = await HttpClient.PostAsync(url, Content))
                    {
                        // Any 2xx status counts as success for the EDID, HDCP and stream requests,
                        // unlike the 200-only check in the queries. These methods also leave the
                        // idle timer alone.
                        if (Response.IsSuccessStatusCode)
                        {
                            HttpLoggedIn = true;
                            using (Stream s = await Response.Content.ReadAsStreamAsync())
                            using (StreamReader sr = new StreamReader(s))
                            {
                                using (JsonTextReader reader = new JsonTextReader(sr))
                                {
                                    JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                    if (parsedObj != null)
                                        this.ParseHttpResponse(parsedObj);
                                }
                            }

                        }
                        else
                        {
                            HttpLoggedIn = false;
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // Only ErrorLog records this failure; OnError isn't raised. The finally block
                // still runs before the false is returned.
                ErrorLog.Add(ex, "Error Sending EDID");
                return false;
            }
            finally
            {
                // QueryPath is async void, so the refresh starts here but finishes after this
                // method has returned. Its reply reaches the device state through RxQueue.
                this.QueryPath(Username, Password, "AudioVideoInputOutput");
            }
            return HttpLoggedIn;
        }

        /// <summary>
        /// Firmware 5 form of the upload: one POST to /Device carrying three parts, namely the
        /// target path, a JSON request naming the file, and the file bytes. Failure handling and
        /// the closing refresh match SendEdidV4.
        /// </summary>
        private async Task<bool> SendEdidV5(string Username, string Password, string Filename)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string url = string.Format("https://{0}/Device", IpAddress);
            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;

                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                using (var Content = new MultipartFormDataContent(string.Format("----WebKitFormBoundaryYEUWjkmDdyUSRFqx")))
                {

                    UploadProgress prog = new UploadProgress();
                    // Part names are passed with their quotes included, as with the UploadEdid
                    // name set below.
                    Content.Add(new StringContent("/data/web/tmp/edid/input0"), "\"UploadFilePath\"");
                    string fname = Path.GetFileName(Filename);
                    // Doubled braces in the interpolated string become single braces. For Filename
                    // C:\edids\custom.bin, fname is custom.bin and req is
                    // {"Device":{"EdidMgmnt":{"UploadFile":["custom.bin"],"UploadFilePath":"/data/web/tmp/edid/input0"}}}.
                    string req = $"{{\"Device\":{{\"EdidMgmnt\":{{\"UploadFile\":[\"{fname}\"],\"UploadFilePath\":\"/data/web/tmp/edid/input0\"}}}}}}";
                    Content.Add(new StringContent(req), "\"RequestPayload\"");


                    var fileContent = new StreamContent(fs);
                    Content.Add(fileContent, "filename", Path.GetFileName(Filename));


                    Content.Headers.Remove("Content-Type");
                    Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=----WebKitFormBoundaryYEUWjkmDdyUSRFqx");

                    fileContent.Headers.ContentDisposition.Name = "\"UploadEdid\"";
                    // Unlike SendEdidV4, FileName is set explicitly here and wrapped in quotes.
                    fileContent.Headers.ContentDisposition.FileName = "\"" + fname + "\"";
                    fileContent.Headers.ContentDisposition.FileNameStar = null;

                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    using (HttpResponseMessage Response = await HttpClient.PostAsync(url, Content))
                    {
                        if (Response.IsSuccessStatusCode)
                        {
                            HttpLoggedIn = true;
                            using (Stream s = await Response.Content.ReadAsStreamAsync())
                            using (StreamReader sr = new StreamReader(s))
                            {
                                using (JsonTextReader reader = new JsonTextReader(sr))
                                {
                                    JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                    if (parsedObj != null)
                                        this.ParseHttpResponse(parsedObj);
                                }
                            }
                        }
                        else
                        {
                            HttpLoggedIn = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex, "Error Sending EDID");
                return false;
            }
            finally
            {
                this.QueryPath(Username, Password, "AudioVideoInputOutput");
            }
            return HttpLoggedIn;
        }

        public async Task<bool> DeleteEdid(string Username, string Password, string EdidName)
        {
            if (FirmwareVersion >= new Version(5, 0, 0, 0))
                return await DeleteEdidV5(Username, Password, EdidName);
            return await DeleteEdidV4(Username, Password, EdidName);

        }

        /// <summary>
        /// Sends a DELETE for the named EDID under input 0. Unlike the upload, a caught exception
        /// doesn't force false: the method returns HttpLoggedIn after the refresh in finally.
        /// </summary>
        async Task<bool> DeleteEdidV4(string Username, string Password, string EdidName)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            // EdidName is appended to the path as given; custom.bin gives
            // .../Inputs/0/Ports/Edid/custom.bin.
            string url = string.Format("https://{0}/Device/AudioVideoInputOutput/Inputs/0/Ports/Edid/{1}", IpAddress, EdidName);
            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                using (HttpResponseMessage Response = await HttpClient.DeleteAsync(url))
                {
                    if (Response.IsSuccessStatusCode)
                    {
                        HttpLoggedIn = true;
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }

                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex, "Error Deleting EDID");
            }
            finally
            {
                this.QueryPath(Username, Password, "AudioVideoInputOutput");
            }
            return HttpLoggedIn;
        }

        async Task<bool> DeleteEdidV5(string Username, string Password, string EdidName)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string url = string.Format("https://{0}/Device/AudioVideoInputOutput/EdidMgmnt/", IpAddress);
            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                // For EdidName custom.bin the body is {"RemoveEdids":["custom.bin"]}. It goes by
                // PUT to the EdidMgmnt branch rather than being posted to /Device.
                var content = new StringContent($"{{\"RemoveEdids\":[\"{EdidName}\"]}}", System.Text.Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(HttpMethod.Put, url);
                request.Content = content;
                if (!string.IsNullOrWhiteSpace(CrestXsrfToken))
                    request.Headers.Add("X-CREST-XSRF-TOKEN", CrestXsrfToken);

                using (HttpResponseMessage Response = await HttpClient.SendAsync(request))
                {
                    if (Response.IsSuccessStatusCode)
                    {
                        HttpLoggedIn = true;
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }

                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex, "Error Deleting EDID");
            }
            finally
            {
                this.QueryPath(Username, Password, "AudioVideoInputOutput");
            }
            return HttpLoggedIn;
        }

        /// <summary>
        /// Sets the preferred timing on one port of output 0, then refreshes AudioVideoInputOutput
        /// in finally. The body and request are built before the try block, so an exception there,
        /// for instance from a null NewEdid, reaches the caller and skips the refresh.
        /// </summary>
        public async Task<bool> ApplyEdid(string Username, string Password, int Port, Edid NewEdid)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string url;
            // Placeholder {1} takes IpAddress and {0} takes Port, so with Port 2 the URL ends in
            // /Outputs/0/OutputPorts/2/State/EdidPreferredTimingString.
            url = string.Format("https://{1}/Device/AudioVideoInputOutput/Outputs/0/OutputPorts/{0}/State/EdidPreferredTimingString", Port, IpAddress);

            // GetTimingCommandString is inserted with no quotes around it. Its text must therefore
            // already be a JSON value, such as a quoted string, for the body to parse.
            var content = new StringContent(string.Format("{{\"EdidPreferredTimingString\":{0}}}", NewEdid.GetTimingCommandString()), System.Text.Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Content = content;
            if (!string.IsNullOrWhiteSpace(CrestXsrfToken))
                request.Headers.Add("X-CREST-XSRF-TOKEN", CrestXsrfToken);

            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                using (HttpResponseMessage Response = await HttpClient.SendAsync(request))
                {
                    if (Response.IsSuccessStatusCode)
                    {
                        HttpLoggedIn = true;
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex, "Error Applying EDID");
            }
            finally
            {
                this.QueryPath(Username, Password, "AudioVideoInputOutput");
            }
            return HttpLoggedIn;
        }

        /// <summary>
        /// Writes the HDCP support mode for one port of output 0 and refreshes
        /// AudioVideoInputOutput afterwards. Success and error handling match ApplyEdid.
        /// </summary>
        public async Task<bool> SetHdcpCapability(string Username, string Password, int Port, eNvxHdcpCapability Hdcp)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            // Same reversed placeholders as ApplyEdid: {1} is the address and {0} is the port.
            string url = string.Format("https://{1}/Device/AudioVideoInputOutput/Outputs/0/OutputPorts/{0}/State/HdmiOutput/HdcpSupport", Port, IpAddress);

            string curVal = "";
            // An enum value not listed here leaves curVal empty and sends "HdcpSupport":"". For
            // example, HDCP22 produces {"HdmiOutput":{"HdcpSupport":"Hdcp2x"}}.
            switch (Hdcp)
            {
                case eNvxHdcpCapability.HDCP14:
                    curVal = "Hdcp1x";
                    break;
                case eNvxHdcpCapability.HDCP22:
                    curVal = "Hdcp2x";
                    break;
                case eNvxHdcpCapability.Auto:
                    curVal = "Auto";
                    break;
            }

            var content = new StringContent(string.Format("{{\"HdmiOutput\":{{\"HdcpSupport\":\"{0}\"}}}}", curVal), System.Text.Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Content = content;
            if (!string.IsNullOrWhiteSpace(CrestXsrfToken))
                request.Headers.Add("X-CREST-XSRF-TOKEN", CrestXsrfToken);

            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                using (HttpResponseMessage Response = await HttpClient.SendAsync(request))
                {
                    if (Response.IsSuccessStatusCode)
                    {
                        HttpLoggedIn = true;
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex, "Error Setting HDCP Capability");
            }
            finally
            {
                this.QueryPath(Username, Password, "AudioVideoInputOutput");
            }
            return HttpLoggedIn;
        }

        /// <summary>
        /// Turns streaming on by writing IsEnabled under StreamTransmit/Config. The finally block
        /// runs on every path, including a failed login. It first runs the SSH command list when
        /// FirmwareVersionNotSupported is set, then starts a refresh of StreamTransmit.
        /// </summary>
        public async Task<bool> StartStream(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string url = string.Format("https://{0}/Device/StreamTransmit/Config/IsEnabled", IpAddress);

            // The value is the JSON string "true", not the boolean true that ClearSubscriptions
            // sends in its body.
            var content = new StringContent("{\"IsEnabled\": \"true\"}", System.Text.Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Content = content;
            if (!string.IsNullOrWhiteSpace(CrestXsrfToken))
                request.Headers.Add("X-CREST-XSRF-TOKEN", CrestXsrfToken);

            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                using (HttpResponseMessage Response = await HttpClient.SendAsync(request))
                {
                    if (Response.IsSuccessStatusCode)
                    {
                        HttpLoggedIn = true;
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex, "Error Starting Stream");
            }
            finally
            {
                if (FirmwareVersionNotSupported)
                    this.SendSshCommands(Username, Password, SecondaryAudioCommandList, true, "QueryAll");
                QueryPath(Username, Password, "StreamTransmit");
            }
            return HttpLoggedIn;
        }

        /// <summary>
        /// Mirror of StartStream that writes "false"; its SSH call is labelled Stop Stream instead
        /// of QueryAll.
        /// </summary>
        public async Task<bool> StopStream(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            string url = string.Format("https://{0}/Device/StreamTransmit/Config/IsEnabled", IpAddress);

            var content = new StringContent("{\"IsEnabled\": \"false\"}", System.Text.Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Content = content;
            if (!string.IsNullOrWhiteSpace(CrestXsrfToken))
                request.Headers.Add("X-CREST-XSRF-TOKEN", CrestXsrfToken);

            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                using (HttpResponseMessage Response = await HttpClient.SendAsync(request))
                {
                    if (Response.IsSuccessStatusCode)
                    {
                        HttpLoggedIn = true;
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);

                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex, "Error Stopping Stream");
            }

            finally
            {
                if (FirmwareVersionNotSupported)
                    SendSshCommands(Username, Password, SecondaryAudioCommandList, true, "Stop Stream");
                QueryPath(Username, Password, "StreamTransmit");
            }
            return HttpLoggedIn;
        }
        #endregion


        #region Downloads

        /// <summary>
        /// Saves the sink EDID served at /edid/sink.cedid, which lies outside the /Device tree. A
        /// non-200 status writes nothing and returns false.
        /// </summary>
        public async Task<bool> DownloadOutputEdid(string Username, string Password, string Filename)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                string uri = string.Format("https://{0}/edid/sink.cedid", IpAddress);
                using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        string Contents = await Response.Content.ReadAsStringAsync();
                        // The body passes through text decoding and then WriteAllText's UTF-8
                        // encoding, so the file holds the text form of the reply. Filename is
                        // created, or overwritten if it exists.
                        File.WriteAllText(Filename, Contents);
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Download Output CEDID Error"));
                ErrorLog.Add(ex, "HTTP Download Output CEDID Error");
                // Returns false on any exception, including a failed file write, instead of
                // HttpLoggedIn.
                return false;
            }
            return HttpLoggedIn;

        }
        /// <summary>
        /// Exports the subscription table as XML. The reply is queued as usual, its Subscriptions
        /// keys are renamed, and the converted document is written to Filename. Returns false when
        /// the conversion or write fails; otherwise it returns HttpLoggedIn, which is also what a
        /// caught request error leaves behind.
        /// </summary>
        public async Task<bool> DownloadSubscriptions(string Username, string Password, string Filename)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }

            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                // Only an OK reply produces a file; a copy of the parsed reply is also queued like
                // any other response, so the renaming below touches only what goes to the file.
                string uri = string.Format("https://{0}/Device/XioSubscription", IpAddress);
               using (HttpResponseMessage Response = await HttpClient.GetAsync(uri))
                {
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                {
                                    this.ParseHttpResponse((JObject)parsedObj.DeepClone());
                                    try
                                    {
                                        JObject subs = parsedObj["Device"]?["XioSubscription"]?["Subscriptions"] as JObject;
                                        if (subs != null)
                                        {
                                            // The children are copied to a list first because
                                            // Replace changes the object's property collection,
                                            // which would break an enumeration of subs.Children()
                                            // in progress. Every child of a JObject is a
                                            // JProperty, so prop is never null.
                                            List<JToken> children = subs.Children().ToList();
                                            for (int i = 0; i < children.Count; i++)
                                            {
                                                JProperty prop = children[i] as JProperty;
                                                // Each key gets a Unique- prefix and keeps its
                                                // value. A subscription keyed 7 becomes Unique-7, so
                                                // the element names in the XML differ from the keys
                                                // on the device.
                                                JProperty prop2 = new JProperty(string.Format("Unique-{0}", prop.Name), prop.Value);
                                                prop.Replace(prop2);
                                            }
                                        }
                                        // DeserializeXNode needs the root object to have a single
                                        // property so it can form one XML root; the reply read
                                        // above is rooted at "Device". A failure in this block
                                        // writes no file, is logged, and returns false.
                                        var xml = JsonConvert.DeserializeXNode(parsedObj.ToString());
                                        // XDocument.ToString writes the elements without an XML
                                        // declaration. WriteAllText creates or overwrites
                                        // Filename.
                                        File.WriteAllText(Filename, xml.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.Add(ex, "HTTP Download Subscription Error");
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the inner catch, this one also raises OnError and then falls through to
                // return HttpLoggedIn.
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Download Subscription Error"));
                ErrorLog.Add(ex, "HTTP Download Subscription Error");
            }
            return HttpLoggedIn;

        }
        #endregion

        #region Uploads

        /// <summary>
        /// Asks the device to drop every subscription by posting ClearSubscriptions true inside the
        /// Device tree. Status, XSRF and parsing rules are those of HttpSetObject.
        /// </summary>
        public async Task<bool> ClearSubscriptions(string Username, string Password)
        {
            if (!this.HttpLoggedIn)
            {
                await AuthenticateHttps(Username, Password);
            }
            var content = new StringContent("{\"Device\":{\"XioSubscription\":{\"ClearSubscriptions\":true}}}", System.Text.Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, $"https://{IpAddress}/Device");
            request.Content = content;
            if (!string.IsNullOrWhiteSpace(CrestXsrfToken))
                request.Headers.Add("X-CREST-XSRF-TOKEN", CrestXsrfToken);

            try
            {
                if (!HttpLoggedIn) return HttpLoggedIn;
                using (HttpResponseMessage Response = await HttpClient.SendAsync(request))
                {
                    string ResponseString = await Response.Content.ReadAsStringAsync();
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        HttpLoggedIn = true;
                        this.ResetIdleTimer();
                        using (Stream s = await Response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                JObject parsedObj = JObject.Load(reader, JsonLoadSettings);
                                if (parsedObj != null)
                                    this.ParseHttpResponse(parsedObj);
                            }
                        }
                    }
                    else
                    {
                        HttpLoggedIn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Clear Subscriptions Error"));
                ErrorLog.Add(ex, "HTTP Clear Subscriptions Error");
            }

            return HttpLoggedIn;
        }

        /// <summary>
        /// Replaces the device's subscriptions by clearing them and then posting Subscriptions as
        /// the new body. Neither call's result is checked, so the post is attempted even when
        /// clearing failed. If the clear left HttpLoggedIn false, HttpSetObject logs in again
        /// before posting. The result is HttpLoggedIn after the post.
        /// </summary>
        public async Task<bool> UploadSubscriptions(string Username, string Password, JObject Subscriptions)
        {
            await ClearSubscriptions(Username, Password);
            await this.HttpSetObject(Username, Password, Subscriptions);
            return HttpLoggedIn;
        }
        #endregion

        #endregion
    }
}
