/*
 * Handles a click on a device's checkbox by building a nested JSON object that sets the background
 * image enable flag for Output1, then handing it to HttpSetObject with the credentials held in GV.
 */
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window
    {
        private void BackgroundEnable_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                // Clicks on checkboxes not bound to an NvxDevice send nothing.
                if (checkBox.DataContext is NvxDevice device)
                {
                    // Each nested JObject must exist before its child property is assigned through
                    // dynamic.
                    dynamic bgImgProps = new Newtonsoft.Json.Linq.JObject();
                    bgImgProps.Device = new Newtonsoft.Json.Linq.JObject();
                    bgImgProps.Device.BackgroundImage = new Newtonsoft.Json.Linq.JObject();
                    bgImgProps.Device.BackgroundImage.Outputs = new Newtonsoft.Json.Linq.JObject();
                    bgImgProps.Device.BackgroundImage.Outputs.Output1 = new Newtonsoft.Json.Linq.JObject();
                    // Sends the inverse of the device's stored setting (true while still unknown);
                    // the checkbox's own IsChecked is never read.
                    bgImgProps.Device.BackgroundImage.Outputs.Output1.IsEnabled = device.BackgroundSettings.IsEnabled == true ? false : true;
                    HttpSetObject(device, GV.Username, GV.Password, bgImgProps);
                }
            }
        }
    }
}
