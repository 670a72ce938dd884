/*
 * Sends a new background aspect-ratio choice from a combo box to each selected device over HTTP,
 * and reverts the box when the old or new value is Unknown or the new one is Multiple.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {

        private async void ApplyAggregateAspectRatioModeChange(object sender, SelectionChangedEventArgs e)
        {
            // Reads the change from the stored pair rather than from e, and does nothing when no
            // pair is stored.
            if (AggregateAspectRatioModeArgs is SelectionChangedArgsPair pair)
            {
                ComboBox comboBox = sender as ComboBox;
                // Both lists need an item so the old and new keys can be compared; otherwise
                // nothing is sent.
                if (pair.e.RemovedItems.Count > 0 && pair.e.AddedItems.Count > 0)
                {
                    // Items are bound as KeyValuePair<Enum, string>, so each Key holds the aspect
                    // value.
                    eNvxBackgroundAspect removed = (eNvxBackgroundAspect)((KeyValuePair<Enum, string>)pair.e.RemovedItems[0]).Key;
                    eNvxBackgroundAspect added = (eNvxBackgroundAspect)((KeyValuePair<Enum, string>)pair.e.AddedItems[0]).Key;

                    if (removed != added)
                    {
                        if (removed == eNvxBackgroundAspect.Unknown || added == eNvxBackgroundAspect.Unknown || added == eNvxBackgroundAspect.Multiple)
                        {
                            // Reject invalid combinations; restore previous selection.
                            comboBox.SelectedItem = pair.e.RemovedItems[0];
                        }
                        else
                        {
                            // The payload sets only Output1's ImageDisplayMode, to the integer
                            // value of the new aspect.
                            dynamic httpData = new JObject();
                            httpData.Device = new JObject();
                            httpData.Device.BackgroundImage = new JObject();
                            httpData.Device.BackgroundImage.Outputs = new JObject();
                            httpData.Device.BackgroundImage.Outputs.Output1 = new JObject();
                            httpData.Device.BackgroundImage.Outputs.Output1.ImageDisplayMode = (int)added;

                            // Devices are updated in turn, each awaited before the next.
                            foreach (NvxDevice device in this.SelectedDevices)
                                await device.HttpSetObject(this.GV.Username, this.GV.Password, httpData);
                        }
                    }
                }
                // Clearing the pair makes any later event that lacks a newly stored pair do
                // nothing.
                this.AggregateAspectRatioModeArgs = null;
            }
        }
    }
}
