/*
 * Turns a change of the NAX secondary audio receive mode combo box into a device setting, using
 * the selection-change arguments held in NaxRxModeArgs. A change to or from Unknown is undone by
 * restoring the previous item. Any other change is sent to the device as a nested JSON object
 * through its HTTP set call. The helpers pass the GV credentials to the device and re-query its
 * DeviceSpecific path, its Usb path or everything.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    public partial class MainWindow
    {
        #region Event handlers

        private async void ApplyNaxRxModeChange(object sender)
        {
            if (this.NaxRxModeArgs != null)
            {
                var comboBox = sender as ComboBox;
                var device = comboBox.DataContext as NvxDevice;
                SelectionChangedEventArgs e = this.NaxRxModeArgs.Value.e;

                // Only acts when the event both removed and added an item, as when one mode is
                // switched for another.
                if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0 && e.RemovedItems[0] != e.AddedItems[0])
                {
                    if ((eNvxSecondaryStreamMode)e.RemovedItems[0] == eNvxSecondaryStreamMode.Unknown || (eNvxSecondaryStreamMode)e.AddedItems[0] == eNvxSecondaryStreamMode.Unknown)
                    {
                        // Unknown is never sent, so the combo box goes back to the mode it showed
                        // before.
                        comboBox.SelectedItem = e.RemovedItems[0];
                    }
                    else
                    {
                        var addedValue = (eNvxSecondaryStreamMode)e.AddedItems[0];

                        dynamic payload = new JObject();
                        payload.Device = new JObject();
                        payload.Device.NaxAudio = new JObject();
                        payload.Device.NaxAudio.SecondaryAudioRx = new JObject();

                        // The result is Device.NaxAudio.SecondaryAudioRx.AudioMode, holding the
                        // enum member's name as a string.
                        payload.Device.NaxAudio.SecondaryAudioRx.AudioMode = addedValue.ToString();

                        await device.HttpSetObject(this.GV.Username, this.GV.Password, payload);
                    }
                }

                // Cleared on every path, and only after the awaited request, so the same arguments
                // are not applied twice.
                this.NaxRxModeArgs = null;
            }
        }

        #endregion

        #region Device helpers
        private Task<bool> HttpSetObject(NvxDevice Device, string Username, string Password, JObject Value)
        {
            return Device.HttpSetObject(Username, Password, Value);
        }

        /// <summary>
        /// Re-reads the device-specific settings the grid's toggles change.
        /// </summary>
        private void RefreshData(NvxDevice Device)
        {
            Device.QueryPath(GV.Username, GV.Password, "DeviceSpecific");
        }

        /// <summary>
        /// Re-reads the whole device, or only its USB settings.
        /// </summary>
        private void LoadNVXDeviceDetails(NvxDevice Device, bool All)
        {
            // When All is false, only the Usb path is re-read instead of the full device.
            if (All)
                Device.QueryAll(GV.Username, GV.Password);
            else
                Device.QueryPath(GV.Username, GV.Password, "Usb");
        }
        #endregion
    }
}
