/*
 * Handles a checkbox toggle for one NVX device row by flipping the device's NAX receive
 * auto-initiation flag and sending the new value to the device as a nested JSON object over HTTP,
 * using the window's stored credentials.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic.Devices;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using System.Windows.Controls.Primitives;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using Renci.SshNet;
using System.Windows.Markup;
using System.Windows.Media.TextFormatting;
using System.Security.Policy;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {  
        private async void NaxRxAutoInitiation_CheckChanged(object sender, RoutedEventArgs e)
        {
            // The bound device comes from the checkbox's DataContext, and if that is not an
            // NvxDevice, nothing happens.
            NvxDevice d = (sender as CheckBox).DataContext as NvxDevice;
            if (d != null)
            {
                // The stored flag is inverted rather than read from the checkbox, and this
                // inverted value is the one sent.
                d.NaxRxAutoInitiation = !d.NaxRxAutoInitiation;
                dynamic Data = new JObject();
                Data.Device = new JObject();
                Data.Device.NaxAudio = new JObject();
                Data.Device.NaxAudio.NaxRx = new JObject();
                // The stream id is the key, so only that stream is addressed: for a true flag the
                // body is
                // {"Device":{"NaxAudio":{"NaxRx":{"NaxRxStreams":{"<id>":{"IsAutomaticInitiationEnabled":true}}}}}}.
                Data.Device.NaxAudio.NaxRx.NaxRxStreams = new JObject(
                    new JProperty(d.NaxStreamId, new JObject(
                        new JProperty("IsAutomaticInitiationEnabled", d.NaxRxAutoInitiation))));
                // The local flag has already changed before this request is sent.
                await d.HttpSetObject(this.GV.Username, this.GV.Password, Data);
            }
        }
    }
}
