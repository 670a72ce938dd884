/*
 * Handles a checkbox click by flipping a flag and sending it to each selected device as a small
 * JSON settings object, with one HDMI field nested under the first output's first port.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private void AggregateVideoTimeoutDisable_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox)
            {
                // Flips the stored property rather than reading the checkbox, so a null value
                // becomes true.
                bool newValue = AggregateVideoTimeoutDisable != true;
                AggregateVideoTimeoutDisable = newValue;
                dynamic tempSettingsJson = new JObject();
                tempSettingsJson.Device = new JObject();
                tempSettingsJson.Device.AudioVideoInputOutput = new JObject();

                tempSettingsJson.Device.AudioVideoInputOutput.Outputs = new JArray();
                tempSettingsJson.Device.AudioVideoInputOutput.Outputs.Add(new JObject());

                tempSettingsJson.Device.AudioVideoInputOutput.Outputs[0].Ports = new JArray();
                tempSettingsJson.Device.AudioVideoInputOutput.Outputs[0].Ports.Add(new JObject());

                tempSettingsJson.Device.AudioVideoInputOutput.Outputs[0].Ports[0].Hdmi = new JObject();
                // Only this field is set, so the payload carries no other setting for the device.
                tempSettingsJson.Device.AudioVideoInputOutput.Outputs[0].Ports[0].Hdmi.VideoOutputTimeoutDisabled = newValue;

                // The same object goes to every device; an empty selection sends nothing.
                foreach (NvxDevice device in SelectedDevices)
                {
                    device.HttpSetObject(GV.Username, GV.Password, tempSettingsJson);
                }
            }
        }
    }
}
