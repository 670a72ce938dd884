/*
 * Handles the remote-server refresh checkbox by sending a device a JSON object that flips its
 * background-image refresh setting for output 1.
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds
    {
        private void ServerRefresh_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                // Clicks from a checkbox whose data context is not an NvxDevice do nothing.
                if (checkBox.DataContext is NvxDevice nvxDevice)
                {
                    // Each level of the nested JSON is created before its child property can be
                    // assigned through the dynamic object.
                    dynamic dynamicObject = new JObject();
                    dynamicObject.Device = new JObject();
                    dynamicObject.Device.BackgroundImage = new JObject();
                    dynamicObject.Device.BackgroundImage.Outputs = new JObject();
                    dynamicObject.Device.BackgroundImage.Outputs.Output1 = new JObject();
                    dynamicObject.Device.BackgroundImage.Outputs.Output1.RemoteServer = new JObject();
                    // The new value comes from the device's stored setting, not from the checkbox
                    // state: true becomes false, and false or null becomes true.
                    dynamicObject.Device.BackgroundImage.Outputs.Output1.RemoteServer.IsRefreshImageEnabled =
                        nvxDevice.BackgroundSettings.RemoteServer.IsRefreshImageEnabled == true ? false : true;

                    // Only this one nested setting is sent, using the shared credentials.
                    nvxDevice.HttpSetObject(GV.Username, GV.Password, dynamicObject);
                }
            }
        }
    }
}
