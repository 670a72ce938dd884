/*
 * When a combo box's dropdown closes, this handler reads the selection change stored in
 * LocalImageArgs and, if the chosen image name differs from the previous one, sends it to the
 * combo box's bound NvxDevice as its local background image. It then clears the stored change.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet.Messages;
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private async void LocalImage_DropDownClosed(object sender, EventArgs e)
        {
            // Nothing is sent unless a selection change was stored before the dropdown closed.
            if (!LocalImageArgs.HasValue)
            {
                return;
            }
            NvxDevice nvxDevice = (sender as ComboBox).DataContext as NvxDevice;
            if (LocalImageArgs.Value.e.AddedItems.Count > 0)
            {
                // left stays null when nothing was removed, so a first selection always counts as
                // a change.
                string left = null;
                if (LocalImageArgs.Value.e.RemovedItems.Count > 0)
                {
                    left = LocalImageArgs.Value.e.RemovedItems[0].ToString();
                }
                string right = LocalImageArgs.Value.e.AddedItems[0].ToString();
                if (left != right)
                {
                    // The request nests Device.BackgroundImage.Outputs.Output1.Local.ImageName, so
                    // only Output1's local image is set.
                    dynamic request = new JObject();
                    request.Device = new JObject();
                    request.Device.BackgroundImage = new JObject();
                    request.Device.BackgroundImage.Outputs = new JObject();
                    request.Device.BackgroundImage.Outputs.Output1 = new JObject();
                    request.Device.BackgroundImage.Outputs.Output1.Local = new JObject();
                    request.Device.BackgroundImage.Outputs.Output1.Local.ImageName = right;
                    await nvxDevice.HttpSetObject(GV.Username, GV.Password, request);
                }
            }
            // Clearing the stored change means a later close with no new selection sends nothing.
            LocalImageArgs = null;
        }
    }
}
