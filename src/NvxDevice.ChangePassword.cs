/*
 * Builds a nested JSON request that sets the current user's new password and sends it to the
 * device, authenticating with the old credentials.
 */
using System;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Xml.XPath;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NVXTool.Properties;
using Renci.SshNet;

namespace NVXTool;

public partial class NvxDevice : DiscoveredDevice, IErrorLog
{
    private async void ChangePassword(string Username, string NewPassword, string Password)
    {
        // Through dynamic, assigning a property on a JObject adds that key, so each nested level
        // gets its own JObject before its children are set.
        dynamic request = new JObject();
        request.Device = new JObject();
        request.Device.Authentication = new JObject();
        request.Device.Authentication.CurrentUser = new JObject();
        request.Device.Authentication.CurrentUser.Name = Username;
        request.Device.Authentication.CurrentUser.Password = NewPassword;
        // CurrentPassword sits beside CurrentUser under Authentication, not inside it.
        request.Device.Authentication.CurrentPassword = Password;
        // Authenticates with the old Password; the new one travels only in the request body.
        await HttpSetObject(this, Username, Password, request);
    }
}
