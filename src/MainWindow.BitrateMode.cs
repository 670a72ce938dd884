/*
 * Sends a bitrate mode picked in a device's combo box to that device over HTTP. The method reads
 * the pending selection-change arguments held in NvxBitrateModeArgs and compares the removed and
 * added modes. When they differ, it builds a JSON patch under Device.StreamTransmit.Streams[0]: a
 * boolean adaptive flag for devices without VBR support, or the mode name for the others.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Forms.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Drawing.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The sender must be the ComboBox whose DataContext is the NvxDevice. NvxBitrateModeArgs
        /// must be set before the call; if it is null, nothing happens.
        /// </summary>
        private async Task ApplyNvxBitrateModeChange(object sender)
        {
            if (NvxBitrateModeArgs.HasValue)
            {
                ComboBox comboBox = sender as ComboBox;
                NvxDevice dev = comboBox.DataContext as NvxDevice;
                SelectionChangedEventArgs args = NvxBitrateModeArgs.Value.e;

                // A change is only handled when the event has both a removed item and an added
                // item, for example not on the first selection.
                if (args.RemovedItems.Count > 0 && args.AddedItems.Count > 0)
                {
                    // Each item is a KeyValuePair<Enum, string>, and its key is cast to the
                    // bitrate mode.
                    eNvxBitrateMode oldMode = (eNvxBitrateMode)((KeyValuePair<Enum, string>)args.RemovedItems[0]).Key;
                    eNvxBitrateMode newMode = (eNvxBitrateMode)((KeyValuePair<Enum, string>)args.AddedItems[0]).Key;

                    if (oldMode != newMode)
                    {
                        // When either side is Unknown, the old item is selected again and no
                        // request is sent.
                        if (oldMode == eNvxBitrateMode.Unknown || newMode == eNvxBitrateMode.Unknown)
                        {
                            comboBox.SelectedItem = args.RemovedItems[0];
                        }
                        else if (!dev.SupportsVBR)
                        {
                            dynamic param = new JObject();
                            param.Device = new JObject();
                            param.Device.StreamTransmit = new JObject();
                            param.Device.StreamTransmit.Streams = new JArray();
                            param.Device.StreamTransmit.Streams.Add(new JObject());
                            // Picking Adaptive sends true here, and any other known mode sends
                            // false.
                            param.Device.StreamTransmit.Streams[0].IsAdaptiveBitrateMode = newMode == eNvxBitrateMode.Adaptive;
                            await this.HttpSetObject(dev, GV.Username, GV.Password, param);
                        }
                        else
                        {
                            dynamic param = new JObject();
                            param.Device = new JObject();
                            param.Device.StreamTransmit = new JObject();
                            param.Device.StreamTransmit.Streams = new JArray();
                            param.Device.StreamTransmit.Streams.Add(new JObject());
                            // The mode's enum name is sent as text.
                            param.Device.StreamTransmit.Streams[0].BitrateMode = newMode.ToString();
                            await this.HttpSetObject(dev, GV.Username, GV.Password, param);
                        }
                    }
                }

                // Cleared on every path that finishes, but an exception from HttpSetObject skips
                // this line.
                NvxBitrateModeArgs = null;
            }
        }
    }
}
