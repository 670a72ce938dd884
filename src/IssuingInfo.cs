/*
 * Records which machine and user issued something and when, and raises PropertyChanged on each
 * set. A new instance is stamped with the current machine name and user name from Environment.
 * IssuingTime is nullable and stays null until it is set.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NVXTool
    {
    public class IssuingInfo : INotifyPropertyChanged
        {
        public event PropertyChangedEventHandler PropertyChanged;
        private String _IssuingMachine;
        private String _IssuingUser;
        private DateTime? _IssuingTime;

        public String IssuingMachine
            {
            get
                {
                return _IssuingMachine;
                }
            set
                {
                _IssuingMachine = value;
                RaisePropertyChanged();
                }
            }
        public String IssuingUser
            {
            get
                {
                return _IssuingUser;
                }
            set
                {
                _IssuingUser = value;
                RaisePropertyChanged();
                }
            }
        /// <summary>
        /// Null means no issue time has been set, since the constructor leaves this value unset.
        /// </summary>
        public DateTime? IssuingTime
            {
            get
                {
                return _IssuingTime;
                }
            set
                {
                _IssuingTime = value;
                RaisePropertyChanged();
                }
            }

        /// <summary>
        /// Reads the names at the moment of construction, so a deserialized object that sets these
        /// properties afterwards replaces them.
        /// </summary>
        public IssuingInfo()
            {
            IssuingMachine = Environment.MachineName;
            IssuingUser = Environment.UserName;
            }

        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
            {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
    }
