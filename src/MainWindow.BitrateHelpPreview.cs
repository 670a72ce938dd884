/*
 * Edits a device's target bitrate, opens the bundled help, runs a test request against a
 * discovered director and refreshes a hover preview image for a device. The bitrate box is checked
 * on losing focus, then a JSON patch is sent to the device on a background thread. Hovering a
 * preview starts a timer that keeps fetching image data into PreviewImage. Closing the preview
 * stops that timer and releases the image, and the shared PreviewUpdateTimer field ensures only
 * one timer runs at a time.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Markup;
using Microsoft.ApplicationInsights;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using Path = System.IO.Path;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void TargetBitrate_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txt = sender as TextBox;
            if (txt != null)
            {
                object tag = txt.DataContext;
                var Device = tag as NvxDevice;
                if (Device != null)
                {
                    var Value = txt.Text;
                    // Only plain digit strings that fit an int pass, so a sign, spaces, decimals,
                    // an empty box or too many digits take the rejection path below.
                    Regex regex = new Regex(@"^(\d+)$");
                    if (regex.Match(Value).Success && int.TryParse(Value, out var b))
                    {
                        // For example, 150 puts the device's current bitrate back into the box and
                        // shows the range message, while 750 is sent.
                        if (b < 200 || b > 950)
                        {
                            txt.Text = Device.TargetBitrate.ToString();
                            MessageBox.Show("Valid values are 200-950 (Default = 750)","Value Out of Range");
                            return;
                        }
                        // For 750 this builds
                        // {"Device":{"StreamTransmit":{"Streams":[{"Bitrate":750}]}}}, which sets
                        // only the first stream's bitrate.
                        dynamic JRoot = new JObject();
                        JRoot.Device = new JObject();
                        JRoot.Device.StreamTransmit = new JObject();
                        JRoot.Device.StreamTransmit.Streams = new JArray();
                        JRoot.Device.StreamTransmit.Streams.Add(new JObject());
                        JRoot.Device.StreamTransmit.Streams[0].Bitrate = b;
                        // The request runs on its own thread so the UI thread does not wait on the
                        // device, and its response is not used.
                        new Thread(delegate ()
                        {
                            var Response = Device.SetValueByPath(JRoot.ToString(Newtonsoft.Json.Formatting.None));
                        }).Start();

                    }
                    else
                    {
                        // A rejected entry is replaced with the device's current value rather than
                        // left in the box.
                        txt.Text = Device.TargetBitrate.ToString();
                        MessageBox.Show("Valid values are 200-950 (Default = 750)", "Value Out of Range");
                    }
                }
            }
        }
        private void HelpTopics_OnClick(object sender, RoutedEventArgs e)
        {
            // Both help files go to an NvxTool folder under the user's temp path and are rewritten
            // on every click, replacing earlier copies.
            string path = Path.GetTempPath() + "NvxTool\\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            var help = NVXTool.Properties.Resources.Crestron_DM_NVX_Tool;
            var help_file = string.Format("{0}Help.chm", path);
            System.IO.File.WriteAllBytes(help_file, help);
            var legal = NVXTool.Properties.Resources.Legal;
            System.IO.File.WriteAllBytes(string.Format("{0}Legal.chm", path), legal);
            // A null parent opens the help viewer without an owner window.
            System.Windows.Forms.Help.ShowHelp(null, help_file);
        }

        private async void Test_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the first discovered director is used, and nothing happens when none has been
            // discovered.
            var D = GV.DiscoveredDirectors.FirstOrDefault();
            if (D != null)
            {
                // The log manifest call is awaited before the domains call starts, and the domains
                // call is not awaited here.
                await D.GetLogManifest("admin", "admin");
                D.GetDomains("admin", "admin");
            }
        }

        private void Preview_Closing(object sender, ToolTipEventArgs e)
        {
            // Change(-1, -1) stops further callbacks before disposal, and clearing the field lets
            // the next mouse enter create a fresh timer.
            if (PreviewUpdateTimer != null)
            {
                PreviewUpdateTimer.Change(-1, -1);
                PreviewUpdateTimer.Dispose();
                PreviewUpdateTimer = null;
            }
            this.PreviewImage?.Dispose();
            this.PreviewImage = null;
        }

        private void Preview_Opening(object sender, ToolTipEventArgs e)
        {
        }

        private void Preview_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Viewbox vb = sender as Viewbox;
            if (vb != null)
            {
                var Device = vb.DataContext as NvxDevice;
                if (Device != null)
                {
                    // Any running timer is stopped first, so moving between previews leaves only
                    // one timer fetching images.
                    if (PreviewUpdateTimer != null)
                    {
                        PreviewUpdateTimer.Change(-1, -1);
                        PreviewUpdateTimer.Dispose();
                    }
                    // The first fetch fires immediately and then every 1500 ms, with the device
                    // passed as the timer state.
                    PreviewUpdateTimer = new Timer(this.UpdatePreview, Device, 0, 1500);
                }
            }
        }

        /// <summary>
        /// Runs as a timer callback on a thread-pool thread, once per tick, until the timer is
        /// stopped.
        /// </summary>
        private async void UpdatePreview(object Device)
        {
            var X = Device as NvxDevice;
            if (X != null)
            {
                MemoryStream Data = await X.GetImageData(3);
                if (Data != null)
                {
                    // The stream is rewound so that decoding starts from the first byte of the
                    // image data.
                    Data.Seek(0, SeekOrigin.Begin);
                    System.Drawing.Image I = System.Drawing.Image.FromStream(Data);
                    this.PreviewImage = I;
                }
            }
        }
    }
}
