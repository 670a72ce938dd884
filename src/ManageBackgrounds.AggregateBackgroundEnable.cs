/*
 * Toggles the aggregate background setting when the checkbox is clicked, then builds one JSON
 * payload that sets output 1's background image enabled flag and sends it to each selected device,
 * discarding each send's result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window
    {
        private void AggregateBackgroundEnable_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb)
            {
                // Flips the stored flag instead of reading the checkbox, so true becomes false and
                // any other value becomes true.
                AggregateSettings.IsEnabled = AggregateSettings.IsEnabled == true ? false : true;

                // Send the Off/On once for all selected devices.
                dynamic ob = new JObject();
                // Each nested level is created before use, because assigning under a missing
                // dynamic property would fail.
                ob.Device = new JObject();
                ob.Device.BackgroundImage = new JObject();
                ob.Device.BackgroundImage.Outputs = new JObject();
                ob.Device.BackgroundImage.Outputs.Output1 = new JObject();
                ob.Device.BackgroundImage.Outputs.Output1.IsEnabled = AggregateSettings.IsEnabled == true;
                foreach (var d in SelectedDevices)
                    _ = d.HttpSetObject(GV.Username, GV.Password, ob);
            }
        }
    }
}
