/*
 * Handles a mode change picked in an NVX device's combo box. If the user confirms, it sends the
 * new mode to the device over HTTP and then re-reads the device's DeviceSpecific settings on a
 * background thread. The old and new values come from the stored NvxModeArgs, which this handler
 * clears once it has dealt with them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Color = System.Drawing.Color;
using MessageBox = System.Windows.MessageBox;

namespace NVXTool
{
    public partial class MainWindow
    {

        private async void ApplyNvxModeChange(object sender, SelectionChangedEventArgs e)
        {
            // Acts only when NvxModeArgs holds a pending selection; its stored event args, not
            // this call's own e, supply the old and new modes.
            if (NvxModeArgs != null)
            {
                var comboBox = sender as ComboBox;
                var nvxDevice = comboBox.DataContext as NvxDevice;

                // Requires both an old and a new item that differ, so a first selection with
                // nothing removed is ignored.
                if (NvxModeArgs.Value.e.RemovedItems.Count > 0 &&
                    NvxModeArgs.Value.e.AddedItems.Count > 0 &&
                    NvxModeArgs.Value.e.RemovedItems[0] != NvxModeArgs.Value.e.AddedItems[0])
                {
                    // A change from or to Unknown is undone at once, without asking the user.
                    if ((eNvxMode)NvxModeArgs.Value.e.RemovedItems[0] == eNvxMode.Unknown ||
                        (eNvxMode)NvxModeArgs.Value.e.AddedItems[0] == eNvxMode.Unknown)
                    {
                        comboBox.SelectedItem = NvxModeArgs.Value.e.RemovedItems[0];
                    }
                    else
                    {
                        if (MessageBox.Show("The device will be rebooted and need to be rediscovered once complete. Do you want to continue?", "Reboot Required", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            var newMode = (eNvxMode)NvxModeArgs.Value.e.AddedItems[0];

                            // Produces JSON shaped as
                            // {"Device":{"DeviceSpecific":{"DeviceMode":"<enum name>"}}}, using
                            // the enum member's name as the value.
                            dynamic body = new JObject();
                            body.Device = new JObject();
                            body.Device.DeviceSpecific = new JObject();
                            body.Device.DeviceSpecific.DeviceMode = newMode.ToString();

                            await nvxDevice.HttpSetObject(GV.Username, GV.Password, body);

                            // The one-second wait runs on a separate thread, so the UI thread is
                            // not blocked before the query.
                            new Thread(() =>
                            {
                                Thread.Sleep(1000);
                                nvxDevice.QueryPath(GV.Username, GV.Password, "DeviceSpecific");
                            }).Start();
                        }
                        else
                        {
                            // Declining puts the combo box back to the previous mode.
                            comboBox.SelectedItem = NvxModeArgs.Value.e.RemovedItems[0];
                        }
                    }
                }
                // Cleared after handling, so each stored selection is processed once.
                NvxModeArgs = null;
            }
        }




    }
}
