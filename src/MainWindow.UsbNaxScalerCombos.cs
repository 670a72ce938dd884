/*
 * Combo box handlers on the main window that record a selection while a dropdown is open and act
 * on it only when the dropdown closes. Each SelectionChanged handler stores the sender and event
 * args as a pair in a field, each DropDownOpened handler clears that field, and each close handler
 * reads it. For the USB mode box, the close handler either restores the previous mode or sends the
 * new one to the device as JSON on a background thread. The NAX close handlers hand off to shared
 * apply methods, and the scaler resolution box will not stay open for transmitters.
 */
using Microsoft.ApplicationInsights;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region NVX USB ComboBox

        private void NvxUsbMode_DropDownClosed(object sender, EventArgs e)
        {
            
            // A null pair means no selection was recorded, so closing the list without picking
            // anything sends nothing.
            if (NvxUsbModeArgs.HasValue)
            {
                ComboBox cb = (sender as ComboBox);
                NvxDevice dev = cb.DataContext as NvxDevice;
                // Both a removed and an added item are required, so a selection with no previous
                // value is not treated as a mode change.
                if (NvxUsbModeArgs.Value.e.RemovedItems.Count > 0 && NvxUsbModeArgs.Value.e.AddedItems.Count > 0 && NvxUsbModeArgs.Value.e.RemovedItems[0] != NvxUsbModeArgs.Value.e.AddedItems[0])
                {
                    if ((eNvxUsbMode)NvxUsbModeArgs.Value.e.RemovedItems[0] == eNvxUsbMode.Unknown || (eNvxUsbMode)NvxUsbModeArgs.Value.e.AddedItems[0] == eNvxUsbMode.Unknown)
                    {
                        // A change from Unknown or to Unknown is not sent; the previous mode is
                        // put back instead.
                        cb.SelectedItem = NvxUsbModeArgs.Value.e.RemovedItems[0];
                    }
                    else
                    {
                        eNvxUsbMode val = (eNvxUsbMode)NvxUsbModeArgs.Value.e.AddedItems[0];

                        // Builds {"Device":{"Usb":{"UsbPorts":[{"Mode":"<mode name>"}]}}}, which
                        // sets the mode of the first USB port only.
                        dynamic payload = new JObject();
                        payload.Device = new JObject();
                        payload.Device.Usb = new JObject();
                        payload.Device.Usb.UsbPorts = new JArray();
                        payload.Device.Usb.UsbPorts.Add(new JObject());
                        payload.Device.Usb.UsbPorts[0].Mode = val.ToString();

                        // The request runs off the UI thread. The lambda captures dev and payload, so
                        // later UI changes do not alter what is sent.
                        Thread bnd = new Thread(async delegate ()
                        {
                            await dev.HttpSetObject(GV.Username, GV.Password, payload);
                        });
                        bnd.Start();
                    }
                }
                // The pair is cleared whether the change was sent, reverted or ignored, so the
                // same selection cannot be applied at a later close.
                NvxUsbModeArgs = null;
            }
        }
        #endregion


        #region NAX TX

        /// <summary>
        /// Clearing on open means a later close acts only on a selection made while the list was
        /// open.
        /// </summary>
        private void NaxTxMode_DropDownOpened(object sender, EventArgs e)
        {
            NaxTxModeArgs = null;
        }

        private void NaxTxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NaxTxModeArgs = new SelectionChangedArgsPair(sender, e);
        }

        private void NaxTxMode_DropDownClosed(object sender, EventArgs e)
        {
            // The close handler does nothing itself and passes the sender to the shared apply
            // step.
            ApplyNaxTxModeChange(sender, null);
        }
        #endregion

        #region NAX RX

        private void NaxRxMode_DropDownOpened(object sender, EventArgs e)
        {
            NaxRxModeArgs = null;
        }

        private void NaxRxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NaxRxModeArgs = new SelectionChangedArgsPair(sender, e);
        }

        private void NaxRxMode_DropDownClosed(object sender, EventArgs e)
        {
            ApplyNaxRxModeChange(sender);
        }
        #endregion

        #region NVC1
        private void NvxScalerResolution_DropDownOpened(object sender, EventArgs e)
        {
            NvxScalerResolutionArgs = null;

            ComboBox cb = sender as ComboBox;
            NvxDevice dev = cb.DataContext as NvxDevice;
            // Closing the list immediately on a transmitter keeps the user from choosing a
            // resolution.
            if (dev.NvxMode == eNvxMode.Transmitter)
                cb.IsDropDownOpen = false;
        }


        private void NvxScalerResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The choice is only recorded here and is not sent to the device.
            NvxScalerResolutionArgs = new SelectionChangedArgsPair(sender, e);
        }
        #endregion
    }
}
