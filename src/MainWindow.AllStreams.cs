/*
 * Starts all streams on every discovered device. Each click handler wraps a raw HTTP POST request
 * in a JSON envelope that asks the device's /webapi object to run processDevPostRequest. It sends
 * that envelope to the devices in a background task, then reads back one stream path from each
 * device. The receive handler targets receivers and reads back StreamReceive, while the transmit
 * handler targets transmitters and reads back StreamTransmit. Both take the credentials, users
 * path and device list from GV.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Newtonsoft.Json.Schema;
using System.Windows.Media;
using Renci.SshNet.Common;
using Application = System.Windows.Application;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic.FileIO;
using System.Windows.Threading;
using System.Drawing;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using Image = System.Drawing.Image;
using System.Management;
using static NVXTool.MainWindow;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Event_Handlers

        /// <summary>
        /// Plays all receivers on every discovered device, sending first, pausing, then querying,
        /// in the same order as the transmit handler below.
        /// </summary>
        private async void btnReceiveAllStreams_Click(object sender, RoutedEventArgs e)
        {
            // Random.Next(1, ushort.MaxValue) excludes its upper bound, so the tag lies in 1 to
            // 65534 and Convert.ToUInt16 cannot overflow. The envelope, tag included, is built
            // once and sent unchanged to every device. The cmd string is a complete HTTP request:
            // with a users path of "Device" it becomes "POST /Device/receivers/play", then a
            // receiver header of %ALL%&%ALL% sent literally, then the blank line that ends the
            // headers.
            dynamic JRoot = new JObject(new JProperty("device", new JObject(new JProperty("sap", 10004),
                new JProperty(
                    "appCommand",
                    new JObject(
                        new JProperty(
                            "_autoResponseTag",
                            Convert.ToUInt16(
                                new Random().Next(
                                    1,
                                    ushort.MaxValue
                                )
                            )
                        ),
                        new JProperty("type", "invoke"),
                        new JProperty("object", "/webapi"),
                        new JProperty("function", "processDevPostRequest"),
                        new JProperty(
                            "parameter",
                            new JObject(
                                new JProperty("credentials", GV.Username + ":" + GV.Password),
                                new JProperty("cmd",
                                    "POST /{0}/receivers/play HTTP/1.1\r\nreceiver:%ALL%&%ALL%\r\n\r\n"
                                        .Replace("{0}", GV.UsersPath)),
                                new JProperty("id", "play-all-streams-of-DM-NVX-Tool"),
                                new JProperty("msec", 5000)
                            )
                        )
                    )
                ))));

            // ToList copies the device list, so the loop walks a fixed snapshot even if the list
            // changes meanwhile.
            await Task.Run(new Action(async () =>
            {
                // Every discovered device is told, one after another.
                foreach (var D in GV.DiscoveredNvxDevices.ToList())
                {
                    await D.HttpSetObject(GV.Username, GV.Password, JRoot);

                    // Gives the device a second to act on the play request before its stream state
                    // is read back.
                    Thread.Sleep(1000);

                    // Re-reads the device's StreamReceive path after the pause, so the reading
                    // follows the play request.
                    D.QueryPath(GV.Username, GV.Password, "StreamReceive");
                }
            }));
        }

        private async void btnTransmitAllStreams_Click(object sender, RoutedEventArgs e)
        {
            // Same envelope as the receive handler, except that the request plays transmitters and
            // its only header value is %ALL%.
            dynamic JRoot = new JObject(new JProperty("device", new JObject(new JProperty("sap", 10004),
                new JProperty(
                    "appCommand",
                    new JObject(
                        new JProperty(
                            "_autoResponseTag",
                            Convert.ToUInt16(
                                new Random().Next(
                                    1,
                                    ushort.MaxValue
                                )
                            )
                        ),
                        new JProperty("type", "invoke"),
                        new JProperty("object", "/webapi"),
                        new JProperty("function", "processDevPostRequest"),
                        new JProperty(
                            "parameter",
                            new JObject(
                                new JProperty("credentials", GV.Username + ":" + GV.Password),
                                new JProperty(
                                    "cmd",
                                    "POST /{0}/transmitters/play HTTP/1.1\r\ntransmitter:%ALL%\r\n\r\n"
                                        .Replace("{0}", GV.UsersPath)),
                                new JProperty("id", "play-all-streams-of-DM-NVX-Tool"),
                                new JProperty("msec", 5000)
                            )
                        )
                    )
                ))));

            await Task.Run(new Action(async () =>
            {
                // Every discovered device is told, one after another.
                foreach (var D in GV.DiscoveredNvxDevices.ToList())
                {
                    await D.HttpSetObject(GV.Username, GV.Password, JRoot);

                    Thread.Sleep(1000);

                    // Reads back StreamTransmit after the pause, as the receive handler does for
                    // StreamReceive.
                    D.QueryPath(GV.Username, GV.Password, "StreamTransmit");
                }
            }));
        }
        #endregion
    }
}
