/*
 * Registers a custom EDID name on the device and then binds that name to an output port, building
 * nested JSON patches and sending each one through HttpSetObject. HttpNvxEdidAssign calls
 * HttpRegisterEdidName first, so the name is in the custom list before an output refers to it.
 * Both methods return HttpLoggedIn after sending, not a result for each request.
 */
#region Using

using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

#endregion

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        #region Public Methods

        public async Task<bool> HttpRegisterEdidName(string EdidName, string Username, string Password)
        {
            dynamic EmptyData = new JObject();
            EmptyData.Device = new JObject();
            EmptyData.Device.EdidMgmnt = new JObject();
            // The EDID name becomes a property key whose value is an empty object.
            EmptyData.Device.EdidMgmnt.CustomEdidList = new JObject(new JProperty(EdidName, new JObject()));
            await HttpSetObject(this, Username, Password, EmptyData);
            // Requests the AudioVideoInputOutput path after the name has been sent.
            QueryPath(Username, Password, "AudioVideoInputOutput");
            return HttpLoggedIn;
        }

        public async Task<bool> HttpNvxEdidAssign(int Port, NvxDevice.Edid NewEdid, string Username, string Password)
        {
            NvxDevice.ProgramLog.LogMessageBusy("Assigning EDID at Port " + Port.ToString() + ".");
            await HttpRegisterEdidName(NewEdid.Name, Username, Password);            
            dynamic insertJson = new JObject();
            insertJson.Device = new JObject();
            insertJson.Device.AudioVideoInputOutput = new JObject();
            insertJson.Device.AudioVideoInputOutput.Outputs = new JArray();
            // Outputs are addressed by array position, so empty entries come before the port.
            for (int i = 0; i <= Port; i++)
                insertJson.Device.AudioVideoInputOutput.Outputs.Add(new JObject());       // Create a port to write
            // For Port 2 the loop adds entries 0, 1 and 2, and only entry 2 gets the Edid field.
            insertJson.Device.AudioVideoInputOutput.Outputs[Port].Edid = NewEdid.Name;      // By Name
            await HttpSetObject(this, Username, Password, insertJson);              // Send it
            // Clears the busy state set when the assignment started.
            NvxDevice.ProgramLog.LogMessageNotBusy();
            return HttpLoggedIn;
        }
        #endregion // Public Methods

        #region Private Methods

        #endregion // Private Methods
    }
}
