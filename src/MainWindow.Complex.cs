/*
 * Turns the window's clicks, checkbox toggles and grid edits for a device into JSON parameter
 * documents and passes them, with the username and password in art.GV, to D.HttpSetObject; one
 * handler sends over D.WebSocketSend instead. The button handlers start their work with Task.Run,
 * so the awaited calls run on a pool thread rather than the window thread. The worker methods
 * share the dynamic device object and the address and credentials in art.GV. Some requests are
 * built from JSON text held in application resources, and some of these pass through ParseText
 * first. The reboot request is posted as a form over plain HTTP.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NVXTool;
using SshConn;

namespace NVXTool
{
    public partial class MainWindow
    {
        #region Complex Device Ops

        /// <summary>
        /// The column header holds URI-escaped JSON whose choices.path array names the setting, and
        /// element 1 is used as the key. Only that one branch of device.Parameters is copied into a
        /// fresh object. The request therefore carries the device object's current value for the
        /// key, not the text typed into the cell.
        /// </summary>
        private async void HandleCellComplex(object sender, DataGridCellEditEndingEventArgs e)
        {
            var o = JObject.Parse(Uri.UnescapeDataString(e.Column.Header.ToString()));
            var root = NewObj();
            root.Parameters = new ExpandoObject();

            ((IDictionary<String, Object>)root.Parameters)[o["choices"]["path"].ToObject<string[]>()[1]] =
                ((dynamic)device).Parameters[o["choices"]["path"].ToObject<string[]>()[1]];

            await D.HttpSetObject(art.GV.Username, art.GV.Password, (dynamic)root);
        }


        /// <summary>
        /// Task.Run moves the request off the window thread; the click handler returns at once.
        /// </summary>
        private void BCComplexDevSec_Click(object sender, RoutedEventArgs e)
        {
            System.Threading.Tasks.Task.Run(delegate ()
            {
                BCSecurity();
            });
        }

        private async void BCSecurity()
        {
            // PREFIX and SPEED are unquoted in the template, so the text put in their place must
            // be a valid JSON number or JObject.Parse below throws.
            string root = "{\r\n  \"parameters\": {\r\n    \"device\": {\r\n      \"ethernet\": {\r\n        \"interfaces\": [\r\n          {\r\n            \"dhcp\": {\r\n              \"state\": \"disabled\"\r\n            },\r\n            \"ipv4\": [\r\n              {\r\n                \"address\": \"{IPADDR}\",\r\n                \"prefix\": {PREFIX},\r\n                \"gateway\": \"{GATEWAY}\"\r\n              }\r\n            ],\r\n            \"link\": {\r\n              \"speed\": {SPEED},\r\n              \"duplex\": \"{DUPLEX}\"\r\n            },\r\n            \"name\": \"{NAME}\",\r\n            \"state\": \"{STATE}\"\r\n          }\r\n        ]\r\n      },\r\n      \"system\": {\r\n        \"hostname\": \"{HOSTNAME}\",\r\n        \"ssh\":{\r\n          \"state\":\"{SSHSTATE}\"\r\n        }\r\n      }\r\n    }\r\n  }\r\n}";
            // Only interface index 1 is read. With DHCP disabled its static address, link and name
            // settings are sent back with the hostname and SSH state. Otherwise the shorter
            // template only keeps DHCP enabled and sends those same two system fields.
            if (device.Parameters.device.ethernet.interfaces[1].dhcp.state == "disabled")
                root = root.Replace("{IPADDR}", (string)device.Parameters.device.ethernet.interfaces[1].ipv4[0].address)
                    .Replace("{PREFIX}", (string)device.Parameters.device.ethernet.interfaces[1].ipv4[0].prefix)
                    .Replace("{GATEWAY}", (string)device.Parameters.device.ethernet.interfaces[1].ipv4[0].gateway)
                    .Replace("{NAME}", (string)device.Parameters.device.ethernet.interfaces[1].name)
                    .Replace("{STATE}", (string)device.Parameters.device.ethernet.interfaces[1].state)
                    .Replace("{SPEED}",
                        (string)GetIndex((string[])device.Parameters.device.ethernet.interfaces[1].link.speed))
                    .Replace("{DUPLEX}",
                        (string)GetIndex((string[])device.Parameters.device.ethernet.interfaces[1].link.duplex))
                    .Replace("{HOSTNAME}", (string)device.Parameters.device.system.hostname)
                    .Replace("{SSHSTATE}", (string)device.Parameters.device.system.ssh.state);
            else
                root = "{\r\n  \"parameters\": {\r\n    \"device\": {\r\n      \"ethernet\": {\r\n        \"interfaces\": [\r\n          {\r\n            \"dhcp\": {\r\n              \"state\": \"enabled\"\r\n            }\r\n          }\r\n        ]\r\n      },\r\n      \"system\": {\r\n        \"hostname\": \"{HOSTNAME}\",\r\n        \"ssh\":{\r\n          \"state\":\"{SSHSTATE}\"\r\n        }\r\n       }\r\n      }\r\n    }\r\n}"
                    .Replace("{HOSTNAME}", (string)device.Parameters.device.system.hostname)
                    .Replace("{SSHSTATE}", (string)device.Parameters.device.system.ssh.state);
            await D.HttpSetObject(art.GV.Username, art.GV.Password, JObject.Parse(root));
        }

        private async void HandleCheckedBox(object sender, RoutedEventArgs e)
        {
            // The tooltip carries the same escaped JSON shape as a grid column header, and element
            // 1 of its path is the key set here.
            var o = JObject.Parse(Uri.UnescapeDataString(((string)((dynamic)sender).ToolTip)));
            var root = NewObj();
            root.Parameters = new ExpandoObject();
            ((IDictionary<String, Object>)root.Parameters)[o["choices"]["path"].ToObject<string[]>()[1]] = ((CheckBox)sender).IsChecked == true ? "enabled" : "disabled";
            await D.HttpSetObject(art.GV.Username, art.GV.Password, (dynamic)root);
        }

        private void BCSetupComplex_ClickAsync(object sender, RoutedEventArgs e)
        {
            System.Threading.Tasks.Task.Run(delegate ()
            {
                BCDecoderSetupComplex();
            });
        }

        private async void BCDecoderSetupComplex()
        {

            // The address and credentials in art.GV are written onto device before sending, so the
            // whole device object goes out with the current login.
            device.Ip = art.GV.IpAddress;
            device.Username = art.GV.Username;
            device.Password = art.GV.Password;
            // The credentials are read back from device after they are assigned above, so they
            // match art.GV.
            await D.HttpSetObject((string)device.Username, (string)device.Password, (dynamic)device);
        }

        private void BCRebootComplex_Click(object sender, RoutedEventArgs e)
        {
            var exitwindows = MessageBox.Show("Are you sure you want to reboot " + art.GV.IpAddress + "?", "Reboot", MessageBoxButton.YesNoCancel);

            // Only Yes starts the reboot; Cancel and No, or closing the box, do nothing.
            switch (exitwindows)
            {
                case MessageBoxResult.Cancel:
                    break;
                case MessageBoxResult.Yes:
                    System.Threading.Tasks.Task.Run(delegate ()
                    {
                        BCHtmlRebootComplex();
                    });
                    break;
                case MessageBoxResult.No:
                    break;
            }
        }



        private void BCCrosspointComplex_Click(object sender, RoutedEventArgs e)
        {
            // Each mode is read from its control here, on the window thread, not in the task.
            if (BCMode.IsChecked == true)
            {
                string Mode = BCMode.Content.ToString().ToLower();
                // Each checked control starts its own task, so if more than one is checked,
                // several crosspoint sequences run at once.
                System.Threading.Tasks.Task.Run(delegate ()
                {
                    BCSetCrosspointComplex(Mode);

                });
            }
            if (TxMode.IsChecked == true)
            {
                string Mode = TxMode.Content.ToString().ToLower();
                System.Threading.Tasks.Task.Run(delegate ()
                {
                    BCSetCrosspointComplex(Mode);

                });
            }
            if (RxMode.IsChecked == true)
            {
                string Mode = RxMode.Content.ToString().ToLower();
                System.Threading.Tasks.Task.Run(delegate ()
                {
                    BCSetCrosspointComplex(Mode);

                });
            }
        }

        private async void BCSetCrosspointComplex(string mode)
        {
            JObject JRoot;
            // In the DevicePublic mode, three resource documents are sent first, in this order:
            // DevicePublic, StreamPublic after ParseText, then DeviceDefaultPublic. GetDevice is
            // called after each of the first two.
            if (ModeComplex == "DevicePublic")
            {
                JRoot = JObject.Parse(Application.Current.Resources["DevicePublic"].ToString());
                await D.HttpSetObject(art.GV.Username, art.GV.Password, JRoot);
                GetDevice();
                JRoot = JObject.Parse(Application.Current.Resources["StreamPublic"].ToString());
                // The result of ParseText is not kept here, unlike the Crosspoint call below.
                ParseText(JRoot);
                await D.HttpSetObject(art.GV.Username, art.GV.Password, JRoot);
                GetDevice();
                JRoot = JObject.Parse(Application.Current.Resources["DeviceDefaultPublic"].ToString());
                await D.HttpSetObject(art.GV.Username, art.GV.Password, JRoot);
            }
            // Every resource is parsed again from its stored text on each call, so earlier edits
            // to a JObject never carry over.
            JRoot = JObject.Parse(Application.Current.Resources["Crosspoint"].ToString());
            JRoot = ParseText(JRoot);
            await D.HttpSetObject(art.GV.Username, art.GV.Password, JRoot);
            // DevicePublic is sent again after the crosspoint, and GetSettings runs last to reload
            // the shown values.
            if (ModeComplex == "DevicePublic")
            {
                JRoot = JObject.Parse(Application.Current.Resources["DevicePublic"].ToString());
                await D.HttpSetObject(art.GV.Username, art.GV.Password, JRoot);
            }
            await GetSettings();
        }

        private async void BCHtmlRebootComplex()
        {
            // This is a second Task.Run inside a method that click handlers already run on a task.
            System.Threading.Tasks.Task.Run(delegate ()
            {
                List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
                values.Add(new KeyValuePair<string, string>("username", art.GV.Username));
                values.Add(new KeyValuePair<string, string>("password", art.GV.Password));
                // The form sends four fields: username, password, an empty _boxVersion and the
                // JSON payload.
                values.Add(new KeyValuePair<string, string>("_boxVersion", ""));
                // Each backtick becomes a double quote (0x22), giving
                // {"parameters":{"device":{"reboot":{"state":"restart"}}}}.
                string payload = "{`parameters`:{`device`:{`reboot`:{`state`:`restart`}}}}"
                    .Replace('`', '\x0022');
                values.Add(new KeyValuePair<string, string>("JsonPayload", payload));
                var content = new System.Net.Http.FormUrlEncodedContent(values);
                var H = new HttpClient();
                // The post is started but its task is never awaited, so the method ends before any
                // response arrives.
                var response = H.PostAsync(string.Concat("http://", art.GV.IpAddress, "/Secure/Configuration_Advanced"), content);
            });
        }

        private void BCHPComplex_Click(object sender, RoutedEventArgs e)
        {
            System.Threading.Tasks.Task.Run(delegate ()
            {
                BCHpComplex();
            });
        }

        private async void BCHpComplex()
        {
            // The Html5 resource is sent and awaited before D.HtmlOpen opens the device address
            // with the same credentials.
            JObject JRoot = JObject.Parse(Application.Current.Resources["Html5"].ToString());
            await D.HttpSetObject(art.GV.Username, art.GV.Password, JRoot);
            D.HtmlOpen("http://" + art.GV.IpAddress, art.GV.Username, art.GV.Password);


        }



        private async void ClickComplexCommand(object sender, RoutedEventArgs e)
        {
            // The field itself is rewritten, so later clicks start from the cleaned text. For
            // example, "a`b|1|00F2" becomes "a'b".
            MultipleCommands = MultipleCommands.Replace("`", "'").Replace("|1|00F2", "");
            // Two bytes are allocated for each char. BlockCopy copies the chars' UTF-16 memory,
            // and Encoding.Unicode reads it back, so "a'b" becomes 6 bytes and returns as "a'b".
            byte[] bytes = new byte[MultipleCommands.Length * sizeof(char)];
            System.Buffer.BlockCopy(MultipleCommands.ToCharArray(), 0, bytes, 0, bytes.Length);
            // The hello message goes first, and it is awaited before the command message.
            await D.WebSocketSend(device, "{\"hello\":\"tool\"}");
            // The command text goes into the session field of a parameters message with id 1001.
            await D.WebSocketSend(device, "{\"parameters\":{\"device\":{\"network\":{\"protocols\":{\"http\":{\"decoder\":{\"display\":{\"session\":\"" + Encoding.Unicode.GetString(bytes) + "\"}}}}}},\"id\":1001}}");
        }


        #endregion

    }
}
