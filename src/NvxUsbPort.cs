/*
 * Holds a device's USB settings and pairing state as a tree of change-notifying objects.
 * NvxUsbPort owns the mode, transport, version and an NvxUsbPairing. The pairing owns two layer
 * objects, each with a local ID and seven remote ID strings, plus seven boolean paired flags.
 * Every setter stores its value and then raises PropertyChanged with its own property name.
 * Notifications stay on the object that changed; the one cross-object link is NvxUsbPort listening
 * to the paired flags and keeping PairedCount equal to how many of the seven are true.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NVXTool
{
    //**********************************************************************************
    /// <summary>
    /// A group class for all USB properties on a DM-NVX-35xC base class.
    /// </summary>
    //**********************************************************************************
    public class NvxUsbPort : INotifyPropertyChanged
    {
        //**********************************************************************************
        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
        {
            // With no subscribers the event is null and nothing is raised. CallerMemberName fills
            // PropertyName with the calling property's name, so setters call this with no
            // argument.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
        /// <summary>
        /// Raised after every assignment, even when the new value equals the old one, because no
        /// setter compares values.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        //**********************************************************************************

        //**********************************************************************************
        private Version _Version;
        /// <summary>
        /// Mode and Transport read Unknown until assigned; Version starts null.
        /// </summary>
        private eNvxUsbMode _Mode = eNvxUsbMode.Unknown;
        private eNvxUsbLayer _Transport = eNvxUsbLayer.Unknown;
        private bool _IsAutoUsbPairingEnabled = false;
        /// <summary>
        /// Created together with the port, so UsbPairing and its PairedStatus are non-null when the
        /// constructor subscribes to them.
        /// </summary>
        private NvxUsbPairing _UsbPairing = new NvxUsbPairing();
        /// <summary>
        /// Count of true paired flags, range 0 to 7, kept in step by PairedStatus_PropertyChanged.
        /// </summary>
        private int _PairedCount;
        //**********************************************************************************

        //**********************************************************************************
        public NvxUsbPort()
        {
            // The subscription is made once, to the PairedStatus object held right now.
            // PairedCount follows that object only, not one assigned later through UsbPairing or
            // PairedStatus.
            UsbPairing.PairedStatus.PropertyChanged += PairedStatus_PropertyChanged;
        }

        /// <summary>
        /// Ignores which flag changed and recounts all seven on every notification.
        /// </summary>
        private void PairedStatus_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each true flag adds one. For example, with Id1 and Id3 true and the rest false, the
            // sum is 1+0+1+0+0+0+0 = 2. Assigning PairedCount raises its own change even when the
            // count is the same.
            PairedCount = (UsbPairing.PairedStatus.Id1 ? 1 : 0) + 
                (UsbPairing.PairedStatus.Id2 ? 1 : 0) + 
                (UsbPairing.PairedStatus.Id3 ? 1 : 0) + 
                (UsbPairing.PairedStatus.Id4 ? 1 : 0) + 
                (UsbPairing.PairedStatus.Id5 ? 1 : 0) + 
                (UsbPairing.PairedStatus.Id6 ? 1 : 0) +
                (UsbPairing.PairedStatus.Id7 ? 1 : 0);
        }
        //**********************************************************************************

        //**********************************************************************************
        public Version Version
        {
            get { return _Version; }
            // Accepts null and raises the change either way.
            set { _Version = value; RaisePropertyChanged(); }
        }

        public bool IsAutoUsbPairingEnabled
        {
            get { return _IsAutoUsbPairingEnabled; }
            set { _IsAutoUsbPairingEnabled = value; RaisePropertyChanged(); }
        }

        public eNvxUsbMode Mode
        {
            get { return _Mode; }
            set { _Mode = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// Built anew on each read from Enum.GetValues, so it lists every defined eNvxUsbMode,
        /// Unknown included, ordered by underlying value.
        /// </summary>
        public IEnumerable<eNvxUsbMode> ModeValues
        {
            get { return Enum.GetValues(typeof(eNvxUsbMode)).Cast<eNvxUsbMode>(); }
        }

        public eNvxUsbLayer Transport
        {
            get { return _Transport; }
            set { _Transport = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// Same approach as ModeValues, for the eNvxUsbLayer type used by Transport.
        /// </summary>
        public IEnumerable<eNvxUsbLayer> UsbLayerValues
        {
            get { return Enum.GetValues(typeof(eNvxUsbLayer)).Cast<eNvxUsbLayer>(); }
        }

        public NvxUsbPairing UsbPairing
        {
            get { return _UsbPairing; }
            // Assigning a new pairing object raises only UsbPairing here. The new object's flags
            // do not feed PairedCount, because the handler stays attached to the PairedStatus from
            // construction.
            set { _UsbPairing = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// Left out of JSON because its value is derived from the seven paired flags.
        /// </summary>
        [JsonIgnore]
        public int PairedCount
        {
            get { return _PairedCount; }
            set { _PairedCount = value; RaisePropertyChanged(); }
        }
        //**********************************************************************************
    }

    //**********************************************************************************
    /// <summary>
    /// A class designed to house all USB "pairing" and "pair status" properties on a
    /// DM-NVX-35xC base class.
    /// </summary>
    //**********************************************************************************
    public class NvxUsbPairing : INotifyPropertyChanged
    {
        //**********************************************************************************
        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
        {
            // Events raised here concern only this NvxUsbPairing's own properties. Changes inside
            // Layer2, Layer3 or PairedStatus are raised on those objects and are not relayed
            // through this one.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        //**********************************************************************************

        //**********************************************************************************
        private NvxUsbLayer2 _Layer2 = new NvxUsbLayer2();
        /// <summary>
        /// Each pairing creates its own layer and status objects, so none of the three properties
        /// starts null.
        /// </summary>
        private NvxUsbLayer3 _Layer3 = new NvxUsbLayer3();
        private NvxUsbPairedStatus _PairedStatus = new NvxUsbPairedStatus();
        /// <summary>
        /// False until assigned.
        /// </summary>
        private bool _IsMultipleDeviceSupportEnabled;
        //**********************************************************************************

        //**********************************************************************************
        public NvxUsbPairing()
        {
        }

        public bool IsMultipleDeviceSupportEnabled
        {
            get { return _IsMultipleDeviceSupportEnabled; }
            set { _IsMultipleDeviceSupportEnabled = value; RaisePropertyChanged(); }
        }

        public NvxUsbLayer2 Layer2
        {
            get { return _Layer2; }
            set { _Layer2 = value; RaisePropertyChanged(); }
        }

        public NvxUsbLayer3 Layer3
        {
            get { return _Layer3; }
            set { _Layer3 = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// NvxUsbPort subscribes to the object held here at the time the port is constructed.
        /// </summary>
        public NvxUsbPairedStatus PairedStatus
        {
            get { return _PairedStatus; }
            set { _PairedStatus = value; RaisePropertyChanged(); }
        }
        //**********************************************************************************

        //**********************************************************************************
        public class NvxUsbRemoteDevices : INotifyPropertyChanged
        {
            //**********************************************************************************
            protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            //**********************************************************************************

            //**********************************************************************************
            private string _Id1;
            /// <summary>
            /// Slots Id1 to Id7 start null and take any string, empty included, with no format
            /// check.
            /// </summary>
            private string _Id2;
            private string _Id3;
            private string _Id4;
            private string _Id5;
            private string _Id6;
            private string _Id7;
            //**********************************************************************************

            //**********************************************************************************
            public string Id1
            {
                get { return _Id1; }
                set { _Id1 = value; RaisePropertyChanged(); }
            }

            public string Id2
            {
                get { return _Id2; }
                set { _Id2 = value; RaisePropertyChanged(); }
            }

            public string Id3
            {
                get { return _Id3; }
                set { _Id3 = value; RaisePropertyChanged(); }
            }

            public string Id4
            {
                get { return _Id4; }
                set { _Id4 = value; RaisePropertyChanged(); }
            }

            public string Id5
            {
                get { return _Id5; }
                set { _Id5 = value; RaisePropertyChanged(); }
            }

            public string Id6
            {
                get { return _Id6; }
                set { _Id6 = value; RaisePropertyChanged(); }
            }

            public string Id7
            {
                get { return _Id7; }
                set { _Id7 = value; RaisePropertyChanged(); }
            }
            //**********************************************************************************
        }
        //**********************************************************************************
        public class NvxUsbLayer2 : INotifyPropertyChanged
        {
            //**********************************************************************************
            protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            //**********************************************************************************

            //**********************************************************************************
            private NvxUsbRemoteDevices _RemoteDevices = new NvxUsbRemoteDevices();
            /// <summary>
            /// Null until assigned.
            /// </summary>
            private string _LocalDeviceId;
            //**********************************************************************************

            //**********************************************************************************
            public string LocalDeviceId
            {
                get { return _LocalDeviceId; }
                set { _LocalDeviceId = value; RaisePropertyChanged(); }
            }

            /// <summary>
            /// Assigning a new RemoteDevices raises RemoteDevices here. Later edits to that
            /// object's IDs raise only on the NvxUsbRemoteDevices itself.
            /// </summary>
            public NvxUsbRemoteDevices RemoteDevices
            {
                get { return _RemoteDevices; }
                set { _RemoteDevices = value; RaisePropertyChanged(); }
            }
            //**********************************************************************************
        }
        //**********************************************************************************
        public class NvxUsbLayer3 : INotifyPropertyChanged
        {
            //**********************************************************************************
            protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            //**********************************************************************************

            //**********************************************************************************
            private NvxUsbRemoteDevices _RemoteDevices = new NvxUsbRemoteDevices();
            /// <summary>
            /// Same shape as NvxUsbLayer2 but a distinct type with its own NvxUsbRemoteDevices
            /// instance, so Layer3 IDs are stored apart from Layer2 ones.
            /// </summary>
            private string _LocalDeviceId;
            //**********************************************************************************

            //**********************************************************************************
            public string LocalDeviceId
            {
                get { return _LocalDeviceId; }
                set { _LocalDeviceId = value; RaisePropertyChanged(); }
            }

            public NvxUsbRemoteDevices RemoteDevices
            {
                get { return _RemoteDevices; }
                set { _RemoteDevices = value; RaisePropertyChanged(); }
            }
            //**********************************************************************************
        }
        //**********************************************************************************
        public class NvxUsbPairedStatus : INotifyPropertyChanged
        {
            //**********************************************************************************
            protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
            {
                // These notifications are what NvxUsbPort listens to, so assigning any flag, even
                // to its current value, triggers a full recount of PairedCount.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            //**********************************************************************************

            //**********************************************************************************
            private bool _Id1;
            /// <summary>
            /// All seven flags start false, so a new port reports PairedCount 0 without the handler
            /// having run.
            /// </summary>
            private bool _Id2;
            private bool _Id3;
            private bool _Id4;
            private bool _Id5;
            private bool _Id6;
            private bool _Id7;
            //**********************************************************************************

            //**********************************************************************************
            public bool Id1
            {
                get { return _Id1; }
                set { _Id1 = value; RaisePropertyChanged(); }
            }

            public bool Id2
            {
                get { return _Id2; }
                set { _Id2 = value; RaisePropertyChanged(); }
            }

            public bool Id3
            {
                get { return _Id3; }
                set { _Id3 = value; RaisePropertyChanged(); }
            }

            public bool Id4
            {
                get { return _Id4; }
                set { _Id4 = value; RaisePropertyChanged(); }
            }

            public bool Id5
            {
                get { return _Id5; }
                set { _Id5 = value; RaisePropertyChanged(); }
            }

            public bool Id6
            {
                get { return _Id6; }
                set { _Id6 = value; RaisePropertyChanged(); }
            }

            /// <summary>
            /// Id7 is the last flag in NvxUsbPort's sum. Any extra flag would need its own term
            /// there to be counted.
            /// </summary>
            public bool Id7
            {
                get { return _Id7; }
                set { _Id7 = value; RaisePropertyChanged(); }
            }
            //**********************************************************************************
        }
    }
}
