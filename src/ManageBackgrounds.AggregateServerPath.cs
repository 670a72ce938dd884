/*
 * Applies an edited server path: when the text box loses focus without a validation error, the
 * text is saved to the aggregate settings and sent to each selected device.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private void AggregateServerPath_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Text flagged invalid by binding validation is neither stored nor sent.
            if (sender is TextBox textBox && !Validation.GetHasError(textBox))
            {
                AggregateSettings.RemoteServer.ServerPath = textBox.Text;

                // The nested keys spell out the path down to Output1's remote server path, and
                // that is the only value in the object.
                JObject api = new JObject { ["Device"] = new JObject { ["BackgroundImage"] = new JObject { ["Outputs"] = new JObject { ["Output1"] = new JObject { ["RemoteServer"] = new JObject { ["ServerPath"] = textBox.Text } } } } } };

                foreach (NvxDevice device in SelectedDevices)
                {
                    device.HttpSetObject(GV.Username, GV.Password, api);
                }
            }
        }
    }
}
