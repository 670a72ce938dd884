/*
 * Toggles the remote-server image-refresh setting when its checkbox is clicked, then pushes the
 * new value to every selected device. The flag in the shared settings is flipped first, and a
 * nested JSON object carrying only that flag is then sent to each device with the global
 * credentials.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private void AggregateServerRefresh_OnClick(object sender, RoutedEventArgs e)
        {
            //we get the same event for the checkbox and the associated label  ...
            CheckBox _ch = sender as CheckBox;
            // Only a CheckBox sender gets past this check, so a click that reports the label as
            // sender changes nothing.
            if (_ch != null)
            {
                // A true value becomes false, and any other value becomes true.
                AggregateSettings.RemoteServer.IsRefreshImageEnabled =
                    AggregateSettings.RemoteServer.IsRefreshImageEnabled == true ? false : true;
                bool _isRefreshImageEnabled = AggregateSettings.RemoteServer.IsRefreshImageEnabled == true;
                // Each level is created before its child is assigned, so the payload holds just
                // Device.BackgroundImage.Outputs.Output1.RemoteServer.IsRefreshImageEnabled.
                dynamic _settingsValue = new JObject();
                _settingsValue.Device = new JObject();
                _settingsValue.Device.BackgroundImage = new JObject();
                _settingsValue.Device.BackgroundImage.Outputs = new JObject();
                _settingsValue.Device.BackgroundImage.Outputs.Output1 = new JObject();
                _settingsValue.Device.BackgroundImage.Outputs.Output1.RemoteServer = new JObject();
                _settingsValue.Device.BackgroundImage.Outputs.Output1.RemoteServer.IsRefreshImageEnabled = _isRefreshImageEnabled;
                // With no devices selected, nothing is sent, yet the local flag stays toggled.
                foreach (var _device in SelectedDevices)
                {
                    _device.HttpSetObject(GV.Username, GV.Password, _settingsValue);
                }
            }
        }
    }
}
