/*
 * Sends a newly chosen test-pattern resolution for a device's first output over HTTP, or restores
 * the previous choice when either side is Unknown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;

namespace NVXTool
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Reads the selection from the stored NvxTestResolutionArgs, not the e passed in; when
		/// that field is null nothing happens.
		/// </summary>
		private async void ApplyNvxTestResolutionChange(object sender, SelectionChangedEventArgs e)
		{
			if (this.NvxTestResolutionArgs != null)
			{
				ComboBox combo = sender as ComboBox;
				NvxDevice dev = combo.DataContext as NvxDevice;
				// An initial selection, with nothing removed, sends nothing.
				if (this.NvxTestResolutionArgs.Value.e.RemovedItems.Count > 0 && this.NvxTestResolutionArgs.Value.e.AddedItems.Count > 0)
				{
					KeyValuePair<Enum, string> keyValuePair = (KeyValuePair<Enum, string>)this.NvxTestResolutionArgs.Value.e.RemovedItems[0];
					eNvxTestResolution before = (eNvxTestResolution)keyValuePair.Key;
					keyValuePair = (KeyValuePair<Enum, string>)this.NvxTestResolutionArgs.Value.e.AddedItems[0];
					eNvxTestResolution after = (eNvxTestResolution)keyValuePair.Key;
					if (before != after)
					{
						if (before != eNvxTestResolution.Unknown && after != eNvxTestResolution.Unknown)
						{
							// Builds Device.TestPatternConfig.Outputs.Output1.Resolution, set to
							// the enum's description, and posts it with the stored credentials.
							dynamic result = new JObject();
							result.Device = new JObject();
							result.Device.TestPatternConfig = new JObject();
							result.Device.TestPatternConfig.Outputs = new JObject();
							result.Device.TestPatternConfig.Outputs.Output1 = new JObject();
							result.Device.TestPatternConfig.Outputs.Output1.Resolution = StaticUtils.Description(after);
							await dev.HttpSetObject(this.GV.Username, this.GV.Password, result);
						}
						else
						{
							// Picking Unknown, or leaving it, reverts the combo box without
							// contacting the device.
							combo.SelectedItem = this.NvxTestResolutionArgs.Value.e.RemovedItems[0];
						}
					}
				}
				// Cleared only after the await completes, so later events are ignored until the
				// field is set again.
				this.NvxTestResolutionArgs = null;
			}
		}
	}
}
