/*
 * Defines the serializable license type: a LicenseBase carrying a Features object with three flags
 * that raise PropertyChanged when set. A single Default license is built once in the static
 * constructor and stands in whenever Licensing rejects a key. It has an empty Id, ReadOnly turned
 * off, and an expiry seven days after the day the type is first initialized.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NVXTool
{
    public class NvxLicense : LicenseBase
    {
        public class FeaturesList
        : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void RaisePropertyChanged
                ([CallerMemberName] string PropertyName = null)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }

            /// <summary>
            /// Starts true on a new FeaturesList, while Default turns it off explicitly.
            /// </summary>
            private bool _ReadOnly = true;
            public bool ReadOnly
            {
                get { return _ReadOnly; }
                // Setters raise PropertyChanged even when the value does not change.
                set
                {
                    _ReadOnly = value;
                    RaisePropertyChanged("ReadOnly");
                }
            }

            private bool _AllowGlobalPassword = false;
            public bool AllowGlobalPassword
            {
                get { return _AllowGlobalPassword; }
                set
                {
                    _AllowGlobalPassword = value;
                    RaisePropertyChanged("AllowGlobalPassword");
                }
            }

            private bool _AllowDirectorUtilities = false;
            public bool AllowDirectorUtilities
            {
                get { return _AllowDirectorUtilities; }
                set
                {
                    _AllowDirectorUtilities = value;
                    RaisePropertyChanged("AllowDirectorUtilities");
                }
            }
        }

        private static NvxLicense _Default;
        /// <summary>
        /// Returns the same instance every time, so changes to its Features are seen by every
        /// holder of Default.
        /// </summary>
        public static NvxLicense Default
        {
            get { return _Default; }
        }

        static NvxLicense()
        {
            _Default = new NvxLicense("NvxTool", "", System.DateTime.Today.AddDays(7));
            _Default.Features.ReadOnly = false;
            _Default.Features.AllowGlobalPassword = false;

            _Default.IssuingInfo.IssuingTime = DateTime.Now;
            _Default.IssuingInfo.IssuingUser = "DefaultLicense";
            _Default.IssuingInfo.IssuingMachine = "DefaultLicense";
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to deserialize the license in
        /// ParseLicense.
        /// </summary>
        public NvxLicense()
        {

        }

        public NvxLicense(string AppName)
            : base(AppName)
        {

        }

        public NvxLicense(string AppName, string Id, DateTime ExpirationDate)
            : base(AppName, Id, ExpirationDate)
        {

        }

        private FeaturesList _Features = new FeaturesList();
        public FeaturesList Features
        {
            get { return _Features; }
            set
            {
                // Replacing the whole FeaturesList notifies this license's own listeners; the new
                // list's flag events are separate.
                _Features = value;
                RaisePropertyChanged("Features");
            }
        }

    }
}
