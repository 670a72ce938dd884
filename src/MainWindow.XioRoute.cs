/*
 * Handles a route selection change on a device's combo box by sending the chosen subscription as
 * the new audio and video source, then asking the device to refresh its routing.
 */
using System;
using System.Windows.Controls;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void ApplyNvxXioRouteChange(object sender, SelectionChangedEventArgs e)
        {
            // Works from the stored NvxXioRouteArgs rather than the handler's own arguments, so
            // nothing happens until those are set.
            if (NvxXioRouteArgs != null)
            {
                var combobox = (sender as ComboBox);
                var nvx = combobox.DataContext as NvxDevice;
                // Needs both a previous and a new selection, so an initial selection or a cleared
                // box sends nothing.
                if (NvxXioRouteArgs.Value.e.RemovedItems.Count >0 && NvxXioRouteArgs.Value.e.AddedItems.Count > 0)
                {
                    XioSubscription removed = NvxXioRouteArgs.Value.e.RemovedItems[0] as XioSubscription;
                    XioSubscription added = NvxXioRouteArgs.Value.e.AddedItems[0] as XioSubscription;
                    if (removed != added)
                    {
                        // Builds {Device:{AvRouting:{Routes:[{AudioSource, VideoSource}]}}} with
                        // both sources set to the added subscription's UniqueId.
                        dynamic avSet = new JObject();
                        avSet.Device = new JObject();
                        avSet.Device.AvRouting = new JObject();
                        avSet.Device.AvRouting.Routes = new JArray();
                        avSet.Device.AvRouting.Routes.Add(new JObject());
                        avSet.Device.AvRouting.Routes[0].AudioSource = added.UniqueId;
                        avSet.Device.AvRouting.Routes[0].VideoSource = added.UniqueId;
                        await nvx.HttpSetObject(this.GV.Username, this.GV.Password, avSet);
                        //Trigger an update 
                        nvx.QueryPath(this.GV.Username, this.GV.Password, "AvRouting");
                    }
                }
                // Clearing the stored arguments means each stored change is applied once.
                NvxXioRouteArgs = null;
                nvx = null;
            }
        }
    }
}
