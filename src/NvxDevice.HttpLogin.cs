/*
 * Performs an HTTP login by sending a minimal nested JSON object with the given credentials
 * through HttpSetObject, then reporting HttpLoggedIn.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.ApplicationInsights;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NVXTool
{
    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        #region Login
        public async Task<bool> HttpLogin(string Username = "admin", string Password = "admin")
        {
            // Each nested JObject must exist before its child is assigned; Subscriptions stays
            // empty.
            dynamic test = new JObject();
            test.Device = new JObject();
            test.Device.XioSubscription = new JObject();
            test.Device.XioSubscription.Subscriptions = new JObject();
            await HttpSetObject(Username, Password, test);
            // Read after the await, once HttpSetObject has finished.
            return HttpLoggedIn;
        }
        #endregion
    }
}
