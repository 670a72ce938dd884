/*
 * Starts the device's first stream. It builds a JSON object and sends it through HttpSetObject,
 * using the transmit or the receive branch according to NvxMode. It then re-reads that branch with
 * QueryPath and returns the login state.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

#region Disable Visual Studio Warnings

#pragma warning disable

#endregion

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        public async Task<bool> StartStreams(string Username, string Password)
        {
            // Any mode other than Transmitter or Receiver sends nothing and simply returns the
            // current HttpLoggedIn value.
            if (NvxMode == eNvxMode.Transmitter)
            {
                dynamic settings = new JObject();
                settings.Device = new JObject();
                settings.Device.StreamTransmit = new JObject();
                settings.Device.StreamTransmit.Streams = new JArray();
                // The resulting body is
                // {"Device":{"StreamTransmit":{"Streams":[{"Start":true}]}}}, so only stream index
                // 0 is addressed.
                settings.Device.StreamTransmit.Streams.Add(new JObject());
                settings.Device.StreamTransmit.Streams[0].Start = true;
                await HttpSetObject(Username, Password, settings);
                // QueryPath is called only after the set request has been awaited, and is not
                // itself awaited here.
                QueryPath(Username, Password, "StreamTransmit");
            }
            else if (NvxMode == eNvxMode.Receiver)
            {
                dynamic settings2 = new JObject();
                settings2.Device = new JObject();
                settings2.Device.StreamReceive = new JObject();
                settings2.Device.StreamReceive.Streams = new JArray();
                settings2.Device.StreamReceive.Streams.Add(new JObject());
                settings2.Device.StreamReceive.Streams[0].Start = true;
                await HttpSetObject(Username, Password, settings2);
                QueryPath(Username, Password, "StreamReceive");
            }
            // The returned value is the login flag, not a confirmation that the stream started.
            return HttpLoggedIn;
        }
    }
}
