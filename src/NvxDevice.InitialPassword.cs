/*
 * Creates a device's first administrator account in one of two ways. One way posts a JSON
 * authentication state over HTTPS, trying up to five times, and a try ends early once the new
 * credentials log in through QueryAll. The other way runs on a background thread, holds
 * SshClientMutex, opens an SSH shell and answers its username and password prompts. It reads the
 * shell through a DataReceived handler that gathers output and waits on an AutoResetEvent that
 * RxTimeout is given. Both ways then call QueryAll with the new credentials and report failures
 * through OnError and ErrorLog.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Renci.SshNet;
using Renci.SshNet.Common;

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        /// <summary>
        /// Returns to the caller at its first await, so the result shows only through the
        /// HttpLoggedIn check, QueryAll and the error reports.
        /// </summary>
        public async void HttpSetInitialPassword(string Username, string Password)
        {
            // Builds
            // {"Device":{"Authentication":{"AuthenticationState":{"AdminUsername":…,"AdminPassword":…,"IsEnabled":true}}}}
            // as nested dynamic JObjects.
            dynamic Command = new JObject();
            Command.Device = new JObject();
            Command.Device.Authentication = new JObject();
            Command.Device.Authentication.AuthenticationState = new JObject();

            Command.Device.Authentication.AuthenticationState.AdminUsername = Username;

            Command.Device.Authentication.AuthenticationState.AdminPassword = Password;

            Command.Device.Authentication.AuthenticationState.IsEnabled = true;

            string RequestUri = string.Format("https://{0}/Device/Authentication", this.IpAddress);
            // Serialized once without indentation and reused as the body for every attempt.
            string ContentString = Command.ToString(Formatting.None);

            try
            {
                int Attempts = 0;

                /* Attempt to set the initial password 5 times, break on success */
                do
                {
                    // Content and request are built anew on each pass because HttpClient will not
                    // send the same HttpRequestMessage twice.
                    var Content = new StringContent(ContentString, Encoding.UTF8, "application/json");
                    var Request = new HttpRequestMessage(HttpMethod.Post, RequestUri);

                    /* Set the content body */
                    Request.Content = Content;

                    /* Add these headers for compatibility with reference code */
                    Request.Headers.Add("Origin", string.Format("https://{0}", this.IpAddress));
                    // The Referer points at the device's own account-creation page.
                    Request.Headers.Add("Referer", string.Format("https://{0}/createUser.html", this.IpAddress));
                    Request.Headers.Add("X-Requested-With", "XMLHttpRequest");

                    /* Keep the connection open */
                    Request.Headers.ConnectionClose = false;

                    // Uses the shared HttpClient member, and the response is disposed at the end
                    // of each attempt.
                    using (var Response = await HttpClient.SendAsync(Request))
                    {
                        // Only a 200 reply is parsed; any other status takes the logging branch
                        // below.
                        if (Response.StatusCode == HttpStatusCode.OK)
                        {
                            using (Stream Stream = await Response.Content.ReadAsStreamAsync())
                            using (StreamReader StreamReader = new StreamReader(Stream))
                            using (JsonTextReader JsonTextReader = new JsonTextReader(StreamReader))
                            {
                                try
                                {
                                    // A body that is not a JSON object throws here, and the inner
                                    // catch turns that into a failed attempt.
                                    JObject JsonResponse = JObject.Load(JsonTextReader, JsonLoadSettings);
                                    if (JsonResponse != null)
                                    {
                                        // The whole reply goes to ParseHttpResponse before the
                                        // result check.
                                        ParseHttpResponse(JsonResponse);

                                        /* Check the response at Actions[0].Results[0].StatusID, which should be 0 on success */
                                        JToken ResultsToken = JsonResponse["Actions"]?[0]?["Results"]?[0] as JObject;
                                        // The "as JObject" cast yields null when Results[0] is not
                                        // an object, so such a reply counts as a failed attempt.
                                        if (ResultsToken != null)
                                        {
                                            // A missing key throws at ToString and lands in the
                                            // inner catch. For example,
                                            // {"Path":"Device.Authentication.AuthenticationState","Property":"IsEnabled","StatusId":0}
                                            // passes, since the number 0 prints as "0".
                                            if (ResultsToken["Path"].ToString() == "Device.Authentication.AuthenticationState"
                                                && ResultsToken["Property"].ToString() == "IsEnabled"
                                                && ResultsToken["StatusId"].ToString() == "0")
                                            {
                                                /* wait 1 second, since the device may not take this immediately */
                                                await Task.Delay(1000);

                                                // Only a successful login with the new credentials
                                                // ends the method; otherwise the attempt is counted
                                                // and the loop goes on.
                                                if (await QueryAll(Username, Password))
                                                {
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {

                                }
                            }

                            // A reply without the expected result counts as a failed attempt too.
                            Attempts++;
                        }
                        else
                        {
                            // No exception exists on this path, so a fresh one is logged with the
                            // status code.
                            ErrorLog.Add(new Exception(), string.Format("Error setting initial password: {0}", Response.StatusCode));

                            Attempts++;

                            // Only a non-200 reply waits before the next try.
                            await Task.Delay(1000);
                        }
                    }
                } while (HttpLoggedIn == false && Attempts < 5);
            }
            catch (Exception ex)
            {
                // Covers send failures such as an unreachable host; the loop stops at the first
                // one.
                this.OnError?.Invoke(this, new ErrorEventArgs(ex, "HTTP Set Object Error"));
                ErrorLog.Add(ex, "HTTP Set Object Error");
            }
        }

        public void SshSetInitialPassword(string Username, string Password)
        {
            Thread SshThread = new Thread(() =>
            {
                // Waits up to 30 s for the SSH mutex and gives up quietly if another SSH user
                // still holds it. Acquiring and releasing both happen on this thread, as a Mutex
                // requires.
                bool MutexAcquired = SshClientMutex.WaitOne(30000);
                if (MutexAcquired == false)
                {
                    return;
                }

                try
                {
                    // Logs in with a fixed account and an empty password; the shell prompts then
                    // ask for the new admin credentials.
                    using (SshClient SshClient = new SshClient(this.IpAddress.ToString(), 22, "crestron", ""))
                    {
                        SshClient.HostKeyReceived += (object s, HostKeyEventArgs e) =>
                        {
                            // Whether the host key is trusted is decided per IP address by
                            // IsHostKeyTrusted.
                            e.CanTrust = IsHostKeyTrusted(this.IpAddress.ToString(), e);
                        };

                        SshClient.Connect();
                        if (SshClient.IsConnected)
                        {
                            string Data = string.Empty;
                            var DelimiterEvent = new AutoResetEvent(false);
                            // The timer exists before the handler is attached so the lambda can
                            // capture the variable. Later reassignments of TimeoutTimer are seen
                            // by the handler, since the closure captures the variable rather than
                            // its value.
                            var TimeoutTimer = RxTimeout.Start(null, DelimiterEvent, Timeout.Infinite);

                            // Sets up a "dumb" terminal of 160 columns by 24 rows, 800×600 pixels,
                            // with a 1024-byte buffer.
                            using (ShellStream ShellStream = SshClient.CreateShellStream("dumb", 160, 24, 800, 600, 1024))
                            {
                                ShellStream.DataReceived += (object s, ShellDataEventArgs e) =>
                                {
                                    // Each byte becomes one char with no decoding, e.g. 0x3E
                                    // becomes '>'.
                                    string DataString = new string(e.Data.Select(b => (char)b).ToArray());
                                    Data += DataString;

                                    // Output ending in '>' is treated as a complete reply, so the
                                    // wait is ended through RxTimeout.Cancel.
                                    if (Data.EndsWith(">"))
                                    {
                                        RxTimeout.Cancel(new RxTimeout.TimerEventPair(TimeoutTimer, DelimiterEvent));
                                    }
                                };

                                // The first reply gets up to 5 s; each later answer gets 1 s.
                                TimeoutTimer = RxTimeout.Start(TimeoutTimer, DelimiterEvent, 5000);

                                /* wait for the first response before putting data into buffers */
                                DelimiterEvent.WaitOne();

                                // The prompt checks come in a fixed order. The success text is
                                // tested first. "Verify password:" is tested before "Password"
                                // because, with case ignored, it would match either check.
                                bool AccountCreated = false;
                                // A device that keeps asking, as for a password it refuses, is
                                // answered at most 10 times.
                                int Answers = 0;
                                do
                                {
                                    if (Data.IndexOf("An administrator account was successfully created", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    {
                                        /* on success, exit */
                                        AccountCreated = true;
                                    }
                                    else if (Data.IndexOf("Verify password:", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    {
                                        // Only what answers this reply is read next.
                                        Data = string.Empty;
                                        ShellStream.WriteLine(Password);
                                        // The 1 s timer restarts on the same event before waiting,
                                        // so a device that stays silent still releases the wait.
                                        TimeoutTimer = RxTimeout.Start(TimeoutTimer, DelimiterEvent, 1000);
                                        DelimiterEvent.WaitOne();
                                    }
                                    else if (Data.IndexOf("Password", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    {
                                        // Only what answers this reply is read next.
                                        Data = string.Empty;
                                        ShellStream.WriteLine(Password);
                                        TimeoutTimer = RxTimeout.Start(TimeoutTimer, DelimiterEvent, 1000);
                                        DelimiterEvent.WaitOne();
                                    }
                                    else
                                    {
                                        // Output with no known prompt and no success text ends the
                                        // dialogue.
                                        if (Data.IndexOf("Username:", StringComparison.InvariantCultureIgnoreCase) < 0)
                                        {
                                            break;
                                        }

                                        Data = string.Empty;
                                        ShellStream.WriteLine(Username);
                                        TimeoutTimer = RxTimeout.Start(TimeoutTimer, DelimiterEvent, 1000);
                                        DelimiterEvent.WaitOne();
                                    }
                                } while (AccountCreated == false && ++Answers < 10);
                            }

                            // Disconnects whether or not the account was created; QueryAll then
                            // shows the outcome.
                            SshClient.Disconnect();

                            // Gives the device 2.5 s to take the new account before logging in
                            // with it.
                            Thread.Sleep(2500);

                            QueryAll(Username, Password);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any SSH failure also marks the device as offline.
                    WasOffline = true;
                    OnError?.Invoke(this, new ErrorEventArgs(ex, "SSH Set Initial Password Error"));
                    ErrorLog.Add(ex, "SSH Set Initial Password Error");
                }
                finally
                {
                    if (MutexAcquired)
                    {
                        SshClientMutex.ReleaseMutex();
                    }
                }
            });

            // The calling thread returns at once; all SSH work happens on SshThread.
            SshThread.Start();
        }
    }
}
