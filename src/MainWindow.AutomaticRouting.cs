/*
 * Toggles a device's automatic input routing when its checkbox changes: the local flag is flipped,
 * the new value is sent to the device, and its DeviceSpecific settings are re-read after a pause.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NVXTool.Properties;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace NVXTool
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		private async void OnAutomaticCheckboxChanged(object sender, RoutedEventArgs e)
		{
			// A checkbox whose DataContext is not an NvxDevice fails the null check and does
			// nothing.
			NvxDevice device = (sender as CheckBox).DataContext as NvxDevice;
			if (device != null)
			{
				// The new value comes from inverting the stored flag, not from the checkbox state.
				device.AutomaticRouting = !device.AutomaticRouting;
				// Builds the body {Device:{DeviceSpecific:{AutoInputRoutingEnabled:bool}}}, which
				// holds only this one setting.
				dynamic val = new JObject();
				val.Device = new JObject();
				val.Device.DeviceSpecific = new JObject();
				val.Device.DeviceSpecific.AutoInputRoutingEnabled = device.AutomaticRouting;
				await device.HttpSetObject(GV.Username, GV.Password, val);
				// A separate thread keeps the one-second wait and the DeviceSpecific re-read (where AutoInputRoutingEnabled is read) off
				// the UI thread.
				new Thread((ThreadStart)delegate
				{
					// The pause starts only after the set request has been awaited.
					Thread.Sleep(1000);
					device.QueryPath(GV.Username, GV.Password, "DeviceSpecific");
				}).Start();
			}
		}
	}
}
