/*
 * Handles edits on the background window: a refresh-rate text box sends its integer value to the
 * bound device, and the combo boxes share one pattern built on per-combo args fields. Opening a
 * dropdown clears its field, and each selection change overwrites it with the latest sender and
 * event args. Closing the dropdown reads that record after a short pause, reasserts the chosen
 * item and calls the matching apply method. The local image combo instead puts back its previous
 * item whenever a change leaves nothing selected.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageBackgrounds.xaml
    /// </summary>
    public partial class ManageBackgrounds : Window
    {
        private void ServerRefreshRate_LostFocus(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // Input must be int
            TextBox tb = sender as TextBox;
            // Skips the update while a binding validation rule reports an error, so invalid text
            // is never sent.
            if (tb is not null && !Validation.GetHasError(tb))
            {
                var device = tb.DataContext as NvxDevice;
                int textVal;
                if (device is not null)
                {
                    // Non-integer text is ignored here, and nothing is sent.
                    if (int.TryParse(tb.Text, out textVal))
                    {
                        // Builds only the nested path down to RefreshRateInMinutes, so entering 15
                        // sends
                        // {"Device":{"BackgroundImage":{"Outputs":{"Output1":{"RemoteServer":{"RefreshRateInMinutes":15}}}}}}
                        // and no other settings.
                        dynamic data = new JObject();
                        data.Device = new JObject();
                        data.Device.BackgroundImage = new JObject();
                        data.Device.BackgroundImage.Outputs = new JObject();
                        data.Device.BackgroundImage.Outputs.Output1 = new JObject();
                        data.Device.BackgroundImage.Outputs.Output1.RemoteServer = new JObject();
                        data.Device.BackgroundImage.Outputs.Output1.RemoteServer.RefreshRateInMinutes = textVal;

                        device.HttpSetObject(GV.Username, GV.Password, data);
                    }
                }

            }
        }

        #region Background Appearance
        #region Aspect Ratio Mode

        private void AspectMode_DropDownOpened(object sender, EventArgs e)
        {
            // Clearing here means a close with no selection change finds null and skips
            // reasserting an item.
            this.AspectRatioModeArgs = null;
        }

        private void AspectMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.AspectRatioModeArgs = new SelectionChangedArgsPair(sender, e);
        }

        private async void AspectMode_DropDownClosed(object sender, EventArgs e)
        {
            // Yields 25 ms before reading the recorded args, so the check sees whatever
            // SelectionChanged stored during that pause.
            await System.Threading.Tasks.Task.Delay(25);
            // Only a one-for-one swap, with one item added and one removed, is reapplied to the
            // combo; other changes leave its selection as it is.
            if ((this.AspectRatioModeArgs is not null)
                && (this.AspectRatioModeArgs.Value.e.AddedItems.Count == 1 & this.AspectRatioModeArgs.Value.e.RemovedItems.Count == 1))
            {
                (this.AspectRatioModeArgs.Value.sender as ComboBox).SelectedItem = this.AspectRatioModeArgs.Value.e.AddedItems[0];
            }
            // Runs on every close, even when nothing was selected, and always passes null event
            // args.
            ApplyAspectRatioModeChange(sender, null);
        }
        #endregion

        #endregion

        #region Background Image
        #region Background Mode

        private void BackgroundSourceMode_DropDownOpened(object sender, EventArgs e)
        {
            this.BackgroundSourceModeArgs = null;
        }

        private void BackgroundSourceMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.BackgroundSourceModeArgs = new SelectionChangedArgsPair(sender, e);
        }

        private async void BackgroundSourceMode_DropDownClosed(object sender, EventArgs e)
        {
            await System.Threading.Tasks.Task.Delay(25);
            if ((this.BackgroundSourceModeArgs is not null)
                && (this.BackgroundSourceModeArgs.Value.e.AddedItems.Count == 1 & this.BackgroundSourceModeArgs.Value.e.RemovedItems.Count == 1))
            {
                (this.BackgroundSourceModeArgs.Value.sender as ComboBox).SelectedItem = this.BackgroundSourceModeArgs.Value.e.AddedItems[0];
            }
            ApplyBackgroundSourceModeChange(sender, null);
        }
        #endregion

        #region Local Image

        private void LocalImage_DropDownOpened(object sender, EventArgs e)
        {
            this.LocalImageArgs = null;
        }

        private void LocalImage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.LocalImageArgs = new SelectionChangedArgsPair(sender, e);
            // When a change clears the selection (nothing added, one removed), the removed item is
            // put back, which raises SelectionChanged again and overwrites LocalImageArgs with
            // that restoring change.
            if (e.AddedItems.Count == 0 & e.RemovedItems.Count == 1)
            {
                (sender as ComboBox).SelectedItem = e.RemovedItems[0];
            }
        }

        #endregion
        #endregion
    }
}
