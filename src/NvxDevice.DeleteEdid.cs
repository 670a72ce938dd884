/*
 * Builds a nested JSON request whose Inputs array holds two entries, each with a single port whose
 * Edid.DeleteEdid carries the given name and the type Custom. It sends that request through
 * HttpSetObject, then calls QueryPath on AudioVideoInputOutput and reports the shared HttpLoggedIn
 * flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    public partial class NvxDevice
    {
        // removes the named custom EDID from the first port of both inputs
        public async Task<bool> DeleteEdidAsync(string Username, string Password, string EdidName)
        {
            // Assigning properties on the dynamic JObject creates the nested JSON keys one level
            // at a time.
            dynamic obj = new JObject();
            obj.Device = new JObject();
            obj.Device.AudioVideoInputOutput = new JObject();
            obj.Device.AudioVideoInputOutput.Inputs = new JArray();

            // first input
            obj.Device.AudioVideoInputOutput.Inputs.Add(new JObject());
            // Inputs[0] can only be indexed because the Add just above created it, so each Add
            // must come before its index.
            obj.Device.AudioVideoInputOutput.Inputs[0].Ports = new JArray();
            obj.Device.AudioVideoInputOutput.Inputs[0].Ports.Add(new JObject());
            obj.Device.AudioVideoInputOutput.Inputs[0].Ports[0].Edid = new JObject();
            obj.Device.AudioVideoInputOutput.Inputs[0].Ports[0].Edid.DeleteEdid = new JObject();
            obj.Device.AudioVideoInputOutput.Inputs[0].Ports[0].Edid.DeleteEdid.Name = EdidName;
            obj.Device.AudioVideoInputOutput.Inputs[0].Ports[0].Edid.DeleteEdid.Type = "Custom";

            // second input
            obj.Device.AudioVideoInputOutput.Inputs.Add(new JObject());
            // Inputs[1] exists only after the second Add, and it gets the same Name and Type as
            // the first.
            obj.Device.AudioVideoInputOutput.Inputs[1].Ports = new JArray();
            obj.Device.AudioVideoInputOutput.Inputs[1].Ports.Add(new JObject());
            obj.Device.AudioVideoInputOutput.Inputs[1].Ports[0].Edid = new JObject();
            obj.Device.AudioVideoInputOutput.Inputs[1].Ports[0].Edid.DeleteEdid = new JObject();
            obj.Device.AudioVideoInputOutput.Inputs[1].Ports[0].Edid.DeleteEdid.Name = EdidName;
            obj.Device.AudioVideoInputOutput.Inputs[1].Ports[0].Edid.DeleteEdid.Type = "Custom";

            // The result of HttpSetObject is not checked here.
            await HttpSetObject(Username, Password, obj);

            // refresh the port information
            QueryPath(Username, Password, "AudioVideoInputOutput");

            // Nothing here reads the device's reply, so the result is the HttpLoggedIn flag.
            return HttpLoggedIn;
        }
    }
}
