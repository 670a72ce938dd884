/*
 * Device actions and settings for an NVX unit, sent over HTTP as JSON under a top-level "Device"
 * object. Most setters flip a local flag, send the new value under one section, then read that
 * section back through SetAndRead. Reboot and restore stop the long poll first and deauthenticate
 * once the request finishes. The CSV header and row list the same columns in the same order.
 */
namespace NVXTool
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.ApplicationInsights;
    using Microsoft.ApplicationInsights.Extensibility;
    using Newtonsoft.Json.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;

    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        /// <summary>
        /// Being async void, callers cannot await this or catch its exceptions. The long poll stops
        /// before the request goes out.
        /// </summary>
        public async void RestoreViaHttp(string Username = null, string Password = null)
        {
            this.StopLongpoll();
            dynamic Device = new JObject();
            Device.Device = new JObject();
            Device.Device.DeviceOperations = new JObject();
            Device.Device.DeviceOperations.Restore = true;
            await HttpSetObject(this, Username, Password, Device);
            // Runs only after the request completes. A restored device may come back with a new
            // SSH host key, so the one it showed is forgotten.
            SshHostKeys.TryRemove(this.IpAddress.ToString(), out _);
            this.Deauthenticate();
        }

        /// <summary>
        /// Sends one setting under Device.Section, then reads that section back.
        /// </summary>
        private async Task SetAndRead(string Username, string Password, string Section, JObject Value)
        {
            // The setting is nested as {"Device":{Section:Value}}, so only that section is sent.
            await HttpSetObject(Username, Password, new JObject { ["Device"] = new JObject { [Section] = Value } });
            QueryPath(Username, Password, Section);
        }

        private Task SetNaxStream(string Username, string Password, string Direction, string Property, bool Value)
        {
            // For NaxTx, StartRequested and true this sends
            // {"Device":{"NaxAudio":{"NaxTx":{"NaxTxStreams":{NaxStreamId:{"StartRequested":true}}}}}}
            // and then reads NaxAudio back.
            return SetAndRead(Username, Password, "NaxAudio", new JObject { [Direction] = new JObject { [Direction + "Streams"] = new JObject { [NaxStreamId] = new JObject { [Property] = Value } } } });
        }

        /// <summary>
        /// Posts a whole {"Device":{...}} request with the global credentials.
        /// </summary>
        public Task<bool> SetValueByPath(string Json)
        {
            return HttpSetObject(GlobalVars.Instance.Username, GlobalVars.Instance.Password, JObject.Parse(Json));
        }

        /// <summary>
        /// Reads back every section the request names under Device.
        /// </summary>
        public void HttpGetObject(string Username, string Password, JObject Request)
        {
            // Request must hold an object under "Device"; each of its property names is queried as
            // one section, and the values are ignored.
            foreach (JProperty Section in ((JObject)Request["Device"]).Properties())
            {
                QueryPath(Username, Password, Section.Name);
            }
        }

        public async Task LoginNvx(int Timeout, string Username, string Password)
        {
            // When already logged in, this returns at once without contacting the device.
            if (!HttpLoggedIn)
            {
                // The wait ends after whichever comes first: login or Timeout milliseconds. With
                // Timeout 5000 and a slow device, this returns after five seconds while the login
                // keeps running.
                await Task.WhenAny(AuthenticateHttps(Username, Password), Task.Delay(Timeout));
            }
        }

        public Task SetAutoInit(int Timeout, string Username, string Password)
        {
            // The flag changes before sending so the request carries the new value; it stays
            // changed whatever the device answers.
            AutoInitiation = !AutoInitiation;
            // Like LoginNvx, the returned task may finish on the timeout before the set-and-read
            // completes.
            return Task.WhenAny(SetAndRead(Username, Password, "DeviceSpecific", new JObject { ["AutoInitiationMode"] = AutoInitiation }), Task.Delay(Timeout));
        }

        public Task SetAutoRoute(string Username, string Password)
        {
            AutomaticRouting = !AutomaticRouting;
            return SetAndRead(Username, Password, "DeviceSpecific", new JObject { ["AutoInputRoutingEnabled"] = AutomaticRouting });
        }

        public Task SetAdaptiveBitrate(string Username, string Password)
        {
            AdaptiveBitrate = !AdaptiveBitrate;
            // Streams is a one-element array, so only the first stream's adaptive mode is set.
            return SetAndRead(Username, Password, "StreamTransmit", new JObject { ["Streams"] = new JArray(new JObject { ["IsAdaptiveBitrateMode"] = AdaptiveBitrate }) });
        }

        public Task SetPreviewOutput(string Username, string Password)
        {
            Preview.IsPreviewOutputEnabled = !Preview.IsPreviewOutputEnabled;
            return SetAndRead(Username, Password, "Preview", new JObject { ["IsPreviewOutputEnabled"] = Preview.IsPreviewOutputEnabled });
        }

        /// <summary>
        /// These four send true to a request flag on the stream picked by NaxStreamId; start and
        /// stop use separate properties.
        /// </summary>
        public Task StartNaxTxStream(string Username, string Password) { return SetNaxStream(Username, Password, "NaxTx", "StartRequested", true); }
        public Task StopNaxTxStream(string Username, string Password) { return SetNaxStream(Username, Password, "NaxTx", "StopRequested", true); }
        public Task StartNaxRxStream(string Username, string Password) { return SetNaxStream(Username, Password, "NaxRx", "StartRequested", true); }
        public Task StopNaxRxStream(string Username, string Password) { return SetNaxStream(Username, Password, "NaxRx", "StopRequested", true); }

        public Task SetNaxTxAutoInit(string Username, string Password)
        {
            NaxTxAutoInitiation = !NaxTxAutoInitiation;
            return SetNaxStream(Username, Password, "NaxTx", "IsAutomaticInitiationEnabled", NaxTxAutoInitiation);
        }

        public Task SetNaxRxAutoInit(string Username, string Password)
        {
            NaxRxAutoInitiation = !NaxRxAutoInitiation;
            return SetNaxStream(Username, Password, "NaxRx", "IsAutomaticInitiationEnabled", NaxRxAutoInitiation);
        }

        /// <summary>
        /// The lowest firmware that lets a setting be changed. Assumed, because the code gives no
        /// per-setting minimum: 4.1, the lowest firmware the tool supports, for every setting.
        /// </summary>
        public static Version GetMinimumVersion(string Setting)
        {
            // Setting is not read, so every name gets the same value.
            return new Version(4, 1, 0, 0);
        }

        /// <summary>
        /// Asks for this device's own credentials; a cancelled prompt leaves them unset.
        /// </summary>
        public void PromptForCredentials()
        {
            string Username = Microsoft.VisualBasic.Interaction.InputBox($"Username for {Hostname} ({IpAddress})", "Device Login", GlobalVars.Instance.Username);
            // InputBox gives an empty string on cancel, so a cancelled or blank entry stops here
            // with nothing assigned.
            if (string.IsNullOrEmpty(Username)) return;
            string Password = Microsoft.VisualBasic.Interaction.InputBox($"Password for {Username} on {Hostname} ({IpAddress})", "Device Login");
            if (string.IsNullOrEmpty(Password)) return;
            AssignedUsername = Username;
            AssignedPassword = Password;
            // Stored credentials are only replaced when both entries are given, and then the login
            // error is cleared.
            LoginError = false;
        }

        public static string CsvHeader
        {
            get
            {
                // Columns must stay in step with GetCsvRow: two HDMI inputs, then one HDMI output.
                return "IP Address,Hostname,Model,Firmware,Serial Number,Mode,Device Name,Multicast IP,Stream Status,IGMP," +
                    HdmiInput.GenerateCsvHeader(1) + "," + HdmiInput.GenerateCsvHeader(2) + "," + HdmiOutput.GenerateCsvHeader(1);
            }
        }

        public string GetCsvRow()
        {
            // Needs at least two HdmiInputs and one HdmiOutputs entry, or indexing throws; values
            // are joined as written, without quoting.
            return string.Join(",", new object[] { IpAddress, Hostname, ModelName, Firmware, SerialNumber, NvxMode, FriendlyName, PrimaryMulticastIp, StreamStatus, IgmpVersion,
                HdmiInputs[0].GenerateCsvData(), HdmiInputs[1].GenerateCsvData(), HdmiOutputs[0].GenerateCsvData() });
        }

        public async void reboot(string Username = null, string Password = null)
        {
            this.StopLongpoll();
            dynamic Device = new JObject();
            Device.Device = new JObject();
            Device.Device.DeviceOperations = new JObject();
            Device.Device.DeviceOperations.Reboot = true;
            await HttpSetObject(this, Username, Password, Device);
            // Unlike RestoreViaHttp, the stored SSH host key is kept after a reboot.
            this.Deauthenticate();
        }
    }
}
