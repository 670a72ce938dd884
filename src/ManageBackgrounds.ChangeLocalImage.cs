using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// This method is called when an image is selected from the ListBox of local images.
        /// The function first checks to see if local image selection has changed, then loops
        /// through all of the devices and updates the background image property to be the
        /// selected from the ListBox
        /// </summary>
        /// <param name="sender">SelectionChanged Event</param>
        private async Task ChangeLocalImage(object sender)
        {
            // Calculates if the SelectionChanged event args were for both adding an image and removing an image
            if (AggregateLocalImageArgs != null && AggregateLocalImageArgs.Value.e.AddedItems.Count > 0)
            {
                // Checking if the SelectionChanged event was an event where some value was removed and added, only possible by clicking
                if (!(AggregateLocalImageArgs.Value.e.RemovedItems.Count > 0 && AggregateLocalImageArgs.Value.e.AddedItems[0].ToString() == AggregateLocalImageArgs.Value.e.RemovedItems[0].ToString()))
                {
                    // The JSON object being constructed is Device > BackgroundImage > Outputs > Output1 > Local with the image name
                    dynamic json = new Newtonsoft.Json.Linq.JObject();
                    // Each level must exist as a JObject before a child is set on it, because
                    // reading a missing member through dynamic yields null and the next assignment
                    // would fail.
                    json.Device = new Newtonsoft.Json.Linq.JObject();
                    json.Device.BackgroundImage = new Newtonsoft.Json.Linq.JObject();
                    json.Device.BackgroundImage.Outputs = new Newtonsoft.Json.Linq.JObject();
                    json.Device.BackgroundImage.Outputs.Output1 = new Newtonsoft.Json.Linq.JObject();
                    json.Device.BackgroundImage.Outputs.Output1.Local = new Newtonsoft.Json.Linq.JObject();
                    // Only the first added item is used, and its ToString() value becomes the
                    // image name.
                    json.Device.BackgroundImage.Outputs.Output1.Local.ImageName = AggregateLocalImageArgs.Value.e.AddedItems[0].ToString();
                    // Devices are awaited one after another in SelectedDevices order, all
                    // receiving the same object; an empty selection sends nothing.
                    foreach (var device in SelectedDevices)
                        await device.HttpSetObject(GV.Username, GV.Password, json);
                }
            }
            // Runs even when nothing was sent, including a re-selection of the same image.
            AggregateLocalImageArgs = null; // Set the aggregate event args back to null so another SelectionChanged event will be processed
        }
    }
}
