/*
 * Sends the given credentials through HttpSetObject with a nested JSON object holding one empty
 * local image entry, then returns HttpLoggedIn.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        public async Task<bool> InitialLoginToHttp(int Index, string Username, string Password)
        {
            // Set up the object to hold our commands and initalizes all the values we need
            dynamic obj = new JObject();
            obj.Device = new JObject();
            obj.Device.ImageMgmnt = new JObject();
            obj.Device.ImageMgmnt.LocalImages = new JObject();
            // D2 pads the index to two digits, so Index 3 gives the key Image03 and Index 12 gives
            // Image12.
            obj.Device.ImageMgmnt.LocalImages.Add(new JProperty(String.Format("Image{0:D2}", Index), new JObject()));

            await HttpSetObject(Username, Password, obj);
            return HttpLoggedIn;
        }
    }
}
