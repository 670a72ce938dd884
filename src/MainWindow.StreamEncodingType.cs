/*
 * Applies a stream encoding choice to a device once its drop-down closes, using a selection change
 * held in NvxStreamEncodingTypeArgs. A switch to or from Unknown is undone. Any other real change
 * is sent to the device as JSON over HTTP with the GV credentials.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NVXTool
{
    public partial class MainWindow
    {
        private async void NvxStreamEncodingType_DropDownClosed(object sender, EventArgs e)
        {
            if (NvxStreamEncodingTypeArgs.HasValue)
            {
                ComboBox ComboBox = sender as ComboBox;
                NvxDevice NvxDevice = ComboBox.DataContext as NvxDevice;
                // A change with no old item or no new item is skipped, but the held args are still
                // cleared below.
                if (NvxStreamEncodingTypeArgs.Value.e.RemovedItems.Count > 0
                && NvxStreamEncodingTypeArgs.Value.e.AddedItems.Count > 0)
                {
                    // Each item is a KeyValuePair<Enum, string> whose key is the encoding type.
                    eNvxStreamEncodingType RemovedItem = (eNvxStreamEncodingType)((KeyValuePair<Enum, string>)NvxStreamEncodingTypeArgs.Value.e.RemovedItems[0]).Key;
                    eNvxStreamEncodingType AddedItem = (eNvxStreamEncodingType)((KeyValuePair<Enum, string>)NvxStreamEncodingTypeArgs.Value.e.AddedItems[0]).Key;
                    if (RemovedItem != AddedItem)
                    {
                        if (RemovedItem == eNvxStreamEncodingType.Unknown || AddedItem == eNvxStreamEncodingType.Unknown)
                        {
                            // Unknown can be neither chosen nor left, so the combo box goes back
                            // to the old item.
                            ComboBox.SelectedItem = NvxStreamEncodingTypeArgs.Value.e.RemovedItems[0];
                        }
                        else
                        {
                            // Builds
                            // {"Device":{"StreamTransmit":{"Streams":[{"StreamEncodingType":...}]}}},
                            // which sets only the first stream.
                            dynamic jObject = new Newtonsoft.Json.Linq.JObject();
                            jObject.Device = new Newtonsoft.Json.Linq.JObject();
                            jObject.Device.StreamTransmit = new Newtonsoft.Json.Linq.JObject();
                            jObject.Device.StreamTransmit.Streams = new Newtonsoft.Json.Linq.JArray();
                            jObject.Device.StreamTransmit.Streams.Add(new Newtonsoft.Json.Linq.JObject());
                            // The string sent depends on the device's firmware version.
                            jObject.Device.StreamTransmit.Streams[0].StreamEncodingType = NvxDevice.GetStreamEncodingTypeString(AddedItem, NvxDevice.FirmwareVersion);
                            await NvxDevice.HttpSetObject(GV.Username, GV.Password, jObject);
                        }
                    }
                }
                // Cleared so that a later close does not apply this change again.
                NvxStreamEncodingTypeArgs = null;
            }
        }
    }
}
