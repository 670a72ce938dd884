/*
 * Sets the HDCP receiver capability of one input by building a JSON object and sending it through
 * HttpSetObject with the given credentials. UsesAvioV2 picks between a keyed AvioV2 layout and an
 * array-based AudioVideoInputOutput layout. In both, Port is zero-based.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        public async Task<bool> SetHdcpReceiverCapability(string Username, string Password, int Port, eNvxHdcpCapability Hdcp)
        {
            dynamic json;
            // Inputs are keyed by name here, so Port 0 becomes "Input1". The value written is
            // StaticUtils.AvioV2Description of the enum, not its plain name.
            if (UsesAvioV2)
            {
                json = new JObject(
                    new JProperty("Device", new JObject(
                        new JProperty("AvioV2", new JObject(
                            new JProperty("Inputs", new JObject(
                                new JProperty($"Input{Port + 1}", new JObject(
                                    new JProperty("InputInfo", new JObject(
                                        new JProperty("Ports", new JObject(
                                            new JProperty("Port1", new JObject(
                                                new JProperty("Digital", new JObject(
                                                    new JProperty("HdcpReceiverCapability", StaticUtils.AvioV2Description(Hdcp)))))))))))))))))));
            }
            else
            {
                json = new JObject();
                json.Device = new JObject();
                json.Device.AudioVideoInputOutput = new JObject();
                json.Device.AudioVideoInputOutput.Inputs = new JArray();
                // Exactly two empty inputs are added so that Inputs[Port] can be indexed. Any Port
                // other than 0 or 1 throws when the JArray is indexed.
                json.Device.AudioVideoInputOutput.Inputs.Add(new JObject());
                json.Device.AudioVideoInputOutput.Inputs.Add(new JObject());
                json.Device.AudioVideoInputOutput.Inputs[Port].Ports = new JArray();
                json.Device.AudioVideoInputOutput.Inputs[Port].Ports.Add(new JObject());
                json.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Hdmi = new JObject();
                // The enum's name, such as Hdcp.ToString(), is written under both Hdmi and Dm of
                // the same first port.
                json.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Hdmi.HdcpReceiverCapability = Hdcp.ToString();
                json.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Dm = new JObject();
                json.Device.AudioVideoInputOutput.Inputs[Port].Ports[0].Dm.HdcpReceiverCapability = Hdcp.ToString();
            }
            // The bool from HttpSetObject is returned unchanged.
            return await HttpSetObject(Username, Password, json);
        }
    }
}
