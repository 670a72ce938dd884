/*
 * When a video-timeout text box loses focus, this handler parses its text as an integer and sends
 * it to the device bound to that box. Nothing is sent if the box has a validation error, is not
 * bound to an NvxDevice, or holds text that does not parse as an int. The value is wrapped in a
 * nested JSON object and posted with the shared global credentials.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private void VideoTimeout_LostFocus(object sender, RoutedEventArgs e)
        {
            if ((sender as TextBox) is TextBox textBox && !Validation.GetHasError(textBox))
            {
                if (textBox.DataContext is NvxDevice nvxDevice)
                {
                    if (int.TryParse(textBox.Text, out int timeoutValue))
                    {
                        // The nesting
                        // Device.AudioVideoInputOutput.Outputs[0].Ports[0].VideoTimeout holds only
                        // this one field, so only the first port of the first output is addressed.
                        dynamic nvOutp = new JObject();
                        nvOutp.Device = new JObject();
                        nvOutp.Device.AudioVideoInputOutput = new JObject();
                        nvOutp.Device.AudioVideoInputOutput.Outputs = new JArray();
                        nvOutp.Device.AudioVideoInputOutput.Outputs.Add(new JObject());
                        nvOutp.Device.AudioVideoInputOutput.Outputs[0].Ports = new JArray();
                        nvOutp.Device.AudioVideoInputOutput.Outputs[0].Ports.Add(new JObject());
                        nvOutp.Device.AudioVideoInputOutput.Outputs[0].Ports[0].VideoTimeout = timeoutValue;

                        nvxDevice.HttpSetObject(GV.Username, GV.Password, nvOutp);
                    }
                }
            }
        }
    }
}
