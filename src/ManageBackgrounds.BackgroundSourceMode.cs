/*
 * Handles a changed background source selection for one device by sending the new source to that
 * device over HTTP, or by putting back the previous selection when either side is Unknown. It acts
 * on the selection change stored in BackgroundSourceModeArgs rather than its own e argument, and
 * then clears that field.
 */
namespace NVXTool {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    public partial class ManageBackgrounds : Window, INotifyPropertyChanged {
        private async void ApplyBackgroundSourceModeChange(
          object sender,
          SelectionChangedEventArgs e) {
            // With no stored change there is nothing to apply.
            if (!BackgroundSourceModeArgs.HasValue) { return; }

            ComboBox comboBox = sender as ComboBox;
            NvxDevice device = comboBox.DataContext as NvxDevice;
            // Both lists need an item; otherwise nothing is sent, but the stored change is still
            // cleared.
            if (BackgroundSourceModeArgs.Value.e.RemovedItems.Count > 0 && BackgroundSourceModeArgs.Value.e.AddedItems.Count > 0) {
                eNvxBackgroundSource removedSource = (eNvxBackgroundSource)((KeyValuePair<Enum, string>)BackgroundSourceModeArgs.Value.e.RemovedItems[0]).Key;
                eNvxBackgroundSource addedSource = (eNvxBackgroundSource)((KeyValuePair<Enum, string>)BackgroundSourceModeArgs.Value.e.AddedItems[0]).Key;
                if (removedSource != addedSource) {
                    if (removedSource == eNvxBackgroundSource.Unknown || addedSource == eNvxBackgroundSource.Unknown) {
                        // Restores the removed item so Unknown is neither chosen nor replaced.
                        comboBox.SelectedItem = BackgroundSourceModeArgs.Value.e.RemovedItems[0];
                    } else {
                        // Builds Device.BackgroundImage.Outputs.Output1.HostBackgroundImage,
                        // holding the new enum member's name as text.
                        dynamic jObject = new Newtonsoft.Json.Linq.JObject();
                        jObject.Device = new Newtonsoft.Json.Linq.JObject();
                        jObject.Device.BackgroundImage = new Newtonsoft.Json.Linq.JObject();
                        jObject.Device.BackgroundImage.Outputs = new Newtonsoft.Json.Linq.JObject();
                        jObject.Device.BackgroundImage.Outputs.Output1 = new Newtonsoft.Json.Linq.JObject();
                        jObject.Device.BackgroundImage.Outputs.Output1.HostBackgroundImage = addedSource.ToString();
                        await device.HttpSetObject(GV.Username, GV.Password, jObject);
                    }
                }
            }
            // Not reached if the HTTP call throws, so the stored change then stays set.
            BackgroundSourceModeArgs = null;
        }
    }
}
