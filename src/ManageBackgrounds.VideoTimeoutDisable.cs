/*
 * Handles a click on a checkbox bound to an NvxDevice by building a nested JSON payload that flips
 * the device's first HDMI output video timeout flag. The payload is then sent to the device with
 * the shared GV credentials.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NVXTool;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography.X509Certificates;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private void VideoTimeoutDisable_OnClick(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            // If the sender is not a CheckBox, or its DataContext is not an NvxDevice, the click
            // is ignored without sending anything.
            if (checkBox == null) return;

            NvxDevice device = checkBox.DataContext as NvxDevice;

            if (device == null) return;

            // On a dynamic JObject, assigning a member creates that property, producing
            // Device.AudioVideoInputOutput.Outputs[0].Ports[0].Hdmi.
            dynamic json = new JObject();
            json.Device = new JObject();
            json.Device.AudioVideoInputOutput = new JObject();
            json.Device.AudioVideoInputOutput.Outputs = new JArray();
            json.Device.AudioVideoInputOutput.Outputs.Add(new JObject());
            json.Device.AudioVideoInputOutput.Outputs[0].Ports = new JArray();
            json.Device.AudioVideoInputOutput.Outputs[0].Ports.Add(new JObject());
            json.Device.AudioVideoInputOutput.Outputs[0].Ports[0].Hdmi = new JObject();
            // The value sent is the negation of the device's stored flag, not the checkbox state.
            // For example, a stored false sends true.
            json.Device.AudioVideoInputOutput.Outputs[0].Ports[0].Hdmi.VideoOutputTimeoutDisabled = !device.HdmiOutputs[0].VideoOutputTimeoutDisabled;

            device.HttpSetObject(GV.Username, GV.Password, json);

        }

    }
}
