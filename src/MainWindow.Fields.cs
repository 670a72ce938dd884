/*
 * Holds the main window's shared state: cached selection-change argument pairs for the device
 * setting pickers, three background timers plus a preview timer, and bindable properties for
 * firmware conflicts, MAC collisions, the preview image and a global variables object. Each
 * bindable property writes its private backing field first and then calls RaisePropertyChanged
 * with its own name, so listeners see the new value. The backing fields start as false, zero or
 * null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Controls.Primitives;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.ApplicationInsights;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// These nullable pairs all start null, so code that reads one has to handle the case where
        /// nothing has been stored yet.
        /// </summary>
        private SelectionChangedArgsPair? NvxModeArgs = null;
        private SelectionChangedArgsPair? NvxIgmpArgs = null;
        private SelectionChangedArgsPair? NvxVideoSourceArgs = null;
        private SelectionChangedArgsPair? NvxAudioSourceModeArgs = null;
        private SelectionChangedArgsPair? NvxAudioModeArgs = null;
        private SelectionChangedArgsPair? NvxUsbModeArgs = null;
        private SelectionChangedArgsPair? NaxTxModeArgs = null;
        private SelectionChangedArgsPair? NaxRxModeArgs = null;
        private SelectionChangedArgsPair? NvxScalerResolutionArgs = null;
        private SelectionChangedArgsPair? NvxHdcpCapabilityArgs = null;
        private SelectionChangedArgsPair? NvxEdidSelectArgs = null;
        private SelectionChangedArgsPair? NvxXioRouteArgs = null;
        private SelectionChangedArgsPair? NvxTestPatternArgs = null;
        private SelectionChangedArgsPair? NvxTestResolutionArgs = null;
        private SelectionChangedArgsPair? NvxBitrateModeArgs = null;
        private SelectionChangedArgsPair? NvxStreamEncodingTypeArgs = null;
        /// <summary>
        /// System.Threading.Timer callbacks run on thread-pool threads, not the WPF dispatcher
        /// thread, so any work they do on UI objects has to be marshalled back to the dispatcher.
        /// </summary>
        private System.Threading.Timer AutoRefreshTimer = null;
        private System.Threading.Timer IpTableTimer = null;
        private System.Threading.Timer DuplicateMacTimer = null;
        private string BuildVersion;

        public bool FirmwareConflict
        {
            get { return _FirmwareConflict; }
            set
            {
                _FirmwareConflict = value;
                RaisePropertyChanged("FirmwareConflict");
            }
        }

        /// <summary>
        /// The string passed to RaisePropertyChanged must match the property name exactly, or
        /// bindings to this property will not refresh.
        /// </summary>
        public int NumberOfMacCollisions
        {
            get { return _NumberOfMacCollisions; }
            set
            {
                _NumberOfMacCollisions = value;
                RaisePropertyChanged("NumberOfMacCollisions");
            }
        }

        public bool HaveMacCollisions
        {
            get { return _HaveMacCollisions; }
            set
            {
                _HaveMacCollisions = value;
                RaisePropertyChanged("HaveMacCollisions");
            }
        }

        public System.Drawing.Image PreviewImage
        {
            get { return _PreviewImage; }
            set
            {
                // The window owns the current image, and it disposes the old one before storing
                // the new one. Any other code still holding the old Image must not draw it after
                // this setter runs.
                _PreviewImage?.Dispose();
                _PreviewImage = value;
                RaisePropertyChanged("PreviewImage");
            }
        }

        public GlobalVars GV
        {
            get { return _GV; }
            set
            {
                _GV = value;
                RaisePropertyChanged("GV");
            }
        }


        FirmwareUpload FirmwareWindow = null;
        private bool _FirmwareConflict = false;
        private int _NumberOfMacCollisions = 0;
        private bool _HaveMacCollisions = false;
        private System.Drawing.Image _PreviewImage;

        /// <summary>
        /// The field initializer runs when the window object is constructed, so this holds the
        /// local time at that moment.
        /// </summary>
        private DateTime ApplicationStartTime = DateTime.Now;
        private bool ApplicationClosing = false;

        /// <summary>
        /// This timer has no initializer, so it defaults to null like the other timers.
        /// </summary>
        private System.Threading.Timer PreviewUpdateTimer;
    }
}
