/*
 * Handles a click by asking the clicked device to start its receive stream, sending a nested JSON
 * update with the shared credentials.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void StartNaxRxInitiation(object sender, RoutedEventArgs e)
        {
            NvxDevice device = (sender as Button).DataContext as NvxDevice;
            // Nothing is sent while automatic initiation is on.
            if(device != null && device.NaxRxAutoInitiation == false)
            {
                dynamic jObj = new JObject();
                jObj.Device = new JObject();
                jObj.Device.NaxAudio = new JObject();
                jObj.Device.NaxAudio.NaxRx = new JObject();
                // The stream id becomes the key, giving
                // Device.NaxAudio.NaxRx.NaxRxStreams[id].StartRequested = true.
                jObj.Device.NaxAudio.NaxRx.NaxRxStreams = new JObject(new JProperty(device.NaxStreamId, new JObject(
                    new JProperty("StartRequested", true))));

                await device.HttpSetObject(GV.Username, GV.Password, jObj);

            }

        }
    }
}
