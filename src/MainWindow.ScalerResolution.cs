/*
 * Pushes a scaler resolution picked in a device's combo box to that device once the drop-down
 * closes. The handler reads the selection-change arguments held in NvxScalerResolutionArgs. It
 * builds a partial JSON settings object whose shape depends on whether the device uses AvioV2, and
 * sends it with the GV credentials through HttpSetObject. A change to or from NotApplicable is not
 * sent, and the previous item is put back instead. The stored arguments are then cleared, so each
 * stored change is acted on at most once.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.VisualBasic;
using Renci.SshNet;
using Renci.SshNet.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void NvxScalerResolution_DropDownClosed(object sender, EventArgs e)
        {
            // With no stored arguments there is nothing to apply, so closing the list does
            // nothing.
            if (NvxScalerResolutionArgs.HasValue)
            {
                var comboBox = sender as ComboBox;
                // The combo box's data context gives the NvxDevice it controls.
                var device = comboBox.DataContext as NvxDevice;
                // Both an old and a new item are needed, so a selection with no removed item is
                // not sent, though its arguments are still cleared below.
                if (NvxScalerResolutionArgs.Value.e.RemovedItems.Count > 0 && NvxScalerResolutionArgs.Value.e.AddedItems.Count > 0 && NvxScalerResolutionArgs.Value.e.RemovedItems[0] != NvxScalerResolutionArgs.Value.e.AddedItems[0])
                {
                    // Each item is a KeyValuePair<Enum, string> whose key is cast to
                    // eNvxScalerResolution.
                    if ((eNvxScalerResolution)((KeyValuePair<Enum, string>)NvxScalerResolutionArgs.Value.e.RemovedItems[0]).Key != eNvxScalerResolution.NotApplicable && (eNvxScalerResolution)((KeyValuePair<Enum, string>)NvxScalerResolutionArgs.Value.e.AddedItems[0]).Key != eNvxScalerResolution.NotApplicable)
                    {
                        var resolution = ((KeyValuePair<Enum, string>)NvxScalerResolutionArgs.Value.e.AddedItems[0]).Key as eNvxScalerResolution?;
                        dynamic request = new JObject();
                        request.Device = new JObject();
                        if (device.UsesAvioV2)
                        {
                            request.Device.AvioV2 = new JObject();
                            request.Device.AvioV2.Outputs = new JObject();
                            request.Device.AvioV2.Outputs.Output1 = new JObject();
                            request.Device.AvioV2.Outputs.Output1.OutputInfo = new JObject();
                            request.Device.AvioV2.Outputs.Output1.OutputInfo.Scaler = new JObject();
                            // AvioV2 devices take the enum's integer value in the first output's
                            // scaler; a member with value 3 is sent as UserResolutionIndex 3.
                            request.Device.AvioV2.Outputs.Output1.OutputInfo.Scaler.UserResolutionIndex = (int)resolution;
                        }
                        else
                        {
                            request.Device.AudioVideoInputOutput = new JObject() { };
                            request.Device.AudioVideoInputOutput.Outputs = new JArray() { };
                            request.Device.AudioVideoInputOutput.Outputs.Add(new JObject() { });
                            request.Device.AudioVideoInputOutput.Outputs[0].Ports = new JArray() { };
                            request.Device.AudioVideoInputOutput.Outputs[0].Ports.Add(new JObject() { });
                            // Other devices take a text resolution, the key's Description(), in
                            // the first port of the first output.
                            request.Device.AudioVideoInputOutput.Outputs[0].Ports[0].Resolution = ((KeyValuePair<Enum, string>)NvxScalerResolutionArgs.Value.e.AddedItems[0]).Key.Description();
                        }
                        device.HttpSetObject(GV.Username, GV.Password, request);
                    }
                    else
                        comboBox.SelectedItem = NvxScalerResolutionArgs.Value.e.RemovedItems[0];
                }
                // This runs whether or not anything was sent, so a later close with no new
                // selection sends nothing.
                NvxScalerResolutionArgs = null;
            }
        }
    }
}
