/*
 * Sends a stop command for the device's first stream, choosing the transmit or receive branch of
 * the JSON tree from the current NVX mode, then queries that same branch again. The payload is
 * posted through HttpSetObject, and the return value is the HttpLoggedIn flag.
 */
using System;
using Microsoft.ApplicationInsights;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        public async Task<bool> StopStreams(string Username, string Password)
        {
            if (NvxMode == eNvxMode.Transmitter)
            {
                dynamic o = new JObject();
                o.Device = new JObject();
                o.Device.StreamTransmit = new JObject();
                o.Device.StreamTransmit.Streams = new JArray();
                // The single empty object becomes stream index 0, so only the first stream gets
                // Stop set.
                o.Device.StreamTransmit.Streams.Add(new JObject());
                o.Device.StreamTransmit.Streams[0].Stop = true;
                await HttpSetObject(Username, Password, o);
                QueryPath(Username, Password, "StreamTransmit");
            }
            else if (NvxMode == eNvxMode.Receiver)
            {
                dynamic o = new JObject();
                o.Device = new JObject();
                o.Device.StreamReceive = new JObject();
                o.Device.StreamReceive.Streams = new JArray();
                o.Device.StreamReceive.Streams.Add(new JObject());
                o.Device.StreamReceive.Streams[0].Stop = true;
                await HttpSetObject(Username, Password, o);
                QueryPath(Username, Password, "StreamReceive");
            }
            // In any other mode nothing is sent, and the existing login state is returned
            // unchanged.
            return HttpLoggedIn;
        }
    }
}
