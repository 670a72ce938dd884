/*
 * Cleans up when the ManageBackgrounds window closes, handles small UI events for the aggregate
 * background list, and defines its row model. On close, the refresh timer is stopped and every
 * cached image in NvxImageStore is disposed and removed. AggregateBackgrounds is a bindable row
 * keyed by an image hash: its byte data, image and size text are read from NvxImageStore on demand
 * rather than stored in the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Renci.SshNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, INotifyPropertyChanged
    {
        private void ManageBackgrounds_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Passing -1 for both due time and period disables the timer, so no further callback
            // is scheduled before it is disposed.
            RefreshTimer?.Change(-1, -1);
            RefreshTimer?.Dispose();
            // The loop runs under the cache's own lock, so other code that locks the same object
            // does not see entries while they are being disposed.
            lock (NvxImageStore.ImageCache) {
                // The keys are copied to a list first, so removing entries does not change the
                // collection being enumerated.
                foreach (var key in NvxImageStore.ImageCache.Select(i => i.Key).ToList()) {
                    NvxImageStore.ImageCache[key].Dispose();
                    NvxImageStore.ImageCache.Remove(key);
                }
            }
        }

        private void AggregateTextbox_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in an aggregate text box drops keyboard focus, which ends editing in
            // the same way as tabbing away.
            if (sender is TextBox && e.Key == Key.Return) {
                Keyboard.ClearFocus();
            }
        }

        private void AggregatePreview_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void AggregatePreview_Closed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Each setter raises PropertyChanged under its own property name, taken from
        /// CallerMemberName.
        /// </summary>
        public class AggregateBackgrounds : INotifyPropertyChanged
        {
            private int _Index;
            private string _Hash;
            private string _Name;
            private bool _ShowPreview;

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }

            public int Index {
                get { return _Index; }
                set {
                    _Index = value;
                    RaisePropertyChanged();
                }
            }

            public string Hash {
                get { return _Hash; }
                set {
                    _Hash = value;
                    RaisePropertyChanged();
                    // ShowPreview follows the hash, so a null, empty or whitespace hash hides the
                    // preview.
                    ShowPreview = !string.IsNullOrWhiteSpace(Hash);
                }
            }

            public string Name {
                get { return _Name; }
                set {
                    _Name = value;
                    RaisePropertyChanged();
                }
            }

            public bool ShowPreview {
                get { return _ShowPreview; }
                private set {
                    _ShowPreview = value;
                    RaisePropertyChanged();
                }
            }

            public byte[] ByteData {
                get { return NvxImageStore.ByteCache[Hash]; }
            }

            public System.Drawing.Image ImageData {
                get { return NvxImageStore.GetFromCache(Hash); }
            }

            public string SizeString {
                get {
                    // A null ByteData counts as 0 bytes, and the comparisons are strict. For
                    // example, 1024 gives "1024 bytes", 1500 gives "1.46 KiB", and 2097152 gives
                    // "2.00 MiB".
                    int size = ByteData?.Length ?? 0;
                    if (size > 1048576) {
                        return string.Format("{0:f2} MiB", size / 1048576f);
                    }
                    if (size > 1024) {
                        return string.Format("{0:f2} KiB", size / 1024f);
                    }
                    return string.Format("{0} bytes", size);
                }
            }
        }

        /// <summary>
        /// Holds a selection-change sender and its event args together as one value.
        /// </summary>
        private struct SelectionChangedArgsPair
        {
            public object sender;
            public SelectionChangedEventArgs e;

            public SelectionChangedArgsPair(object sender, SelectionChangedEventArgs e)
            {
                this.sender = sender;
                this.e = e;
            }
        }
    }
}
