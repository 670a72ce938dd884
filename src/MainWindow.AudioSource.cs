/*
 * Handles a user's change of audio source in a per-device combo box. It reads the pending
 * selection-change arguments stored in NvxAudioSourceModeArgs, not its own event argument. Invalid
 * choices are rejected by restoring the previous item; otherwise the new mode is sent to the
 * device over HTTP, and the device's DeviceSpecific data is read back a second later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Threading;
using Renci.SshNet;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.Http.Headers;
using System.Windows.Media.TextFormatting;
using Newtonsoft.Json;
using System.Security.Claims;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using Microsoft.VisualBasic.Devices;
using System.Windows.Ink;
using System.Windows.Media.Effects;
using System.Xml.Serialization;
using System.Windows.Media.Media3D;
using System.Management;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void ApplyNvxAudioSourceModeChange(object sender, SelectionChangedEventArgs e)
        {
            // With nothing pending there is no change to apply, so the method relies on the field
            // being set before it runs.
            if (NvxAudioSourceModeArgs == null)
                return;

            var combo = sender as ComboBox;
            // Each combo box is bound to its NvxDevice, which receives the update.
            var device = combo.DataContext as NvxDevice;

            // A selection without both a removed and an added item changes nothing.
            if (NvxAudioSourceModeArgs.Value.e.RemovedItems.Count > 0
                && NvxAudioSourceModeArgs.Value.e.AddedItems.Count > 0)
            {
                // Items are nullable key/value pairs whose enum key is the audio source mode.
                var oldValue = (eNvxAudioSourceMode)(NvxAudioSourceModeArgs.Value.e.RemovedItems[0] as KeyValuePair<Enum, string>?).Value.Key;
                var newValue = (eNvxAudioSourceMode)(NvxAudioSourceModeArgs.Value.e.AddedItems[0] as KeyValuePair<Enum, string>?).Value.Key;

                if (oldValue != newValue)
                {
                    if (oldValue == eNvxAudioSourceMode.Unknown
                        || newValue == eNvxAudioSourceMode.Unknown) // [INT-3111]: Let's not allow the user to change to Unknown, since it's not a valid mode
                    {
                        // Restoring the removed item puts the combo box back on the previous mode.
                        combo.SelectedItem = NvxAudioSourceModeArgs.Value.e.RemovedItems[0];
                    }
                    else if (device.NvxMode == eNvxMode.Transmitter
                        && (newValue.ToString().Equals(eNvxAudioSourceMode.PrimaryStreamAudio.ToString())
                            || newValue.ToString().Equals(eNvxAudioSourceMode.SecondaryStreamAudio.ToString())))
                    {
                        combo.SelectedItem = NvxAudioSourceModeArgs.Value.e.RemovedItems[0];
                        MessageBox.Show($"\"Stream\" sources are only valid for receivers."
                            , "Invalid Audio Source");
                    }
                    else
                    {
                        // Builds the nested payload Device.DeviceSpecific.AudioSource holding the
                        // mode name.
                        dynamic obj = new JObject();
                        obj.Device = new JObject();
                        obj.Device.DeviceSpecific = new JObject();
                        obj.Device.DeviceSpecific.AudioSource = newValue.ToString().Replace("_", "-");    // value must use hyphens [INT-2804]
                        await device.HttpSetObject(GV.Username, GV.Password, obj);
                        // The read-back runs on its own thread after a one-second pause, so the UI
                        // thread is not blocked.
                        new Thread(() => { Thread.Sleep(1000); device.QueryPath(GV.Username, GV.Password, "DeviceSpecific"); }).Start();
                    }
                }
            }

            // Clearing the field makes a later call without new arguments return at once.
            NvxAudioSourceModeArgs = null;
        }
    }
}
