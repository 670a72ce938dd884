/*
 * Handles focus leaving the aggregate video timeout box: integer text is stored in
 * AggregateVideoTimeout and sent as a JSON profile to every selected device. Boxes with validation
 * errors or non-integer text change nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private void AggregateVideoTimeout_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            // Any validation error on the box stops it here, so flagged input is neither stored
            // nor sent.
            if (textBox != null && !Validation.GetHasError(textBox))
            {
                if (int.TryParse(textBox.Text, out int value))
                {
                    AggregateVideoTimeout = value;
                    // The profile holds only the path
                    // Device.AudioVideoInputOutput.Outputs[0].Ports[0].VideoTimeout, so that
                    // single value is sent.
                    dynamic profile = new JObject();
                    profile.Device = new JObject();
                    profile.Device.AudioVideoInputOutput = new JObject();
                    profile.Device.AudioVideoInputOutput.Outputs = new JArray();
                    profile.Device.AudioVideoInputOutput.Outputs.Add(new JObject());
                    profile.Device.AudioVideoInputOutput.Outputs[0].Ports = new JArray();
                    profile.Device.AudioVideoInputOutput.Outputs[0].Ports.Add(new JObject());
                    profile.Device.AudioVideoInputOutput.Outputs[0].Ports[0].VideoTimeout = value;
                    // Each device gets the same profile object; with no selected devices the
                    // property still updates but nothing is sent.
                    foreach (NvxDevice device in SelectedDevices)
                    {
                        device.HttpSetObject(GV.Username, GV.Password, profile);
                    }

                }
            }

        }
    }
}
