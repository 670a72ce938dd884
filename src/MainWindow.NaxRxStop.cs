/*
 * Handles a button click by asking the device bound to that button to stop its NAX receive stream,
 * but only when automatic initiation is off.
 */
using System;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace NVXTool
{
    public partial class MainWindow: Window, System.ComponentModel.INotifyPropertyChanged
    {
        private async void StopNaxRxInitiation(object sender, RoutedEventArgs e)
        {
            // A DataContext that is not an NvxDevice yields null, and the check below then skips
            // the request.
            var dd = (sender as Button).DataContext as NvxDevice;
            if (dd != null && !dd.NaxRxAutoInitiation)
            {
                // With dynamic, each nested level is created by plain assignment, giving
                // Device.NaxAudio.NaxRx.NaxRxStreams.
                dynamic jobject = new JObject();
                jobject.Device = new JObject();
                jobject.Device.NaxAudio = new JObject();
                jobject.Device.NaxAudio.NaxRx = new JObject();
                // The stream is keyed by the device's own NaxStreamId.
                jobject.Device.NaxAudio.NaxRx.NaxRxStreams = new JObject(new JProperty(dd.NaxStreamId, new JObject(new JProperty("StopRequested", true))));
                // The request uses the credentials held in GV.
                await HttpSetObject(dd, this.GV.Username, this.GV.Password, jobject);
            }
        }

    }
}
