/*
 * Wires the discovered-devices grid in the main window to device operations. Its combo boxes use a
 * three-step pattern: DropDownOpened clears the stored argument pair, SelectionChanged stores the
 * latest sender and arguments, and DropDownClosed applies that pair to the device and then clears
 * it. Buttons and toggles start or stop streams or flip device options, and most set Device.Busy
 * around the awaited call. The remaining handlers gate cell editing per device mode and column
 * header, build a multicast MAC conflict tooltip, and run context-menu actions for refresh,
 * Ethernet settings and longpolling.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.VisualBasic.Logging;
using Newtonsoft.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using SshClient = Renci.SshNet.SshClient;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // PER-148/PER-152
        #region Drop-down apply logic

        private void NvxHdcpCapability_DropDownOpened(object sender, EventArgs e)
        {
            // Clearing the stored pair when the list opens means a close with no new pick finds
            // nothing to apply, and any selection change from before the list opened is dropped.
            NvxHdcpCapabilityArgs = null;
        }

        private void NvxHdcpCapability_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This only records the change. A later SelectionChanged before the close overwrites
            // this pair, so the close handler sees the removed item of the last change, not
            // necessarily the value shown before opening.
            NvxHdcpCapabilityArgs = new SelectionChangedArgsPair(sender, e);
        }

        private void NvxHdcpCapability_DropDownClosed(object sender, EventArgs e)
        {
            // The pair stays null when the drop-down closes without a selection change, so no
            // device call is made in that case.
            if (NvxHdcpCapabilityArgs.HasValue)
            {
                ComboBox Box = sender as ComboBox;
                NvxDevice Device = Box.DataContext as NvxDevice;
                // The port index comes from the first run of digits in the control name, converted
                // from 1-based to 0-based. For example, a box named "NvxHdcpCapability2" yields
                // "2" and PortIndex 1. The control name must therefore contain a number.
                int PortIndex = int.Parse(Regex.Match(Box.Name, @"\d+").Value) - 1;
                // Both the old and the new item are needed for the comparison below. A first
                // selection with no removed item is ignored and never sent.
                if (NvxHdcpCapabilityArgs.Value.e.RemovedItems.Count > 0 && NvxHdcpCapabilityArgs.Value.e.AddedItems.Count > 0)
                {
                    // The combo items are KeyValuePair<Enum, string> entries, so the enum key is
                    // cast back to eNvxHdcpCapability on both sides.
                    eNvxHdcpCapability current = (eNvxHdcpCapability)((KeyValuePair<Enum, string>)NvxHdcpCapabilityArgs.Value.e.RemovedItems[0]).Key;
                    eNvxHdcpCapability selected = (eNvxHdcpCapability)((KeyValuePair<Enum, string>)NvxHdcpCapabilityArgs.Value.e.AddedItems[0]).Key;

                    if (current != selected)
                    {
                        // A change to or from Unknown is never sent. Instead, the previous item is
                        // put back into the box.
                        if (current == eNvxHdcpCapability.Unknown || selected == eNvxHdcpCapability.Unknown)
                        {
                            // Assigning SelectedItem raises SelectionChanged again and refills
                            // NvxHdcpCapabilityArgs. The reset that follows is needed so this
                            // revert is not treated as a pending user pick.
                            Box.SelectedItem = NvxHdcpCapabilityArgs.Value.e.RemovedItems[0];
                        }
                        else
                        {
                            // Sends the chosen capability for the 0-based port using the GV
                            // credentials.
                            Device.SetHdcpCapability(GV.Username, GV.Password, PortIndex, selected);
                        }
                    }
                }
                // Clearing here covers every outcome, including the revert above, so the next
                // close starts with no pending change.
                NvxHdcpCapabilityArgs = null;
            }
        }

        private void NvxEdidSelect_DropDownOpened(object sender, EventArgs e)
        {
            NvxEdidSelectArgs = null;
        }

        private void NvxEdidSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxEdidSelectArgs = new SelectionChangedArgsPair(sender, e);
        }

        private void NvxEdidSelect_DropDownClosed(object sender, EventArgs e)
        {
            if (NvxEdidSelectArgs.HasValue)
            {
                ComboBox Box = sender as ComboBox;
                NvxDevice Device = Box.DataContext as NvxDevice;
                // The port index is derived the same way as for HDCP: the first digit run in the
                // name minus one.
                int PortIndex = int.Parse(Regex.Match(Box.Name, @"\d+").Value) - 1;
                if (NvxEdidSelectArgs.Value.e.RemovedItems.Count > 0 && NvxEdidSelectArgs.Value.e.AddedItems.Count > 0)
                {
                    // The 'as' casts leave current or selected null if an item is not an
                    // NvxDevice.Edid.
                    NvxDevice.Edid current = NvxEdidSelectArgs.Value.e.RemovedItems[0] as NvxDevice.Edid;
                    NvxDevice.Edid selected = NvxEdidSelectArgs.Value.e.AddedItems[0] as NvxDevice.Edid;
                    if (current != selected)
                    {
                        // When the previous item compares equal to the value returned by
                        // NvxDevice.Edid.CreateEdid(), the change is undone rather than applied.
                        if (current == NvxDevice.Edid.CreateEdid())
                        {
                            Box.SelectedItem = NvxEdidSelectArgs.Value.e.RemovedItems[0];
                        }
                        else
                        {
                            // Applies the selected EDID to the 0-based port using the GV
                            // credentials.
                            Device.ApplyEdid(GV.Username, GV.Password, PortIndex, selected);
                        }
                    }
                }
                // Also clears the pair that a revert assignment may have just refilled through
                // SelectionChanged.
                NvxEdidSelectArgs = null;
            }
        }

        private void NvxXioRoute_DropDownOpened(object sender, EventArgs e)
        {
            NvxXioRouteArgs = null;
        }

        private void NvxXioRoute_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxXioRouteArgs = new SelectionChangedArgsPair(sender, e);
        }

        private void NvxXioRoute_DropDownClosed(object sender, EventArgs e)
        {
            // The actual route change is done by ApplyNvxXioRouteChange, which is given the combo
            // box and a null second argument.
            ApplyNvxXioRouteChange(sender, null);
        }

        private void NvxTestPattern_DropDownOpened(object sender, EventArgs e)
        {
            NvxTestPatternArgs = null;
        }

        private void NvxTestPattern_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxTestPatternArgs = new SelectionChangedArgsPair(sender, e);
        }


        private void NvxTestResolution_DropDownOpened(object sender, EventArgs e)
        {
            NvxTestResolutionArgs = null;
        }

        private void NvxTestResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxTestResolutionArgs = new SelectionChangedArgsPair(sender, e);
        }

        private void NvxTestResolution_DropDownClosed(object sender, EventArgs e)
        {
            // Resolution changes are applied by ApplyNvxTestResolutionChange, with the same
            // arguments as the XIO route handler.
            ApplyNvxTestResolutionChange(sender, null);
        }

        private void NvxBitrateMode_DropDownOpened(object sender, EventArgs e)
        {
            NvxBitrateModeArgs = null;
        }

        private void NvxBitrateMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxBitrateModeArgs = new SelectionChangedArgsPair(sender, e);
        }

        private async void NvxBitrateMode_DropDownClosed(object sender, EventArgs e)
        {
            // The bitrate-mode apply is asynchronous and is awaited here, so the handler finishes
            // only after that change completes.
            await ApplyNvxBitrateModeChange(sender);
        }

        private void NvxStreamEncodingType_DropDownOpened(object sender, EventArgs e)
        {
            NvxStreamEncodingTypeArgs = null;
        }

        private void NvxStreamEncodingType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NvxStreamEncodingTypeArgs = new SelectionChangedArgsPair(sender, e);
        }


        #endregion

        private async void NvxDevice_StreamStart(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as Button).DataContext as NvxDevice;
            // A manual start is issued only while auto initiation is off; with it on, the click
            // does nothing.
            if (Device != null && !Device.AutoInitiation)
            {
                await Device.StartStream(GV.Username, GV.Password);
            }
        }

        private async void NvxDevice_StreamStop(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as Button).DataContext as NvxDevice;
            // As with start, a manual stop is skipped for devices with auto initiation on.
            if (Device != null && !Device.AutoInitiation)
            {
                await Device.StopStream(GV.Username, GV.Password);
            }
        }

        private async void NvxDevice_AutoInitToggle(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as ToggleButton).DataContext as NvxDevice;
            if (Device != null)
            {
                // Busy is raised for the duration of the device calls and lowered after the second
                // one returns.
                Device.Busy = true;
                // PER-362 Cancel unattended backup restore if an AutoInitiation change occurs
                GV.CanUnattendedBackupRestoreRun = false;

                // The login must finish before SetAutoInit is sent, which is why the two calls are
                // awaited in order. Both use GV.NVXTimeout and the live PasswordBox value rather
                // than GV.Password.
                await Device.LoginNvx(GV.NVXTimeout, GV.Username, PasswordBox.Password);
                await Device.SetAutoInit(GV.NVXTimeout, GV.Username, PasswordBox.Password);
                Device.Busy = false;
            }
        }

        private async void NvxDevice_NaxTxStreamStart(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as Button).DataContext as NvxDevice;
            // The NAX transmit stream can be started by hand only when NaxTxAutoInitiation is off.
            if (Device != null && !Device.NaxTxAutoInitiation)
            {
                Device.Busy = true;

                await Device.StartNaxTxStream(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }

        private async void NvxDevice_NaxTxStreamStop(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as Button).DataContext as NvxDevice;
            // The NAX transmit stop follows the same rule and is skipped when NaxTxAutoInitiation
            // is on.
            if (Device != null && !Device.NaxTxAutoInitiation)
            {
                Device.Busy = true;

                await Device.StopNaxTxStream(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }

        private async void NvxDevice_NaxTxAutoInitToggle(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as ToggleButton).DataContext as NvxDevice;
            if (Device != null)
            {
                Device.Busy = true;

                // Unlike the main auto-init toggle, no login call is made before this setting is
                // sent.
                await Device.SetNaxTxAutoInit(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }
        
        private async void NvxDevice_NaxRxStreamStart(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as Button).DataContext as NvxDevice;
            // The NAX receive stream start is gated on NaxRxAutoInitiation, in the same way as the
            // transmit side.
            if (Device != null && !Device.NaxRxAutoInitiation)
            {
                Device.Busy = true;
                
                await Device.StartNaxRxStream(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }

        private async void NvxDevice_NaxRxStreamStop(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as Button).DataContext as NvxDevice;
            // The NAX receive stop is likewise skipped while NaxRxAutoInitiation is on.
            if (Device != null && !Device.NaxRxAutoInitiation)
            {
                Device.Busy = true;
                
                await Device.StopNaxRxStream(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }

        private async void NvxDevice_NaxRxAutoInitToggle(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as ToggleButton).DataContext as NvxDevice;
            if (Device != null)
            {
                Device.Busy = true;

                // As with the NAX transmit toggle, Busy brackets a single awaited call that uses
                // the PasswordBox password.
                await Device.SetNaxRxAutoInit(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }

        private async void NvxDevice_AutoRouteToggle(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as ToggleButton).DataContext as NvxDevice;
            if (Device != null)
            {
                Device.Busy = true;
                
                // Sends the auto-route setting and holds Busy until the call returns.
                await Device.SetAutoRoute(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }

        private async void NvxDevice_AdaptiveBitrateToggle(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as ToggleButton).DataContext as NvxDevice;
            if (Device != null)
            {
                Device.Busy = true;

                // Sends the adaptive-bitrate setting in the same Busy-bracketed way as the other
                // toggles.
                await Device.SetAdaptiveBitrate(GV.Username, PasswordBox.Password); 

                Device.Busy = false;
            }
        }

        private async void NvxDevice_PreviewOutputToggle(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as ToggleButton).DataContext as NvxDevice;
            if (Device != null)
            {
                Device.Busy = true;

                // Sends the preview-output setting, following the same pattern.
                await Device.SetPreviewOutput(GV.Username, PasswordBox.Password);

                Device.Busy = false;
            }
        }

        private void UsbPairToggle_OnClick(object sender, RoutedEventArgs e)
        {
            // Pairing is handled entirely by OnToggleNvxPair, which receives the clicked control.
            OnToggleNvxPair(sender);
        }

        private void UsbActions_OnClick(object sender, RoutedEventArgs e)
        {
            NvxDevice Device = (sender as Button).DataContext as NvxDevice;
            if (Device != null)
            {
                // The USB settings window is shown non-modally, so Show returns at once and
                // several can be open together.
                UsbSettings usb = new UsbSettings(Device);
                usb.Show();
            }
        }


        /// <summary>
        /// Acts as the gatekeeper for grid editing. Read-only devices never enter edit mode.
        /// Receivers and transmitters each allow a fixed set of columns, matched by header text,
        /// and any other column or device mode cancels the edit.
        /// </summary>
        private void DiscoveredDevicesGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            NvxDevice Device = e.Row.DataContext as NvxDevice;
            // The read-only check returns early so that none of the column seeding below runs.
            if (Device.IsReadOnly)
            {
                (sender as DataGrid).CancelEdit();
                return;
            }
            if (Device.NvxMode == eNvxMode.Receiver)
            {
                if (e.Column.Header.ToString() == "Stream Location")
                {
                    // The editor is seeded with the current value and fully selected, so typing
                    // replaces it. The null-conditional leaves the box empty when the property is
                    // null.
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.StreamLocation?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "USB Remote ID")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.UsbRemoteId?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "NAX Tx IP")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.NaxTxIp?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "NAX Rx IP" && Device.NaxRxMode == eNvxSecondaryStreamMode.Manual)
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.NaxRxIp?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "TTL")
                {
                    // TTL editing requires firmware at or above the minimum reported for
                    // "MulticastTTL".
                    Version MinTTL = NvxDevice.GetMinimumVersion("MulticastTTL");
                    if (Device.FirmwareVersion >= MinTTL)
                    {
                        TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                        // MulticastTTL is written with a plain ToString, with no null-conditional
                        // as used for the other columns.
                        textbox.Text = Device.MulticastTTL.ToString();
                        textbox.SelectAll();
                    }
                    else
                    {
                        (sender as DataGrid).CancelEdit();
                        // The message pads minor to four digits and build to five. For example, a
                        // minimum of 1.2.3 is shown as "1.0002.00003".
                        MessageBox.Show(string.Format("The minimum firmware version to adjust this value is {0}.{1:D4}.{2:D5}", MinTTL.Major, MinTTL.Minor, MinTTL.Build), "Newer firmware required");
                    }
                }
                else if (e.Column.Header.ToString() == "NAX Tx Session Name")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.NaxTxSessionNameRequested?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "Device Name")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.FriendlyName?.ToString();
                    textbox.SelectAll();
                }
                else
                {
                    (sender as DataGrid).CancelEdit();
                }
            }
            else if (Device.NvxMode == eNvxMode.Transmitter)
            {
                // On a transmitter, Multicast IP edits the primary multicast address. Receivers
                // have no such column and use Stream Location instead.
                if (e.Column.Header.ToString() == "Multicast IP")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.PrimaryMulticastIp?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "USB Remote ID")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.UsbRemoteId?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "NAX Tx IP" && Device.NaxTxMode == eNvxSecondaryStreamMode.Manual)
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.NaxTxIp?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "NAX Rx IP")
                {
                    // A transmitter's NAX Rx IP is editable regardless of NaxRxMode.
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.NaxRxIp?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "TTL")
                {
                    Version MinTTL = NvxDevice.GetMinimumVersion("MulticastTTL");
                    if (Device.FirmwareVersion >= MinTTL)
                    {
                        TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                        textbox.Text = Device.MulticastTTL.ToString();
                        textbox.SelectAll();
                    }
                    else
                    {
                        (sender as DataGrid).CancelEdit();
                        // The same firmware gate and version formatting apply for transmitters as
                        // for receivers.
                        MessageBox.Show(string.Format("The minimum firmware version to adjust this value is {0}.{1:D4}.{2:D5}", MinTTL.Major, MinTTL.Minor, MinTTL.Build), "Newer firmware required");
                    }
                }
                else if (e.Column.Header.ToString() == "NAX Tx Session Name")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.NaxTxSessionNameRequested?.ToString();
                    textbox.SelectAll();
                }
                else if (e.Column.Header.ToString() == "Device Name")
                {
                    TextBox textbox = e.Column.GetCellContent(e.Row) as TextBox;
                    textbox.Text = Device.FriendlyName?.ToString();
                    textbox.SelectAll();
                }
                else
                {
                    (sender as DataGrid).CancelEdit();
                }
            }
            else
            {
                (sender as DataGrid).CancelEdit();
            }
        }

        private void MulticastMac1_TooltipOpened(object sender, ToolTipEventArgs e)
        {
            // WKM detection
            TextBlock Block = (e.Source as TextBlock);
            NvxDevice Device = Block.DataContext as NvxDevice;
            // Colons are stripped from the displayed MAC before it is parsed into a
            // PhysicalAddress.
            PhysicalAddress WKM = PhysicalAddress.Parse(Block.Text.Replace(":", string.Empty));
            // Each result tuple holds an IP, a MAC and a text description. Item1 and Item3 are
            // printed for each match.
            IEnumerable<Tuple<System.Net.IPAddress, PhysicalAddress, String>> WellKnowns = WellKnownMulticast.GetFromMac(WKM);
            // The tooltip is rebuilt from empty on every open, so text does not pile up across
            // hovers.
            Block.ToolTip = string.Empty;
            if (WellKnowns.Count() > 0)
            {
                Block.ToolTip += "Conflicts with well known multicast:\r\n";
                foreach (Tuple<System.Net.IPAddress, PhysicalAddress, String> Row in WellKnowns)
                {
                    Block.ToolTip += String.Format("{0} : {1}\r\n", Row.Item1, Row.Item3);
                }
            }
            // Receiver Multicast Duplicate detection
            IEnumerable<NvxDevice> DuplicateMacDevices = GV.DiscoveredNvxDevices.Where(d =>
                d != Device &&
                ((d.NvxMode == eNvxMode.Transmitter &&
                d.PrimaryMulticastMac?.Equals(WKM) == true) ||
                d.NaxTxMac?.Equals(WKM) == true));
            // The query matches other devices whose primary multicast MAC equals this one, counted
            // only for transmitters, or whose NAX Tx MAC equals it in any mode. The LINQ query is
            // lazy and is evaluated again by Count and by the loop.
            if (DuplicateMacDevices.Count() > 0)
            {
                // A blank line separates the two sections only when both of them are present.
                if(WellKnowns.Count() > 0)
                    Block.ToolTip += "\r\n";
                Block.ToolTip += "Conflicts with other devices:\r\n";
                foreach (NvxDevice DupeDevice in DuplicateMacDevices)
                {
                    // Each conflicting device is listed by IP address and hostname.
                    Block.ToolTip += String.Format("{0} : {1}\r\n", DupeDevice.IpAddress, DupeDevice.Hostname);
                }
            }
        }

        private void SyncHotplug_OnMouseEnter(object sender, MouseEventArgs e)
        {
            NvxDevice selectedNvxDevice = (sender as StackPanel).DataContext as NvxDevice;
            // Hovering refreshes capabilities and input/output sync only for devices already
            // logged in over HTTP. Neither query is awaited here.
            if (selectedNvxDevice.HttpLoggedIn)
            {
                selectedNvxDevice.QueryPath(GV.Username, PasswordBox.Password, "DeviceCapabilities");
                selectedNvxDevice.QueryInputOutputSync(GV.Username, PasswordBox.Password);
            }
        }

        private async void RefreshDevice(object sender, RoutedEventArgs e)
        {
            // Both GV fields are checked for blanks, although the refresh itself sends the
            // PasswordBox password.
            if (string.IsNullOrWhiteSpace(GV.Username))
            {
                MessageBox.Show("Username cannot be blank.", "Invalid Username");
            }
            else if (string.IsNullOrWhiteSpace(GV.Password))
            {
                MessageBox.Show("Password cannot be blank.", "Invalid Password");
            }
            else
            {
                // Auto discovery is stopped before the full query runs against the device.
                AutoDiscovery.StopDiscover();
                NvxDevice Device = (sender as MenuItem).DataContext as NvxDevice;
                if (Device != null)
                {
                    await Device.QueryAll(GV.Username, PasswordBox.Password);
                }
            }
        }

        private void EthernetSettings(object sender, RoutedEventArgs e)
        {
            AutoDiscovery.StopDiscover();
            NvxDevice selectedNvxDevice = (sender as MenuItem).DataContext as NvxDevice;
            if (selectedNvxDevice != null)
            {
                // Ethernet data is queried before the dialog is built, and the call is not
                // awaited.
                selectedNvxDevice.QueryEthernet(GV.Username, PasswordBox.Password);
                EthernetSettings ethSettings = new EthernetSettings(selectedNvxDevice, GV.Username, PasswordBox.Password)
                {
                    ShowInTaskbar = false,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // The dialog is modal and owned by this window, so the handler blocks here until
                // it closes.
                ethSettings.ShowDialog();
            }
        }

        private void ToggleLongpoll(object sender, RoutedEventArgs e)
        {
            NvxDevice selectedNvxDevice = (sender as MenuItem).DataContext as NvxDevice;
            if (selectedNvxDevice != null)
            {
                // The menu item toggles longpolling: it stops polling when it is enabled and
                // starts it otherwise.
                if (selectedNvxDevice.EnableLongpolling)
                {
                    selectedNvxDevice.StopLongpoll();
                }
                else
                {
                    selectedNvxDevice.StartLongpoll(GV.Username, GV.Password);
                }
            }
        }

        private void EnableLongpoll_OnClick(object sender, RoutedEventArgs e)
        {
            // Starts longpolling on every discovered device with the GV credentials, whatever each
            // device's current state.
            foreach (NvxDevice Device in GV.DiscoveredNvxDevices)
            {
                Device.StartLongpoll(GV.Username, GV.Password);
            }
        }

        private void DisableLongpoll_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (NvxDevice Device in GV.DiscoveredNvxDevices)
            {
                // Stops longpolling on every discovered device.
                Device.StopLongpoll();
            }
        }
    }
}
