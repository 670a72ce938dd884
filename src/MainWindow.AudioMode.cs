/*
 * Handles the closing of a device's audio-mode drop-down by acting on the selection change held in
 * NvxAudioModeArgs. It compares the removed and added modes. A change to or from Unknown is undone
 * in the combo box. Any other change is sent to the device as an HTTP settings update, and the
 * device's DeviceSpecific data is re-queried a second later. The stored change is cleared
 * afterwards, so each change is acted on only once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;

using Microsoft.ApplicationInsights;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Microsoft.Win32;
using System.Security.AccessControl;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void ComboBox_NvxAudioMode_DropDownClosed(object sender, EventArgs e)
        {
            // Nothing happens unless a selection change was stored in NvxAudioModeArgs before the
            // drop-down closed.
            if (this.NvxAudioModeArgs != null)
            {
                ComboBox comboBox = sender as ComboBox;
                NvxDevice device = comboBox.DataContext as NvxDevice;
                // Both lists must be non-empty, because index 0 of each holds the mode being left
                // and the mode being chosen.
                if (this.NvxAudioModeArgs.Value.e.RemovedItems.Count > 0 && this.NvxAudioModeArgs.Value.e.AddedItems.Count > 0)
                {
                    KeyValuePair<Enum, string> selectedValuePairOld = (KeyValuePair<Enum, string>)this.NvxAudioModeArgs.Value.e.RemovedItems[0];
                    eNvxAudioMode enumOld = (eNvxAudioMode)selectedValuePairOld.Key;
                    KeyValuePair<Enum, string> selectedValuePairNew = (KeyValuePair<Enum, string>)this.NvxAudioModeArgs.Value.e.AddedItems[0];
                    eNvxAudioMode enumNew = (eNvxAudioMode)selectedValuePairNew.Key;
                    if (enumOld != enumNew)
                    {
                        // A switch to or from Unknown is refused by putting the removed item back
                        // as the selection, without contacting the device.
                        if (enumOld == eNvxAudioMode.Unknown || enumNew == eNvxAudioMode.Unknown)
                        {
                            comboBox.SelectedItem = this.NvxAudioModeArgs.Value.e.RemovedItems[0];
                        }
                        else
                        {
                            string newMode = enumNew.ToString();

                            // Builds {"Device":{"DeviceSpecific":{"AudioMode":newMode}}}, where
                            // newMode is the enum name of the chosen mode.
                            dynamic JRoot = new JObject();
                            JRoot.Device = new JObject();
                            JRoot.Device.DeviceSpecific = new JObject();
                            JRoot.Device.DeviceSpecific.AudioMode = newMode;

                            await device.HttpSetObject(this.GV.Username, this.GV.Password, JRoot);
                            // Runs on its own thread so the one-second wait does not block the UI;
                            // the DeviceSpecific query, where AudioMode is read, starts only after the settings update has been
                            // awaited.
                            Thread resetThread = new Thread(new ThreadStart(() =>
                            {
                                Thread.Sleep(1000);
                                device.QueryPath(this.GV.Username, this.GV.Password, "DeviceSpecific");
                            }));
                            resetThread.Start();
                        }
                    }
                }
                // Cleared on every path inside the outer check, so the next close acts only on a
                // new change.
                this.NvxAudioModeArgs = null;
            }
        }
    }
}
