/*
 * When the test-pattern dropdown closes, applies the selection change held in NvxTestPatternArgs.
 * It reads the old and new pattern, reverts the combo box if either is Unknown, and otherwise
 * sends the new pattern to the bound device over HTTP. The stored args are then cleared.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void NotifyPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        private async void NvxTestPattern_DropDownClosed(object sender, EventArgs e)
        {
            // With no pending selection change, nothing was chosen, so there is nothing to send.
            if (!NvxTestPatternArgs.HasValue)
                return;

            ComboBox comboBox = sender as ComboBox;
            NvxDevice device = comboBox.DataContext as NvxDevice;

            // Old and new items are both needed; if either list is empty, the code skips to
            // clearing the args.
            if (NvxTestPatternArgs.Value.e.RemovedItems.Count > 0 && NvxTestPatternArgs.Value.e.AddedItems.Count > 0)
            {
                eNvxTestPattern oldPattern = (eNvxTestPattern)((KeyValuePair<Enum, string>)NvxTestPatternArgs.Value.e.RemovedItems[0]).Key;
                eNvxTestPattern newPattern = (eNvxTestPattern)((KeyValuePair<Enum, string>)NvxTestPatternArgs.Value.e.AddedItems[0]).Key;

                if (oldPattern != newPattern)
                {
                    if (oldPattern == eNvxTestPattern.Unknown || newPattern == eNvxTestPattern.Unknown)
                    {
                        // Reselecting the removed item puts the previous pattern back on screen.
                        comboBox.SelectedItem = NvxTestPatternArgs.Value.e.RemovedItems[0];
                    }
                    else
                    {
                        // Builds
                        // {Device:{TestPatternConfig:{Outputs:{Output1:{CurrentTestPattern:...}}}}}
                        // with the enum's description text as the value.
                        dynamic payload = new JObject();
                        payload.Device = new JObject();
                        payload.Device.TestPatternConfig = new JObject();
                        payload.Device.TestPatternConfig.Outputs = new JObject();
                        payload.Device.TestPatternConfig.Outputs.Output1 = new JObject();
                        payload.Device.TestPatternConfig.Outputs.Output1.CurrentTestPattern = StaticUtils.Description(newPattern);
                        await device.HttpSetObject(GV.Username, GV.Password, payload);
                    }
                }
            }

            // Reached on every path past the first check, so each later close needs a fresh
            // selection change.
            NvxTestPatternArgs = null;
        }
    }
}
