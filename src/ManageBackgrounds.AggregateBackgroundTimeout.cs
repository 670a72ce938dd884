/*
 * Handles a timeout text box losing focus: valid integer text is stored in the aggregate settings
 * and sent as a nested JSON update to every selected device.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    public partial class ManageBackgrounds
    {
        private void AggregateBackgroundTimeout_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Update the Aggregate Settings with the new timeout value
            TextBox senderType = sender as TextBox;
            if (senderType == null) { return; }
            // Bail out while the binding reports a validation error, so rejected input reaches
            // neither the settings nor the devices.
            if (Validation.GetHasError(senderType) != false) { return; }
            int newTimeoutValue;
            // Non-numeric text is ignored; any parsable int, including negative values, passes.
            if (!int.TryParse(senderType.Text, out newTimeoutValue)) { return; }
            AggregateSettings.DisplayWaitTimeInSeconds = newTimeoutValue;

            // Apply the change to each selected device
            dynamic json = new JObject();
            // Each level must be created before it is assigned; 30 yields
            // {"Device":{"BackgroundImage":{"Outputs":{"Output1":{"DisplayWaitTimeInSeconds":30}}}}}.
            json.Device = new JObject();
            json.Device.BackgroundImage = new JObject();
            json.Device.BackgroundImage.Outputs = new JObject();
            json.Device.BackgroundImage.Outputs.Output1 = new JObject();
            json.Device.BackgroundImage.Outputs.Output1.DisplayWaitTimeInSeconds = newTimeoutValue;

            foreach (NvxDevice device in SelectedDevices)
            {
                // The same JSON object and shared credentials are used for every device.
                device.HttpSetObject(GV.Username, GV.Password, json);
            }
        }
    }
}
