/*
 * Handles a button click that asks an NVX device to start its NAX transmit stream. It builds a
 * nested JSON request naming the device's stream and passes it to HttpSetObject with the shared GV
 * credentials.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace NVXTool
{
	using System;
	using Newtonsoft.Json.Linq;
	using Newtonsoft.Json;
	using System.Net.Http;
	using Microsoft.Win32;
	using System.Xml.XPath;
	using System.Windows.Controls;
	using System.Windows;
	using Renci.SshNet;
	using System.IO.Compression;
	using System.Windows.Threading;
	using System.ComponentModel;
	using System.Net.NetworkInformation;
	using System.Runtime.CompilerServices;

	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		private async void StartNaxTxInitiation(object sender, RoutedEventArgs e)
		{
			NvxDevice device = (sender as Button).DataContext as NvxDevice;
			// Nothing is sent for a null device or when NaxTxAutoInitiation is true.
			if (device != null && device.NaxTxAutoInitiation == false)
			{
				// Each level must exist before its child is assigned through dynamic.
				dynamic tx_obj = new JObject();
				tx_obj.Device = new JObject();
				tx_obj.Device.NaxAudio = new JObject();
				tx_obj.Device.NaxAudio.NaxTx = new JObject();
				// The stream id becomes the key, so an id of 1 gives
				// {"Device":{"NaxAudio":{"NaxTx":{"NaxTxStreams":{"1":{"StartRequested":true}}}}}}.
				tx_obj.Device.NaxAudio.NaxTx.NaxTxStreams = new JObject(new JProperty(device.NaxStreamId, new JObject(new JProperty("StartRequested", true))));
				await HttpSetObject(device, GV.Username, GV.Password, tx_obj);
			}
		}
	}
}
