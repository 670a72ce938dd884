/*
 * Records application telemetry events through an Application Insights TelemetryClient held in a
 * process-wide singleton, and queues them in an encrypted file while the ingestion endpoint can't
 * be reached. Initialize must run first: it reloads any queued events from the temp file, sets up
 * the client with a hashed user id and a random session id, and sends a start-up event built from
 * environment, WinForms, ComputerInfo and systeminfo data. WriteEvent probes connectivity on each
 * call. When the connection changes from offline to online, the queue is replayed oldest first and
 * the file is deleted. While offline, each event is added to the queue and the whole queue is
 * encrypted to disk again, keyed by the user id.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NVXTool
{
    public class AnalyticsEngine
    {
        /// <summary>
        /// Queued event held while offline, with the user and session ids that were current when it
        /// was raised. Json.NET writes the queue through its public properties and rebuilds each
        /// one through the constructor, whose parameter names match the property names.
        /// </summary>
        private class ArchivedEvent
        {
            public string UserId { get; set; }
            public string SessionId { get; set; }
            public string EventType { get; set; }
            public string EventName { get; set; }
            public Dictionary<string, string> Properties { get; set; }
            public Dictionary<string, double> Analytics { get; set; }


            public ArchivedEvent(string UserId, string SessionId, string EventType, string EventName, Dictionary<string, string> Properties = null, Dictionary<string, double> Analytics = null)
            {
                this.UserId = UserId;
                this.SessionId = SessionId;
                this.EventType = EventType;
                this.EventName = EventName;
                this.Properties = Properties;
                this.Analytics = Analytics;
            }
        }


        // instance declaration (singleton instance is instantiated when the class loads)
        private static readonly AnalyticsEngine _instance = new AnalyticsEngine();

        // singleton pattern: gets the class static instance
        public static AnalyticsEngine Instance { get => _instance; }

        /// <summary>
        /// Null until Initialize runs; WriteEvent and Flush check for that. It is also the lock
        /// that keeps live tracking and the replay of queued events from running at the same time.
        /// </summary>
        private TelemetryClient telemetryClient;
        private string UserId;
        private string SessionId;
        /// <summary>
        /// Null before the first probe, then the last probe's outcome.
        /// </summary>
        private bool? IsOnline;
        private static string ApplicationName = "DM NVX Tool";
        private static string ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static string AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Encrypted queue of unsent events under the temp path, kept across runs until a later
        /// online probe replays it.
        /// </summary>
        private static string TempDataFile = Path.Combine(Path.GetTempPath(), "NvxTool", "TempData.dat");
        private static string tempFolder = Path.GetTempPath() + "NvxTool";

        /// <summary>
        /// Unsent events, oldest first; guarded by locking the list itself, and replaced as a whole
        /// by LoadArchivedEvents.
        /// </summary>
        private List<ArchivedEvent> ArchivedEvents = new List<ArchivedEvent>();

        /// <summary>
        /// One instance serves every probe; each WriteEvent issues one GET through it.
        /// </summary>
        private HttpClient httpClient = new HttpClient();

        private string OSLanguage = "";
        private string OSType = "";
        private string OSplatform = "";
        private string OSVersion = "";
        private string OSArchitecture = "";
        private string OSFullName = "";
        private string OS64Bit = "";
        private int CPULogicalProcessor;
        private ulong RAMSize;
        private ulong VRAMSize;
        private int NumberOfMonitors;
        private string ScreenResolution = "";
        private string NETVersions = "";
        private string GPUInfo = "";
        private string ComputerType = "";

        /// <summary>
        /// Patterns for systeminfo output; group 1 captures the text after the label up to the line
        /// end, and the leading \s needs a space or line break before the label.
        /// </summary>
        private string _OSVersion = "\\sOS Version:\\s*([^\\r\\n]+)";
        private string _Manufacturer = "\\sSystem Manufacturer:\\s*([^\\r\\n]+)";
        private string _SystemModel = "\\sSystem Model:\\s*([^\\r\\n]+)";
        private string _BIOSVersion = "\\sBIOS Version:\\s*([^\\r\\n]+)";
        /// <summary>
        /// Captures each KB number from numbered hotfix lines such as " [01]: KB111 ", with
        /// whitespace needed after the number as well.
        /// </summary>
        private string _Hotfixes = "\\s\\[[0-9]+\\]:\\s+(KB[0-9]+)\\s";

        /// <summary>
        /// Private, so the static field holds the only instance.
        /// </summary>
        private AnalyticsEngine()
        {
        }

        /// <summary>
        /// LoadArchivedEvents runs before the start-up event. If that event were queued first,
        /// WriteArchivedEvents would overwrite the file with it alone and the earlier queue would
        /// be lost.
        /// </summary>
        public void Initialize()
        {
            LoadArchivedEvents();

            TelemetryConfiguration.Active.InstrumentationKey = "00000000-0000-0000-0000-000000000000";
            telemetryClient = new TelemetryClient();
            // Ids set on the context go with every later event; SendCachedEvents swaps them per
            // replayed event and then restores these.
            telemetryClient.Context.Session.Id = GetSessionId();
            telemetryClient.Context.User.Id = GetUserId();

            //Hides the machine name on Azure.
            telemetryClient.Context.Cloud.RoleName = "Hidden";
            telemetryClient.Context.Cloud.RoleInstance = "Hidden";

            // Runs synchronously up to WriteEvent's first await, including the wait for
            // systeminfo, so Initialize blocks until that process exits.
            WriteInitialStartUpEvent();
        }

        /// <summary>
        /// Does nothing before Initialize has created the client.
        /// </summary>
        public void Flush()
        {
            if (telemetryClient != null)
            {
                telemetryClient.Flush();
            }
        }

        /// <summary>
        /// Reads a string value under HKEY_LOCAL_MACHINE. It returns an empty string when the key
        /// or value is missing or the read throws, and null when the value exists but is not a
        /// string.
        /// </summary>
        private string GetVersionRegistryKey(string regKeyLocation, string regKey)
        {
            try
            {
                using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyLocation))
                {
                    if (registryKey != null)
                    {
                        var val = registryKey.GetValue(regKey);
                        if (val != null)
                        {
                            return val as string;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
            }
            return "";
        }

        /// <summary>
        /// First 16 bytes of a SHA-512 over user name plus machine name, as 32 uppercase hex
        /// characters, computed once per run and cached. The same account on the same machine gets
        /// the same id every run, which lets it serve as the queue file's key.
        /// </summary>
        public string GetUserId()
        {
            if (string.IsNullOrWhiteSpace(UserId))
            {
                using (SHA512 sha512Hash = SHA512.Create("System.Security.Cryptography.SHA512CryptoServiceProvider"))
                {
                    // Convert the input string to a byte array and compute the hash.
                    string InfoSource = Environment.UserName + Environment.MachineName;
                    // Encoding.ASCII turns any non-ASCII character into '?', so names that differ
                    // only in such characters hash alike.
                    byte[] data = sha512Hash.ComputeHash(Encoding.ASCII.GetBytes(InfoSource));

                    // BitConverter gives "AB-CD-..." for the 16 bytes; removing the dashes leaves
                    // 32 characters.
                    UserId = BitConverter.ToString(data, 0, 16).Replace("-", "");

                    // Ids from runs under a debugger carry a leading '!', which also changes the
                    // key used for the queue file.
                    if (Debugger.IsAttached)
                    {
                        UserId = "!" + UserId;
                    }

                }
            }
            return UserId;
        }

        /// <summary>
        /// One random GUID per process run, created on first use.
        /// </summary>
        public string GetSessionId()
        {
            if (string.IsNullOrWhiteSpace(SessionId))
            {
                SessionId = Guid.NewGuid().ToString();
            }
            return SessionId;
        }

        /// <summary>
        /// Gathers OS and hardware facts once and sends them as a single Environment:SystemInfo
        /// event. Text values go into properties and numeric ones into analytics.
        /// </summary>
        private void WriteInitialStartUpEvent()
        {
            Dictionary<string, string> systemInfoResponse = GetSystemInfoResponse();
            ComputerInfo ComputerSpecs = new ComputerInfo();
            // InstalledUICulture is the language Windows was installed with, not the user's
            // current UI language; for English this gives "eng".
            var currentCulture = System.Globalization.CultureInfo.InstalledUICulture;

            OSLanguage = currentCulture.ThreeLetterISOLanguageName;
            OSFullName = ComputerSpecs.OSFullName;
            OSplatform = ComputerSpecs.OSPlatform;
            OSVersion = ComputerSpecs.OSVersion;

            OSType = Environment.OSVersion.ToString();
            OS64Bit = Environment.Is64BitOperatingSystem.ToString();
            // Reports the process, not the OS, so a 32-bit build on 64-bit Windows gives X86 here
            // while OS.64Bit is True.
            OSArchitecture = RuntimeInformation.ProcessArchitecture.ToString();

            CPULogicalProcessor = Environment.ProcessorCount;

            // Both counts are in bytes; the second is ComputerInfo's total virtual address space.
            RAMSize = ComputerSpecs.TotalPhysicalMemory;
            VRAMSize = ComputerSpecs.TotalVirtualMemory;

            NumberOfMonitors = SystemInformation.MonitorCount;

            // Primary monitor only, as text like "{Width=1920, Height=1080}".
            ScreenResolution = SystemInformation.PrimaryMonitorSize.ToString();
            // Version of the CLR running the process.
            NETVersions = Environment.Version.ToString();

            // Any machine reporting a system battery is classed as a laptop.
            if (SystemInformation.PowerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery)
            {
                ComputerType = "Desktop";
            }
            else
            {
                ComputerType = "Laptop";
            }

            // Throws if the host's own name can't be resolved, which ends Initialize before the
            // event is sent.
            System.Net.IPHostEntry ipHostInfo = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());

            var Properties = new Dictionary<string, string>();
            var analytics = new Dictionary<string, double>();

            Properties.Add("OS.Language", OSLanguage);
            Properties.Add("OS.Type", OSType);
            Properties.Add("OS.64Bit", OS64Bit);
            Properties.Add("OS.Architecture", OSArchitecture);
            Properties.Add("OS.Platform", OSplatform);
            Properties.Add("OS.Version", OSVersion);
            Properties.Add("OS.FullName", OSFullName);
            analytics.Add("CPU.Logical", CPULogicalProcessor);
            // The ulong byte counts become doubles, which are exact up to 2^53 bytes.
            analytics.Add("RAM.Size", RAMSize);
            analytics.Add("VRAM.Size", VRAMSize);
            analytics.Add("System.MonitorCount", NumberOfMonitors);
            Properties.Add("System.ScreenResolution", ScreenResolution);
            Properties.Add("DotNET.Versions", NETVersions);
            Properties.Add("GPU.Info", GPUInfo);
            Properties.Add("System.Type", ComputerType);
            // ProcessResponse always adds these five keys, so the lookups don't throw even when
            // systeminfo failed to run.
            Properties.Add("SI.OS.Version", systemInfoResponse["OSVersion"]);
            Properties.Add("SI.Manufacturer", systemInfoResponse["Manufacturer"]);
            Properties.Add("SI.Model", systemInfoResponse["SystemModel"]);
            Properties.Add("SI.BIOS.Version", systemInfoResponse["BIOSVersion"]);
            Properties.Add("SI.Hotfixes", systemInfoResponse["Hotfixes"]);

            // WriteEvent adds its __ keys to this same dictionary in place.
            WriteEvent("Environment", "SystemInfo", Properties, analytics);
        }

        /// <summary>
        /// Runs Windows' systeminfo without a window, collects its standard output line by line,
        /// then parses it. If the process fails to start, the text stays empty and no parsed field
        /// finds a match.
        /// </summary>
        private Dictionary<string, string> GetSystemInfoResponse()
        {
            var sb = new StringBuilder();
            try
            {
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "systeminfo",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = "C:\\"
                };
                using (var process = Process.Start(processStartInfo))
                {
                    // Lines arrive on other threads; args.Data is null at the end of the stream,
                    // which appends one blank line.
                    process.OutputDataReceived += (sender, args) => sb.AppendLine(args.Data);
                    process.BeginOutputReadLine();
                    // WaitForExit without a timeout also waits for the redirected output events to
                    // finish, so sb is complete once it returns.
                    process.WaitForExit();
                }
                Console.WriteLine(sb.ToString());
            }
            catch (Exception ex)
            {

            }
            // Parsing runs outside the try, so it works on whatever text was collected before any
            // exception.
            return ProcessResponse(sb.ToString());
        }

        private Dictionary<string, string> ProcessResponse(string Output)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add("OSVersion", ParseSystemInfoResponse(_OSVersion, Output));
            result.Add("Manufacturer", ParseSystemInfoResponse(_Manufacturer, Output));
            result.Add("SystemModel", ParseSystemInfoResponse(_SystemModel, Output));
            result.Add("BIOSVersion", ParseSystemInfoResponse(_BIOSVersion, Output));
            result.Add("Hotfixes", ParseSystemInfoResponse(_Hotfixes, Output));
            return result;
        }

        /// <summary>
        /// Joins group 1 of every match with commas. For example, hotfix lines for KB111 and KB222
        /// build ",KB111,KB222", which is returned as "KB111,KB222".
        /// </summary>
        private string ParseSystemInfoResponse(string RegexStatement, string Output)
        {
            Regex ItemRegex = new Regex(RegexStatement);
            string result = "";

            if (ItemRegex.IsMatch(Output))
            {
                foreach (Match ItemMatch in ItemRegex.Matches(Output))
                {
                    result += "," + ItemMatch.Groups[1].Value;
                }
            }
            else
            {
                return result;
            }
            // Drops the comma that the loop puts before the first value.
            return result.Substring(1);
        }

        /// <summary>
        /// Async void, so the caller gets control back at the first await, and the catch silently
        /// ends the call on any exception. A caller's properties dictionary is changed in place and
        /// gains the four __ keys.
        /// </summary>
        public async void WriteEvent(string eventType, string eventName, Dictionary<string, string> properties = null, Dictionary<string, double> analytics = null, bool flush = false)
        {
            try
            {
                if (properties == null)
                {
                    properties = new Dictionary<string, string>();
                }

                // Added before the probe, so the keys go with the event whether it is sent now or
                // replayed later; a replayed event keeps its original local time and offset.
                properties["__AppName"] = ApplicationName;
                properties["__AppVersion"] = ApplicationVersion;
                properties["__EventTime"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss zzz");
                // This is the previous probe's result, since the probe for this event runs below.
                properties["__IsOnline"] = IsOnline.ToString();

                // The probe may replay the queue before this event is tracked, which keeps events
                // in the order they were raised.
                if (await TestOnline())
                {
                    if (telemetryClient != null)
                    {
                        // The lock keeps this TrackEvent from running while SendCachedEvents has
                        // the context set to an archived event's ids.
                        lock (telemetryClient)
                        {
                            telemetryClient.TrackEvent(eventType + ":" + eventName, properties, analytics);
                            if (flush)
                            {
                                Flush();
                            }
                        }
                    }
                }
                else
                {
                    lock (ArchivedEvents)
                    {
                        // The current ids are stored with the event so the replay can send it
                        // under the same user and session.
                        ArchivedEvents.Add(new ArchivedEvent(GetUserId(), GetSessionId(), eventType, eventName, properties, analytics));
                        // Rewrites the whole queue each time, so the file grows with every event
                        // raised while offline. Under the lock, so no other event changes the
                        // queue or the file meanwhile.
                        WriteArchivedEvents();
                    }
                }
            } catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Any HTTP response counts as online, since every status code is at least 100. Only an
        /// exception, such as no network, a DNS failure or a timeout, marks the engine offline.
        /// </summary>
        private async Task<bool> TestOnline()
        {
            try
            {
                using (HttpResponseMessage response = (await httpClient.GetAsync("https://dc.services.visualstudio.com/v2/track")))
                {
                    if (response.StatusCode >= (System.Net.HttpStatusCode)100)
                    {
                        // Replays the queue on the first successful probe and on each
                        // offline-to-online change, including a queue loaded at start-up.
                        if (IsOnline != true)
                        {
                            SendCachedEvents();
                        }
                        IsOnline = true;
                    }
                }
            }
            catch
            {
                IsOnline = false;
            }
            return IsOnline == true;
        }

        /// <summary>
        /// Sends queued events oldest first and removes each one only after its flush, so an
        /// exception stops the loop with the unsent events still queued. It takes the client lock
        /// before the list lock; any new code that nests both should keep that order.
        /// </summary>
        private void SendCachedEvents()
        {
            if (ArchivedEvents.Count > 0)
            {
                lock (telemetryClient)
                {
                    lock (ArchivedEvents)
                    {
                        while (ArchivedEvents.Count > 0)
                        {
                            var archivedEvent = ArchivedEvents[0];

                            // Swapped per event so each replayed event carries the user and
                            // session it was raised under.
                            telemetryClient.Context.User.Id = archivedEvent.UserId;
                            telemetryClient.Context.Session.Id = archivedEvent.SessionId;

                            telemetryClient.TrackEvent(archivedEvent.EventType + ":" + archivedEvent.EventName, archivedEvent.Properties, archivedEvent.Analytics);
                            telemetryClient.Flush();

                            ArchivedEvents.RemoveAt(0);
                        }
                    }

                    // Restores the live ids for the events that follow.
                    telemetryClient.Context.Session.Id = GetSessionId();
                    telemetryClient.Context.User.Id = GetUserId();

                    // Reached only after the loop has emptied the list; if a send threw, the file
                    // still holds the queue as last written.
                    if (File.Exists(TempDataFile))
                    {
                        File.Delete(TempDataFile);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the queue from the encrypted file, decrypting it with the current user id. A
        /// file that fails to decrypt is deleted and the queue stays empty.
        /// </summary>
        private void LoadArchivedEvents()
        {
            if (File.Exists(TempDataFile))
            {
                var inputArchive = new FileStream(TempDataFile, FileMode.Open, FileAccess.Read);
                Stream outputJson = new MemoryStream();
                bool isValid;
                try
                {
                    // Passed by ref, so the stream read below is whatever DecryptChunks leaves in
                    // outputJson.
                    isValid = AesEncryption.DecryptChunks(inputArchive, ref outputJson, GetUserId());
                }
                catch (IOException)
                {
                    // Shorter than its salt and HMAC, e.g. cut off by a crash during a write.
                    isValid = false;
                }
                if (isValid)
                {
                    // Rewinds so the reader starts at the first byte wherever decryption left the
                    // position.
                    outputJson.Seek(0, SeekOrigin.Begin);
                    using (var reader = new StreamReader(outputJson))
                    {
                        string jsonObject = reader.ReadToEnd();
                        ArchivedEvents = JsonConvert.DeserializeObject<List<ArchivedEvent>>(jsonObject);
                    }
                }
                // Closed before the delete below, which would fail on Windows while this stream
                // still has the file open.
                inputArchive.Close();
                outputJson.Close();

                if (!isValid)
                {
                    File.Delete(TempDataFile);
                }
            }
        }

        /// <summary>
        /// Serializes the whole queue to JSON and encrypts it into the file. FileMode.Create
        /// truncates the file, so it is replaced with the current list rather than added to.
        /// Callers hold the list lock.
        /// </summary>
        private void WriteArchivedEvents()
        {
            string directoryName = Path.GetDirectoryName(TempDataFile);
            if (!Directory.Exists(directoryName))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(directoryName);
            }
            Stream outputArchive = new FileStream(TempDataFile, FileMode.Create, FileAccess.Write);
            var inputJson = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ArchivedEvents)));
            // The user id is the key, so LoadArchivedEvents can read the file back only while the
            // id is the same.
            AesEncryption.EncryptChunks(inputJson, ref outputArchive, GetUserId());
            outputArchive.Close();
            inputJson.Close();
        }

    }

}
