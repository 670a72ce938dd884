/*
 * Sends a whole number typed into a background-timeout text box, when the box loses focus, as the
 * first output's display wait time to the device bound to that box.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;

namespace NVXTool {
    public partial class ManageBackgrounds : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged {
        private void BackgroundTimeout_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
            var _textBox = sender as System.Windows.Controls.TextBox;
            // Skips the send while a WPF validation rule flags the box, so only text that passed
            // binding validation is sent.
            if (_textBox != null && !System.Windows.Controls.Validation.GetHasError(_textBox)) {
                var _device = _textBox.DataContext as NvxDevice;
                if (_device != null && int.TryParse(_textBox.Text, out int result)) {
                    // With dynamic, each nested JObject must be created before its child property
                    // can be assigned.
                    dynamic _outPayload = new JObject();
                    _outPayload.Device = new JObject();
                    _outPayload.Device.BackgroundImage = new JObject();
                    _outPayload.Device.BackgroundImage.Outputs = new JObject();
                    _outPayload.Device.BackgroundImage.Outputs.Output1 = new JObject();
                    _outPayload.Device.BackgroundImage.Outputs.Output1.DisplayWaitTimeInSeconds = result;
                    // Text that does not parse as an int is never sent.
                    _device.HttpSetObject(GV.Username, GV.Password, _outPayload);
                }
            }
        }
    }
}
