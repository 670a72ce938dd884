/*
 * Handles a video-source combobox change for an NVX device using the selection arguments stored in
 * NvxVideoSourceArgs, which each return path below clears. Invalid choices are reverted in the
 * combobox. A valid new source is written to the device as JSON over HTTP, and the DeviceSpecific
 * path is re-read on a background thread after a delay.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Video source
        private async void ApplyNvxVideoSourceChange(object sender)
        {
            if (NvxVideoSourceArgs != null)
            {
                var combobox = sender as ComboBox;
                var d = combobox.DataContext as NvxDevice;

                // Both lists must be non-empty because the first removed item and the first added
                // item are read below.
                if(NvxVideoSourceArgs.Value.e.RemovedItems.Count > 0 && NvxVideoSourceArgs.Value.e.AddedItems.Count > 0)
                {
                    var oldKey = (eNvxVideoSource)((KeyValuePair<Enum, string>)NvxVideoSourceArgs.Value.e.RemovedItems[0]).Key;
                    var newKey = (eNvxVideoSource)((KeyValuePair<Enum, string>)NvxVideoSourceArgs.Value.e.AddedItems[0]).Key;
                    
                    if(oldKey == newKey)
                    {
                        NvxVideoSourceArgs = null;
                        return;
                    }
                    // An Unknown value on either side restores the previous item instead of
                    // sending anything.
                    if(oldKey == eNvxVideoSource.Unknown || newKey == eNvxVideoSource.Unknown)
                    {
                        combobox.SelectedItem = NvxVideoSourceArgs.Value.e.RemovedItems[0];
                        NvxVideoSourceArgs = null;
                        return;
                    }
                    if(d.NvxMode == eNvxMode.Transmitter && newKey == eNvxVideoSource.Stream)
                    {
                        combobox.SelectedItem = NvxVideoSourceArgs.Value.e.RemovedItems[0];
                        MessageBox.Show("\"Stream\" source is only valid for receivers.", "Invalid Video Source");
                        NvxVideoSourceArgs = null;
                        return;
                    }

                    // Builds {"Device":{"DeviceSpecific":{"VideoSource":...}}}, turning
                    // underscores in the enum name into hyphens, so a value named "A_B" is sent as
                    // "A-B".
                    dynamic json = new JObject();
                    json.Device = new JObject();
                    json.Device.DeviceSpecific = new JObject();
                    json.Device.DeviceSpecific.VideoSource = newKey.ToString().Replace("_", "-");

                    await d.HttpSetObject(GV.Username, GV.Password, json);

                    // Waits one second on a separate thread, keeping the UI thread free, then
                    // queries DeviceSpecific to read the source back from the device.
                    new Thread(() =>
                    {
                        Thread.Sleep(1000);
                        d.QueryPath(GV.Username, GV.Password, "DeviceSpecific");
                    })
                    .Start();
                }
                NvxVideoSourceArgs = null;
            }
            return;
        }
        #endregion

    }
}
