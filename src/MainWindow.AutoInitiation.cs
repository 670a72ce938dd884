/*
 * Toggles a device's auto-initiation mode when its checkbox is clicked: the flag is flipped
 * locally, sent to the device over HTTP with the global credentials, and the device's data is then
 * refreshed on a background thread.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void AutoInitiation_Click(object sender, RoutedEventArgs e)
        {
            NvxDevice device = (sender as CheckBox).DataContext as NvxDevice;
            // Does nothing when the checkbox's data context is not an NvxDevice.
            if (device != null)
            {
                device.AutoInitiation = !device.AutoInitiation;
                // Builds the nested body {"Device":{"DeviceSpecific":{"AutoInitiationMode":<new
                // value>}}}.
                dynamic val = new JObject();
                val.Device = new JObject();
                val.Device.DeviceSpecific = new JObject();
                val.Device.DeviceSpecific.AutoInitiationMode = device.AutoInitiation;
                await device.HttpSetObject(GV.Username, GV.Password, val);
                // The refresh starts only after the HTTP set has been awaited, and runs off the UI
                // thread.
                new Thread(delegate ()
                {
                    RefreshData(device);
                }).Start();
            }
        }
    }
}
