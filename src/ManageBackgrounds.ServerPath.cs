/*
 * When a server-path text box loses focus with no validation error, builds a nested JSON object
 * with its text as the remote server path for output 1 and passes it, with the GV credentials, to
 * HttpSetObject for the device bound to that box.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;


namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private void ServerPath_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Nothing is sent if the sender is not a TextBox or its binding reports a validation
            // error.
            if (tb != null && !Validation.GetHasError(tb))
            {
                // The target device is the box's DataContext; any other type is ignored.
                NvxDevice device = tb.DataContext as NvxDevice;

                if (device != null)
                {
                    // Each level must exist before its child is assigned, giving
                    // Device.BackgroundImage.Outputs.Output1.RemoteServer.ServerPath.
                    dynamic DeviceData = new Newtonsoft.Json.Linq.JObject();
                    DeviceData.Device = new Newtonsoft.Json.Linq.JObject();
                    DeviceData.Device.BackgroundImage = new Newtonsoft.Json.Linq.JObject();
                    DeviceData.Device.BackgroundImage.Outputs = new Newtonsoft.Json.Linq.JObject();
                    DeviceData.Device.BackgroundImage.Outputs.Output1 = new Newtonsoft.Json.Linq.JObject();
                    DeviceData.Device.BackgroundImage.Outputs.Output1.RemoteServer = new Newtonsoft.Json.Linq.JObject();
                    DeviceData.Device.BackgroundImage.Outputs.Output1.RemoteServer.ServerPath = tb.Text;

                    HttpSetObject(device, GV.Username, GV.Password, DeviceData);
                }
            }
        }
    }
}
