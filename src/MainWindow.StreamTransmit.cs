/*
 * Handles a click on a per-device checkbox in the main window. The handler flips that device's
 * adaptive bitrate flag and writes the new value to the device with the shared credentials. Once
 * the write has finished, it starts a background thread that asks the device for its stream
 * transmit settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;
using System.Windows.Threading;
using Renci.SshNet;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Xml.XPath;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Drawing.Rectangle;
using ProgressBar = System.Windows.Controls.ProgressBar;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Logging;
using Microsoft.VisualBasic.FileIO;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Windows.Interop;
using NVXTool.Views.Windows;
using System.Windows.Media.Converters;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Drawing.Printing;
using System.Windows.Forms.VisualStyles;
using System.ComponentModel;


namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged
    {
        private async void StandardStreamTransmit_Click(object sender, RoutedEventArgs e)
        {
            // The device comes from the DataContext of the checkbox that raised the event; if that
            // is not an NvxDevice, the click does nothing.
            var device = (sender as System.Windows.Controls.CheckBox).DataContext as NvxDevice;
            if (device != null)
            {
                // The flag is toggled before the request is built, so the value sent is the new
                // state: true becomes false, and false is what gets written.
                device.AdaptiveBitrate = !device.AdaptiveBitrate;

                // The payload nests the flag under Device, then StreamTransmit, then Streams, as
                // an array holding a single object.
                await device.HttpSetObject(GV.Username, GV.Password, new JObject()
                {
                    {
                        "Device", new JObject()
                        {
                            { "StreamTransmit", new JObject()
                            {
                                { "Streams", new JArray()
                                {
                                    { new JObject()
                                    {
                                        { "IsAdaptiveBitrateMode", device.AdaptiveBitrate }
                                    } }
                                } }
                            } }
                        }
                    }
                });

                // This read starts only after the awaited write returns. It requests just the
                // Device.StreamTransmit section, and the empty catch discards any exception it
                // throws.
                new Thread(() => {
                    try
                    {

                        device.HttpGetObject(GV.Username, GV.Password, new JObject()
                        {
                            {
                                "Device", new JObject()
                                {
                                    {
                                        "StreamTransmit", new JObject()
                                    }
                                }
                            }
                        });

                    }
                    catch { }
                }).Start();



            }
        }
    }
}
