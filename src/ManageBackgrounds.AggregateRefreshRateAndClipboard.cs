/*
 * Applies background-image settings from this window to every selected device. When the
 * refresh-rate box loses focus, the new value is stored in AggregateSettings and sent to each
 * device as a nested JSON object. Copy remembers the first selected device as the source, and
 * paste makes each other selected device's local image slots match that source. Paste relies on
 * copy having set ClipboardReference first.
 */
namespace NVXTool
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using Microsoft.CSharp.RuntimeBinder;
    using Newtonsoft.Json.Linq;
    
    public partial class ManageBackgrounds : Window
    {
        private void AggregateServerRefreshRate_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox Tb;
            int NewRefreshTimer;

            // Nothing changes unless the sender is a TextBox, it has no binding validation error
            // and its text parses as an int.
            if ((Tb = sender as TextBox) != null)
                if (!Validation.GetHasError(Tb))
                    if (int.TryParse(Tb.Text, out NewRefreshTimer))
                    {
                        AggregateSettings.RemoteServer.RefreshRateInMinutes = NewRefreshTimer;

                        // Each nested JObject must exist before its child is set, which builds the
                        // path
                        // Device.BackgroundImage.Outputs.Output1.RemoteServer.RefreshRateInMinutes.
                        dynamic d = new JObject();

                        d.Device = new JObject();
                        d.Device.BackgroundImage = new JObject();
                        d.Device.BackgroundImage.Outputs = new JObject();
                        d.Device.BackgroundImage.Outputs.Output1 = new JObject();
                        d.Device.BackgroundImage.Outputs.Output1.RemoteServer = new JObject();
                        d.Device.BackgroundImage.Outputs.Output1.RemoteServer.RefreshRateInMinutes = NewRefreshTimer;

                        foreach (NvxDevice d1 in SelectedDevices)
                            d1.HttpSetObject(GV.Username, GV.Password, d);
                    }
        }

        private void CopyLocalImages_OnClick(object sender, RoutedEventArgs e)
        {
            // An empty selection sets ClipboardReference to null and HaveClipboard to false.
            if ((ClipboardReference = SelectedDevices.FirstOrDefault()) != null)
                HaveClipboard = true;
            else
                HaveClipboard = false;
        }

        private void PasteLocalImages_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (NvxDevice D in SelectedDevices)
                if (D != ClipboardReference)
                    Task.Run(async () =>
                    {
                        foreach (KeyValuePair<int, NvxImageStore.NvxLocalImage> Bg in ClipboardReference.ImageManagement.LocalImages)
                            if (Bg.Key != 0)
                            {
                                // If the source slot is empty but the target's slot holds an
                                // image, the target's slot is cleared; each device call is
                                // followed by a 500 ms pause.
                                if (string.IsNullOrWhiteSpace(Bg.Value.ImageHash) && !string.IsNullOrWhiteSpace(D.ImageManagement.LocalImages[Bg.Key].ImageHash))
                                {
                                    await D.ClearBackgroundImage(GV.Username, GV.Password, Bg.Key);
                                    await Task.Delay(500);
                                }
                                else if (Bg.Value.ImageHash != D.ImageManagement.LocalImages[Bg.Key].ImageHash)
                                {
                                    // FirstOrDefault yields 0 when no target image has the same
                                    // name. For example, source slot 2 "logo" and target slot 5
                                    // "logo" give d = 5, so slot 5 is cleared before the upload
                                    // into slot 2.
                                    int d = D.ImageManagement.LocalImages.Where(i => i.Value.Name == Bg.Value.Name).Select(s => s.Key).FirstOrDefault();
                                    if (d > 0)
                                    {
                                        await D.ClearBackgroundImage(GV.Username, GV.Password, d);
                                        await Task.Delay(500);
                                    }

                                    await D.UploadBackgroundImage(GV.Username, GV.Password, Bg.Key, Bg.Value.Name, Bg.Value.ByteData);
                                    await Task.Delay(500);
                                }
                            }
                    });
        }
    }
}
