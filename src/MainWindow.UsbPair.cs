namespace NVXTool;

using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Threading;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles toggling the Pair/Unpair state for a given NVX Device.
    /// </summary>
    /// <param name="sender">The button that triggered this event.</param>
    private async void OnToggleNvxPair(object sender)
    {
        // Identify the target device
        NvxDevice nvxDevice = (sender as Button).DataContext as NvxDevice;

        // Flip the toggled state in the UI
        nvxDevice.UsbPaired = !nvxDevice.UsbPaired;

        // Prepare the JSON payload for pairing/unpairing
        dynamic data = new JObject();
        data.Device = new JObject();
        data.Device.Usb = new JObject();
        data.Device.Usb.UsbPorts = new JArray();
        // Only one port entry is sent, so the request always targets UsbPorts[0], the first USB
        // port.
        data.Device.Usb.UsbPorts.Add(new JObject());

        // UsbPaired was flipped above, so true here means the user asked to pair, and false means
        // unpair.
        if (nvxDevice.UsbPaired)
        {
            data.Device.Usb.UsbPorts[0].Pair = true;
        }
        else
        {
            data.Device.Usb.UsbPorts[0].Unpair = true;
        }

        // Send the pairing request to the device
        await nvxDevice.HttpSetObject(
            this.GV.Username,
            this.GV.Password,
            data
        );

        // Starts only after the request returns and isn't awaited, so the reload runs off the UI
        // thread.
        new Thread(() =>
        {
            // Reload the details
            this.LoadNVXDeviceDetails(nvxDevice, false);
        }).Start();
    }
}
