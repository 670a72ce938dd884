/*
 * Sends a device's new background aspect ratio mode, picked in a combo box, to that device over
 * HTTP. The handler reads the selection from the stored AspectRatioModeArgs rather than its own
 * event arguments, and clears that field before it returns so a later change starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Encoding = System.Text.Encoding;
using Path = System.IO.Path;
using Uri = System.Uri;

namespace NVXTool {
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window, System.ComponentModel.INotifyPropertyChanged {

        private async void ApplyAspectRatioModeChange(object sender, SelectionChangedEventArgs e) {
            // Nothing was stored, so this selection change is ignored.
            if (AspectRatioModeArgs == null) { return; }

            ComboBox comboBox = sender as ComboBox;
            NvxDevice device = comboBox.DataContext as NvxDevice;

            // Only the replacement of one item by another is sent; a first selection or a cleared
            // selection leaves the device alone.
            if (AspectRatioModeArgs.Value.e.RemovedItems.Count > 0 &&
               AspectRatioModeArgs.Value.e.AddedItems.Count > 0) {
                eNvxBackgroundAspect oldVal = (eNvxBackgroundAspect)((KeyValuePair < Enum, string >)AspectRatioModeArgs.Value.e.RemovedItems[0]).Key;
                eNvxBackgroundAspect newVal = (eNvxBackgroundAspect)((KeyValuePair < Enum, string >)AspectRatioModeArgs.Value.e.AddedItems[0]).Key;

                if (oldVal == newVal) {
                    AspectRatioModeArgs = null;
                    return;
                }

                // Unknown is never sent in either direction; instead the combo box is put back to
                // the previous item.
                if (oldVal == eNvxBackgroundAspect.Unknown || newVal == eNvxBackgroundAspect.Unknown) {
                    comboBox.SelectedItem = AspectRatioModeArgs.Value.e.RemovedItems[0];
                    AspectRatioModeArgs = null;
                    return;
                }

                // Builds {Device:{BackgroundImage:{Outputs:{Output1:{ImageDisplayMode:n}}}}},
                // where n is the enum's integer value; only output 1 is set.
                dynamic body = new JObject();
                body.Device = new JObject();
                body.Device.BackgroundImage = new JObject();
                body.Device.BackgroundImage.Outputs = new JObject();
                body.Device.BackgroundImage.Outputs.Output1 = new JObject();
                body.Device.BackgroundImage.Outputs.Output1.ImageDisplayMode = (int)newVal;
                await device.HttpSetObject(GV.Username, GV.Password, body);
            }

            AspectRatioModeArgs = null;
        }

    }
}
