/*
 * Toggles a device's preview output when its checkbox changes, then sends only that one setting to
 * the device as a nested JSON object through HttpSetObject, using the shared GV credentials.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace NVXTool
{
    public partial class MainWindow : Window
    {
        private async void NvxShowPreview_CheckedChanged(object sender, RoutedEventArgs e)
        {
            NvxDevice device = (sender as CheckBox).DataContext as NvxDevice;
            // Runs only when the checkbox is bound to an NvxDevice.
            if (device != null)
            {
                // Inverts the stored flag instead of reading the checkbox, so the new value is
                // what gets sent.
                device.Preview.IsPreviewOutputEnabled = !device.Preview.IsPreviewOutputEnabled;
                // The dynamic JObject nesting serialises as
                // {"Device":{"Preview":{"IsPreviewOutputEnabled":true}}} when the flag is true.
                dynamic body = new JObject();
                body.Device = new JObject();
                body.Device.Preview = new JObject();
                body.Device.Preview.IsPreviewOutputEnabled = device.Preview.IsPreviewOutputEnabled;
                await HttpSetObject(device, GV.Username, GV.Password, body);
            }
        }
    }
}
