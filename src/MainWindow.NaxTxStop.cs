/*
 * Clicking a device's button sends a StopRequested flag for its NaxTx stream, unless that device
 * has NaxTx auto-initiation turned on.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using WinForms = System.Windows.Forms;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void StopNaxTxInitiation(object sender, RoutedEventArgs e)
        {
            // The sender must be a Button whose DataContext is an NvxDevice; any other DataContext
            // leaves device null and nothing is sent.
            NvxDevice device = (sender as Button).DataContext as NvxDevice;
            if (device != null && !device.NaxTxAutoInitiation)
            {
                // Builds the nested JSON
                // Device.NaxAudio.NaxTx.NaxTxStreams.{NaxStreamId}.StopRequested = true, with the
                // stream id as the key.
                dynamic gObj = new JObject();
                gObj.Device = new JObject();
                gObj.Device.NaxAudio = new JObject();
                gObj.Device.NaxAudio.NaxTx = new JObject();
                gObj.Device.NaxAudio.NaxTx.NaxTxStreams = new JObject(new JProperty(device.NaxStreamId, new JObject(new JProperty("StopRequested", true))));

                // Sends the object using the shared GV credentials.
                await device.HttpSetObject(GV.Username, GV.Password, gObj);
            }
        }
    }
}
