/*
 * Handles a checkbox toggle for a device's automatic transmit-stream initiation. It flips the flag
 * on the bound device, builds a nested JSON object keyed by the device's stream id, and sends it
 * using the shared credentials.
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void OnNaxTxAutoStartChanged(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the checkbox is bound to an NvxDevice.
            if ((sender as CheckBox).DataContext is NvxDevice device)
            {
                // Inverts the model value rather than reading the checkbox, so both must start in
                // agreement.
                device.NaxTxAutoInitiation = !device.NaxTxAutoInitiation;
                dynamic autoStartSetting = new JObject();
                autoStartSetting.Device = new JObject();
                autoStartSetting.Device.NaxAudio = new JObject();
                autoStartSetting.Device.NaxAudio.NaxTx = new JObject();
                // The stream id becomes a property name, giving
                // Device.NaxAudio.NaxTx.NaxTxStreams.{id}.IsAutomaticInitiationEnabled.
                autoStartSetting.Device.NaxAudio.NaxTx.NaxTxStreams = new JObject(
                    new JProperty(device.NaxStreamId, new JObject(
                        new JProperty("IsAutomaticInitiationEnabled", device.NaxTxAutoInitiation))));
                // The local flag is already changed before this request is sent.
                await device.HttpSetObject(GV.Username, GV.Password, autoStartSetting);
            }
        }
    }
}
