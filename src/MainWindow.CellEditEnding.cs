/*
 * Handles committed cell edits in the discovered-devices grid by checking the typed text and
 * pushing the change to the device the row is bound to. The handler picks a branch from the column
 * header text, checks the value and the device's transmitter/receiver mode, then either sends SSH
 * commands or builds a nested JSON patch with dynamic JObject members and passes it to
 * HttpSetObject. Rejected input and read-only cases stop the commit and discard the typed text,
 * usually with a message box. Several successful branches also call CancelEdit, so the cell goes
 * back to its bound value instead of keeping the typed text.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using static NVXTool.StaticUtils;

namespace NVXTool
{
    public partial class MainWindow
    {
        #region Http Commands
        #region Discovered Devices Grid
        private async void DiscoveredDevicesGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits are handled; an edit the user cancels returns here with nothing
            // sent.
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            // Each row is assumed to be bound to an NvxDevice, since D is used below without a
            // null check.
            NvxDevice D = e.Row.DataContext as NvxDevice;

            // Columns are matched by their literal header text, so renaming a header without
            // updating this string sends that column to the final else, which discards every edit.
            if (e.Column.Header.ToString() == "Multicast IP")
            {
                // When the mode is neither Transmitter nor Receiver, neither branch runs and the
                // grid commits the typed text locally without sending anything.
                if (D.NvxMode == eNvxMode.Transmitter)
                {
                    // The editing element is cast to TextBox, so this column has to edit through a
                    // text box.
                    string multicastIp = ((TextBox)e.EditingElement).Text;

                    if (StaticUtils.IsMulticastIP(multicastIp))
                    {
                        // The set command comes first, then a CMDDELAY=1000 entry, then the two
                        // getserialjoin reads, all in one list in that order.
                        D.SendSshCommands(GV.Username, PasswordBox.Password, new List<string>()
                                              {string.Format("setserialjoin 0 4 {0}", multicastIp),
                                               "CMDDELAY=1000",
                                               "getserialjoin 0 4",
                                               "getserialjoin 3 4",
                                              }, false, "DiscoveredDevicesGrid_OnCellEditEnding");

                        (sender as DataGrid).CancelEdit();
                    }
                    else
                    {
                        // Setting e.Cancel stops the commit, and CancelEdit then throws away the
                        // typed text.
                        e.Cancel = true;
                        (sender as DataGrid).CancelEdit();
                        System.Windows.MessageBox.Show("Please enter a valid multicast IP address");
                    }
                }
                else if (D.NvxMode == eNvxMode.Receiver)
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                    System.Windows.MessageBox.Show("RX Mode: Multicast IP is Read-Only");
                }
            }
            else if (e.Column.Header.ToString() == "NAX Tx IP")
            {
                // Receivers can always edit this column; transmitters can only when their NAX Tx
                // mode is Manual.
                if (D.NvxMode == eNvxMode.Receiver || (D.NvxMode == eNvxMode.Transmitter && D.NaxTxMode == eNvxSecondaryStreamMode.Manual))
                {
                    string naxTxIp = ((TextBox)e.EditingElement).Text;

                    // Either a multicast address or a value accepted by IsZeroIP passes.
                    if (StaticUtils.IsMulticastIP(naxTxIp) || StaticUtils.IsZeroIP(naxTxIp))
                    {
                        // Assigning to a member of a dynamic JObject adds a property of that name,
                        // so this builds Device.NaxAudio.NaxTx.NaxTxStreams, with the stream id as
                        // a property key holding NetworkAddressRequested.
                        dynamic JRoot = new JObject();
                        JRoot.Device = new JObject();
                        JRoot.Device.NaxAudio = new JObject();
                        JRoot.Device.NaxAudio.NaxTx = new JObject();
                        JRoot.Device.NaxAudio.NaxTx.NaxTxStreams = new JObject(new JProperty(D.NaxStreamId, new JObject(new JProperty("NetworkAddressRequested", naxTxIp))));

                        // The handler returns to the grid at this await, so the commit finishes
                        // first and the CancelEdit below runs only after the request completes.
                        await D.HttpSetObject(GV.Username, PasswordBox.Password, JRoot);

                        (sender as DataGrid).CancelEdit();
                    }
                    else
                    {
                        e.Cancel = true;
                        (sender as DataGrid).CancelEdit();
                        System.Windows.MessageBox.Show("Please enter a valid multicast IP address");
                    }
                }
                else
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                    System.Windows.MessageBox.Show("NAX Tx IP is only editable when Secondary Stream Mode is set to \"Manual\"");
                }
            }
            else if (e.Column.Header.ToString() == "NAX Rx IP")
            {
                // Mirrors the NAX Tx case: transmitters can always edit, receivers only when their
                // NAX Rx mode is Manual.
                if (D.NvxMode == eNvxMode.Transmitter || (D.NvxMode == eNvxMode.Receiver && D.NaxRxMode == eNvxSecondaryStreamMode.Manual))
                {
                    string naxRxIp = ((TextBox)e.EditingElement).Text;

                    if (StaticUtils.IsMulticastIP(naxRxIp) || StaticUtils.IsZeroIP(naxRxIp))
                    {
                        dynamic JRoot = new JObject();
                        JRoot.Device = new JObject();
                        JRoot.Device.NaxAudio = new JObject();
                        JRoot.Device.NaxAudio.NaxRx = new JObject();
                        // Same shape as the Tx patch, but under NaxRx.NaxRxStreams, keyed by the
                        // same NaxStreamId.
                        JRoot.Device.NaxAudio.NaxRx.NaxRxStreams = new JObject(new JProperty(D.NaxStreamId, new JObject(new JProperty("NetworkAddressRequested", naxRxIp))));

                        await D.HttpSetObject(GV.Username, PasswordBox.Password, JRoot);

                        (sender as DataGrid).CancelEdit();
                    }
                    else
                    {
                        e.Cancel = true;
                        (sender as DataGrid).CancelEdit();
                        System.Windows.MessageBox.Show("Please enter a valid multicast IP address");
                    }
                }
                else
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                    System.Windows.MessageBox.Show("NAX Rx IP is only editable when Secondary Stream Mode is set to \"Manual\"");
                }
            }
            else if (e.Column.Header.ToString() == "USB Remote ID")
            {
                // The remote id is not validated; any text, including an empty string, is sent.
                string remoteId = ((TextBox)e.EditingElement).Text;

                dynamic JRoot = new JObject();
                JRoot.Device = new JObject();
                JRoot.Device.Usb = new JObject();
                // The array holds one object, so only the first USB port entry is set.
                JRoot.Device.Usb.UsbPorts = new JArray();
                JRoot.Device.Usb.UsbPorts.Add(new JObject());
                JRoot.Device.Usb.UsbPorts[0].RemoteDeviceId = remoteId;

                // The task HttpSetObject returns is not awaited, and the edit is not cancelled, so
                // the grid commits the typed text to the row while the request runs on its own
                // thread.
                new Thread(() => D.HttpSetObject(GV.Username, PasswordBox.Password, JRoot)).Start();
            }
            else if (e.Column.Header.ToString() == "Stream Location")
            {
                // As with the multicast column, a mode other than Transmitter or Receiver falls
                // through and commits locally.
                if (D.NvxMode == eNvxMode.Transmitter)
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                    System.Windows.MessageBox.Show("TX Mode: Stream Location is Read-Only");
                }
                else if (D.NvxMode == eNvxMode.Receiver)
                {
                    string streamLocation = ((TextBox)e.EditingElement).Text;

                    if (new Regex("^rtsp:\\/\\/(.*)\\/live\\.sdp$", RegexOptions.IgnoreCase).Match(streamLocation).Success)
                    {
                        dynamic JRoot = new JObject();
                        JRoot.Device = new JObject();
                        JRoot.Device.StreamReceive = new JObject();
                        JRoot.Device.StreamReceive.Streams = new JArray();
                        JRoot.Device.StreamReceive.Streams.Add(new JObject());
                        // Only the first receive stream entry is sent.
                        JRoot.Device.StreamReceive.Streams[0].StreamLocation = streamLocation;

                        new Thread(() => D.HttpSetObject(GV.Username, PasswordBox.Password, JRoot)).Start();
                    }
                    else
                    {
                        e.Cancel = true;
                        (sender as DataGrid).CancelEdit();
                        System.Windows.MessageBox.Show("Stream location must begin with \"rtsp://\" and end with \"/live.sdp\"", "Invalid Stream Location");
                    }
                }
            }
            else if (e.Column.Header.ToString() == "TTL")
            {
                string ttlText = ((TextBox)e.EditingElement).Text;

                // The digit-only pattern blocks the signs and surrounding spaces int.TryParse
                // would otherwise accept, such as "+5" or " 5". An empty string matches the
                // pattern but fails TryParse, and so does a number too large for an int; both take
                // the else branch.
                if (new Regex("^(\\d*)$").Match(ttlText).Success && int.TryParse(ttlText, out int ttl))
                {
                    // Zero and values above 255, for example "300", are rejected here with the
                    // same message as non-numeric text.
                    if (ttl > 255 || ttl < 1)
                    {
                        e.Cancel = true;
                        (sender as DataGrid).CancelEdit();
                        System.Windows.MessageBox.Show("Valid values are 1-255 (Default = 5)", "Value Out of Range");
                    }
                    else
                    {
                        dynamic JRoot = new JObject();
                        JRoot.Device = new JObject();
                        JRoot.Device.StreamTransmit = new JObject();
                        JRoot.Device.StreamTransmit.Streams = new JArray();
                        JRoot.Device.StreamTransmit.Streams.Add(new JObject());
                        // The TTL is sent as a number, not as the typed string.
                        JRoot.Device.StreamTransmit.Streams[0].MultiCastTtl = ttl;

                        new Thread(() => D.HttpSetObject(GV.Username, PasswordBox.Password, JRoot)).Start();
                    }
                }
                else
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                    System.Windows.MessageBox.Show("Valid values are 1-255 (Default = 5)", "Value Out of Range");
                }
            }
            else if (e.Column.Header.ToString() == "NAX Tx Session Name")
            {
                string sessionName = ((TextBox)e.EditingElement).Text;

                // Each \b needs a word character next to it, so the name must start and end with a
                // letter or digit. This rejects an empty string as well as "-Room", and allows 1
                // to 31 characters, as in "Room-1".
                if (new Regex("^\\b[A-Za-z0-9-]{0,31}\\b$").Match(sessionName).Success)
                {
                    dynamic JRoot = new JObject();
                    JRoot.Device = new JObject();
                    JRoot.Device.NaxAudio = new JObject();
                    JRoot.Device.NaxAudio.NaxTx = new JObject();
                    // Uses the same stream-id key as the NAX Tx IP patch, but sets
                    // SessionNameRequested.
                    JRoot.Device.NaxAudio.NaxTx.NaxTxStreams = new JObject(new JProperty(D.NaxStreamId, new JObject(new JProperty("SessionNameRequested", sessionName))));

                    new Thread(() => D.HttpSetObject(GV.Username, PasswordBox.Password, JRoot)).Start();
                }
                else
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                    System.Windows.MessageBox.Show("Valid names contain only letters, numbers, and dashes, and may not start or end with a dash.", "Value Out of Range");
                }
            }
            else if (e.Column.Header.ToString() == "Device Name")
            {
                string deviceName = ((TextBox)e.EditingElement).Text;

                // A blank or whitespace-only name is discarded with no message; any other name is
                // sent exactly as typed, spaces included.
                if (!string.IsNullOrWhiteSpace(deviceName))
                {
                    dynamic JRoot = new JObject();
                    JRoot.Device = new JObject();
                    JRoot.Device.Localization = new JObject();
                    JRoot.Device.Localization.Name = deviceName;

                    new Thread(() => D.HttpSetObject(GV.Username, PasswordBox.Password, JRoot)).Start();
                }
                else
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                }
            }
            else
            {
                // Edits in any other column are always discarded, so those columns cannot be
                // changed through this grid.
                e.Cancel = true;
                (sender as DataGrid).CancelEdit();
            }
        }
        #endregion
        #endregion
    }
}
