namespace NVXTool
{
    using System;
    using Microsoft.ApplicationInsights;
    using Microsoft.ApplicationInsights.Extensibility;
    using Newtonsoft.Json.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;

    public partial class NvxDevice : DiscoveredDevice, IErrorLog
    {
        public async void restore(string Username = null, string Password = null)
        {
            // Polling stops before the command is sent, so no status request runs alongside it.
            this.StopLongpoll();
            // Builds {"Device":{"DeviceOperations":{"Restore":true}}}. Each level must exist as a
            // JObject before its child is assigned.
            dynamic Device = new JObject();
            Device.Device = new JObject();
            Device.Device.DeviceOperations = new JObject();
            Device.Device.DeviceOperations.Restore = true;
            await HttpSetObject(this, Username, Password, Device);
            // Runs only after the request completes.
            this.Deauthenticate();
        }

        public async void reboot(string Username = null, string Password = null)
        {
            this.StopLongpoll();
            dynamic Device = new JObject();
            Device.Device = new JObject();
            Device.Device.DeviceOperations = new JObject();
            Device.Device.DeviceOperations.Reboot = true;
            await HttpSetObject(this, Username, Password, Device);
            this.Deauthenticate();
        }
    }
}
