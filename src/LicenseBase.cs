/*
 * Holds an application name, an ID, an expiration date and the issuer details, and raises
 * PropertyChanged on each set so bound views update. The constructors differ in what they fill in:
 * the name-only form expires today, and the full form takes an explicit date and ID.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NVXTool
    {
    public class LicenseBase : INotifyPropertyChanged
        {
        public event PropertyChangedEventHandler PropertyChanged;
        private String _AppName;
        private String _Id;
        private DateTime _ExpirationDate;
        private IssuingInfo _IssuingInfo;
        public String AppName
            {
            get
                {
                return _AppName;
                }
            set
                {
                _AppName = value;
                RaisePropertyChanged();
                }
            }
        public String Id
            {
            get
                {
                return _Id;
                }
            set
                {
                _Id = value;
                RaisePropertyChanged();
                }
            }
        public DateTime ExpirationDate
            {
            get
                {
                return _ExpirationDate;
                }
            set
                {
                _ExpirationDate = value;
                RaisePropertyChanged();
                }
            }
        public IssuingInfo IssuingInfo
            {
            get
                {
                return _IssuingInfo;
                }
            set
                {
                _IssuingInfo = value;
                RaisePropertyChanged();
                }
            }

        /// <summary>
        /// Leaves every value at its default: null strings, a null IssuingInfo and
        /// DateTime.MinValue for ExpirationDate. This suits a serializer that fills in the
        /// properties afterwards.
        /// </summary>
        public LicenseBase()
            {
            }

        /// <summary>
        /// Id stays null. ExpirationDate is today's local date at midnight, and a new IssuingInfo
        /// stamps the current machine and user.
        /// </summary>
        public LicenseBase(String AppName)
            {
            this.AppName = AppName;
            this.IssuingInfo = new IssuingInfo();
            this.ExpirationDate = DateTime.Today;
            }

        /// <summary>
        /// A new IssuingInfo stamps the current machine and user. The expiration date is stored
        /// exactly as passed, including any time of day.
        /// </summary>
        public LicenseBase(String AppName, String Id, DateTime ExpirationDate)
            {
            this.IssuingInfo = new IssuingInfo();
            this.AppName = AppName;
            this.Id = Id;
            this.ExpirationDate = ExpirationDate;
            }
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
            {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
    }
