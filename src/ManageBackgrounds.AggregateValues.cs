using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window
    {
        private void UpdateAggregateValues()
        {
            // While one of the aggregate text boxes has focus, the refresh is skipped so the text
            // being typed is not overwritten.
            if (AggregateBackgroundTextbox.IsFocused || AggregateVideoTextbox.IsFocused || AggregateServerPathTextbox.IsFocused || AggregateServerRefreshTextbox.IsFocused)
                return;
            // Create copy of list
            List<NvxDevice> devicesCopy = new List<NvxDevice>(SelectedDevices);
            // imageNames ends as the names common to every selected device, and allImageNames as
            // the union of all of them.
            List<string> imageNames = new List<string>();
            List<string> allImageNames = new List<string>();

            // If there are selected NVX devices.
            if (devicesCopy.Count != 0)
            {
                foreach(NvxDevice device in devicesCopy)
                {
                    if(device.ImageManagement.ImageNames?.Count > 0)
                    {
                        allImageNames = allImageNames.Union(device.ImageManagement.ImageNames).ToList();
                    }
                }
                foreach(string Name in allImageNames)
                {
                    // Only names present on every device are kept. For example, {a, b} and {b, c}
                    // give a union of {a, b, c} and keep only {b}. A device whose ImageNames is
                    // null makes the comparison not true, so it empties the result.
                    if(devicesCopy.Where(d=>d.ImageManagement.ImageNames?.Contains(Name)==true).Count()== devicesCopy.Count)
                    {
                        imageNames.Add(Name);
                    }
                }
                ImageNameItems = imageNames;
                // Aggregate values define to the first NVX device.
                AggregateVideoTimeoutDisable = devicesCopy[0].HdmiOutputs[0].VideoOutputTimeoutDisabled;
                AggregateVideoTimeout = devicesCopy[0].HdmiOutputs[0].VideoTimeout;
                // Later steps write markers into AggregateSettings, so it starts from a Clone of
                // the first device's settings rather than from that settings object.
                AggregateSettings     = devicesCopy[0].BackgroundSettings.Clone() as NvxBackgroundSettings;

                // If the NVX devices are more than one, 
                // compare and edit the aggregate values.
                if (devicesCopy.Count > 1)
                {
                    // Second through last device selected, compare and edit it's values to the aggregate object.
                    for (int i = 1; i < SelectedDevices.Count; i++)
                    {
                        // Check if "Video Timeout" is disabled
                        if (AggregateVideoTimeoutDisable != devicesCopy[i].HdmiOutputs[0].VideoOutputTimeoutDisabled)
                        {
                            // The markers for differing values are null for flags, -1 for numbers,
                            // the Multiple enum member, and the text "Multiple".
                            AggregateVideoTimeoutDisable = null;
                        }

                        // Check if "Video Timeout" values equal
                        if (AggregateVideoTimeout != devicesCopy[i].HdmiOutputs[0].VideoTimeout)
                        {
                            AggregateVideoTimeout = -1;
                        }

                        // Check if "Background Source" equal
                        if (AggregateSettings.HostBackgroundImage != devicesCopy[i].BackgroundSettings.HostBackgroundImage)
                        {
                            AggregateSettings.HostBackgroundImage = eNvxBackgroundSource.Multiple;
                        }

                        // Check if "Image Aspect Ratio" equal
                        if (AggregateSettings.ImageDisplayMode != devicesCopy[i].BackgroundSettings.ImageDisplayMode)
                        {
                            AggregateSettings.ImageDisplayMode = eNvxBackgroundAspect.Multiple;
                        }

                        // Check if "Enabled" equal
                        if (AggregateSettings.IsEnabled != devicesCopy[i].BackgroundSettings.IsEnabled)
                        {
                            AggregateSettings.IsEnabled = null;
                        }

                        // Check if "Display Wait Time" equal
                        if (AggregateSettings.DisplayWaitTimeInSeconds != devicesCopy[i].BackgroundSettings.DisplayWaitTimeInSeconds)
                        {
                            AggregateSettings.DisplayWaitTimeInSeconds = -1;
                        }

                        // Check for "Local Image Name"
                        if (AggregateSettings.Local.ImageName != "Multiple" && AggregateSettings.Local.ImageName != devicesCopy[i].BackgroundSettings.Local.ImageName)
                        {
                            // "Multiple" is added to the choices so the combo box can show it as
                            // the current value. The check above means it is added at most once.
                            imageNames.Add("Multiple");
                            // ImageNameItems already holds imageNames, so a copy is assigned to
                            // give the property a different list instance.
                            ImageNameItems = new List<string>(imageNames);
                            AggregateSettings.Local.ImageName = "Multiple";
                        }


                        // Check if "Server Path" equal
                        if (AggregateSettings.RemoteServer.ServerPath != devicesCopy[i].BackgroundSettings.RemoteServer.ServerPath)
                        {
                            AggregateSettings.RemoteServer.ServerPath = "Multiple";
                        }

                        // Check if "Server Image Refresh" equal
                        if (AggregateSettings.RemoteServer.IsRefreshImageEnabled != devicesCopy[i].BackgroundSettings.RemoteServer.IsRefreshImageEnabled)
                        {
                            AggregateSettings.RemoteServer.IsRefreshImageEnabled = null;
                        }

                        // Check if "Server Image Refresh Time" equal
                        if (AggregateSettings.RemoteServer.RefreshRateInMinutes != devicesCopy[i].BackgroundSettings.RemoteServer.RefreshRateInMinutes)
                        {
                            AggregateSettings.RemoteServer.RefreshRateInMinutes = -1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reset last SelectionChange event arguments to avoid infinit loops.
        /// </summary>
        private void AggregateAspectMode_DropDownOpened(object sender, EventArgs e)
        {
            // Clearing on open means that closing the list without picking anything sends nothing
            // to the devices.
            AggregateAspectRatioModeArgs = null;
        }

        /// <summary>
        /// Save last SelectionChanged event arguments to a struct.
        /// </summary>
        private void AggregateAspectMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The change is only recorded here. Devices are updated when the drop-down closes.
            AggregateAspectRatioModeArgs = new SelectionChangedArgsPair(sender, e);
        }

        /// <summary>
        /// Activates user callbacks after a SelectionChanged event has finished;
        /// Modify only changed selected NVX devices overriding there TCP and intial values; 
        /// </summary>
        private async void AggregateAspectMode_DropDownClosed(object sender, EventArgs e)
        {
            // If the combobox has a value changed event..
            if (AggregateAspectRatioModeArgs != null)
            {
                // The stored sender is cast to ComboBox.
                ComboBox b = (ComboBox)AggregateAspectRatioModeArgs.Value.sender;
                // Set Message value.
                if (b.SelectedIndex != -1)
                    await SetAspectRatioModeAsync((eNvxBackgroundAspect)((KeyValuePair<Enum, string>)b.SelectedItem).Key, true);
                else
                    PromptNotification("Please select a value from the list.", MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reset last SelectionChange event arguments to avoid infinit loops.
        /// </summary>
        private void AggregateBackgroundSourceMode_DropDownOpened(object sender, EventArgs e)
        {
            // Clearing on open means that closing the list without picking anything sends nothing
            // to the devices.
            AggregateBackgroundSourceModeArgs = null;
        }

        /// <summary>
        /// Save last SelectionChanged event arguments to a struct.
        /// </summary>
        private void AggregateBackgroundSourceMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The change is only recorded here. Devices are updated when the drop-down closes.
            AggregateBackgroundSourceModeArgs = new SelectionChangedArgsPair(sender, e);
        }

        /// <summary>
        /// Save the values selected in the TCP form and initial values of selected NVX devices and updates them.
        /// </summary>
        private async void AggregateBackgroundSourceMode_DropDownClosed(object sender, EventArgs e)
        {
            // If the combobox has a value changed event..
            if (AggregateBackgroundSourceModeArgs != null)
            {
                ComboBox b = (ComboBox)AggregateBackgroundSourceModeArgs.Value.sender;
                // Set Message value.
                if (b.SelectedIndex != -1)
                    await BackgroundSourceChanged_UIHandler((eNvxBackgroundSource)((KeyValuePair<Enum, string>)b.SelectedItem).Key, true);
                else
                    PromptNotification("Please select a value from the list.", MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reset last SelectionChange event arguments to avoid infinit loops.
        /// </summary>
        private void AggregateLocalImage_DropDownOpened(object sender, EventArgs e)
        {
            // Clearing on open means that closing the list without picking anything sends nothing
            // to the devices.
            AggregateLocalImageArgs = null;
        }

        /// <summary>
        /// Save last SelectionChanged event arguments to a struct.
        /// </summary>
        private void AggregateLocalImage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The change is only recorded here. Devices are updated when the drop-down closes.
            AggregateLocalImageArgs = new SelectionChangedArgsPair(sender, e);
        }

        /// <summary>
        /// Save the values selected in the TCP form and initial values of selected NVX devices and updates them.
        /// </summary>
        private async void AggregateLocalImage_DropDownClosed(object sender, EventArgs e)
        {
            // If the combobox has a value changed event..
            if (AggregateLocalImageArgs != null)
            {
                ComboBox b = (ComboBox)AggregateLocalImageArgs.Value.sender;
                // Set Message value.
                if (b.SelectedIndex != -1)
                    await SetBackgroundLocalImageAsync(b.SelectedItem.ToString(), true);
                else 
                    PromptNotification("Please select a value from the list.", MessageBoxImage.Error);
            }
        }

        private static Task<bool> HttpSetObject(NvxDevice Device, string Username, string Password, JObject Value)
        {
            return Device.HttpSetObject(Username, Password, Value);
        }

        private void PromptNotification(string Message, MessageBoxImage Image)
        {
            MessageBox.Show(this, Message, Title, MessageBoxButton.OK, Image);
        }

        /// <summary>
        /// The aspect mode goes to every selected device; the recorded selection names it.
        /// </summary>
        private Task SetAspectRatioModeAsync(eNvxBackgroundAspect Aspect, bool AllSelected)
        {
            ApplyAggregateAspectRatioModeChange(AggregateAspectRatioModeArgs?.sender, null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the background source on every selected device; Unknown and Multiple are not sent.
        /// </summary>
        private async Task BackgroundSourceChanged_UIHandler(eNvxBackgroundSource Source, bool AllSelected)
        {
            if (Source != eNvxBackgroundSource.Unknown && Source != eNvxBackgroundSource.Multiple)
            {
                JObject Body = new JObject { ["Device"] = new JObject { ["BackgroundImage"] = new JObject { ["Outputs"] = new JObject {
                    ["Output1"] = new JObject { ["HostBackgroundImage"] = Source.ToString() } } } } };
                foreach (NvxDevice Device in SelectedDevices)
                    await Device.HttpSetObject(GV.Username, GV.Password, Body);
            }
            AggregateBackgroundSourceModeArgs = null;
        }

        /// <summary>
        /// Sets the local image on every selected device; the "Multiple" placeholder is no image.
        /// </summary>
        private Task SetBackgroundLocalImageAsync(string ImageName, bool AllSelected)
        {
            if (ImageName == "Multiple")
            {
                AggregateLocalImageArgs = null;
                return Task.CompletedTask;
            }
            return ChangeLocalImage(null);
        }
    }
}
