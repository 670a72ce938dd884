/*
 * Writes a JSON settings object to an NVX device and then re-queries its StreamTransmit path,
 * stopping and restarting the device's stream around the write when it is streaming without auto
 * initiation.
 */
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace NVXTool
{
    public partial class MainWindow : Window
    {
        private async void ApplySettingWithStreamRestart(NvxDevice D, dynamic JRoot)
        {
            // Only a started stream on a device without AutoInitiation is stopped first; in any
            // other state the settings are written directly.
            if (!D.AutoInitiation && D.StreamStatus == eNvxSteamStatus.Started)
            {
                await D.StopStream(GV.Username, GV.Password);
                // Each step is followed by a one-second pause that blocks the calling thread.
                Thread.Sleep(1000);
                await D.HttpSetObject(GV.Username, GV.Password, JRoot);
                Thread.Sleep(1000);
                await D.StartStream(GV.Username, GV.Password);
                D.QueryPath(GV.Username, GV.Password, "StreamTransmit");
            }
            else
            {
                await D.HttpSetObject(GV.Username, GV.Password, JRoot);
                Thread.Sleep(1000);
                D.QueryPath(GV.Username, GV.Password, "StreamTransmit");
            }
        }
    }
}
