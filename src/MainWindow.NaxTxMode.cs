/*
 * Pushes a user's change of a device's secondary NAX audio transmit mode to that device. The
 * handler reads the selection change stored in NaxTxModeArgs rather than its own event argument,
 * and does nothing unless that field is set. A real change between known modes becomes a nested
 * JSON object sent over HTTP with the shared GV credentials. A change to or from Unknown puts the
 * old selection back. The stored change is cleared at the end so it is handled once.
 */
using Microsoft.ApplicationInsights;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Dynamic;
using Microsoft.VisualBasic;
using MessageBox = System.Windows.MessageBox;
using MessageBoxIcon = System.Windows.MessageBoxImage;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Timer = System.Threading.Timer;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using Formatting = Newtonsoft.Json.Formatting;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;


namespace NVXTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Being async void, this cannot be awaited by its caller, and an exception from the
        /// request is raised on the synchronization context.
        /// </summary>
        async void ApplyNaxTxModeChange(object sender, SelectionChangedEventArgs e)
        {
            if (NaxTxModeArgs != null)
            {
                var comboBox = sender as ComboBox;
                // The device comes from the combo box's data context, so each box updates the
                // device it is bound to.
                var device = comboBox.DataContext as NvxDevice;

                // Needs both a removed and an added item, so a first selection with nothing
                // removed sends nothing.
                if (NaxTxModeArgs.Value.e.RemovedItems.Count > 0 &&
                    NaxTxModeArgs.Value.e.AddedItems.Count > 0 &&
                    NaxTxModeArgs.Value.e.RemovedItems[0] != NaxTxModeArgs.Value.e.AddedItems[0])
                {
                    if (((eNvxSecondaryStreamMode)NaxTxModeArgs.Value.e.RemovedItems[0] == eNvxSecondaryStreamMode.Unknown) ||
                        ((eNvxSecondaryStreamMode)NaxTxModeArgs.Value.e.AddedItems[0] == eNvxSecondaryStreamMode.Unknown))
                    {
                        // Restores the previous mode, so Unknown can be neither chosen nor left
                        // through this box.
                        comboBox.SelectedItem = NaxTxModeArgs.Value.e.RemovedItems[0];
                    }
                    else
                    {
                        var newStreamMode = (eNvxSecondaryStreamMode)NaxTxModeArgs.Value.e.AddedItems[0];
                        dynamic j = new JObject();
                        j.Device = new JObject();
                        j.Device.NaxAudio = new JObject();
                        j.Device.NaxAudio.SecondaryAudioTx = new JObject();
                        // The mode is sent as the enum member's name, giving
                        // {"Device":{"NaxAudio":{"SecondaryAudioTx":{"AudioMode":"<name>"}}}}.
                        j.Device.NaxAudio.SecondaryAudioTx.AudioMode = ((eNvxSecondaryStreamMode)NaxTxModeArgs.Value.e.AddedItems[0]).ToString();

                        await device.HttpSetObject(GV.Username, GV.Password, j);
                    }


                }

                // Cleared only after the awaited request completes, so the field stays set while
                // the call is in flight.
                NaxTxModeArgs = null;
            }


        }
    }
}
