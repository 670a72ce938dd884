/*
 * Holds an address and a subnet mask as plain strings and raises PropertyChanged with the
 * property's name on each set, so bound views refresh. Neither value is parsed or checked here, so
 * any text, including null, is accepted.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NVXTool
{
    public class IpAddressMask : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _Address;
        private string _SubnetMask;

        public string Address
        {
            get
            {
                return _Address;
            }
            set
            {
                _Address = value;
                RaisePropertyChanged();
            }
        }
        public string SubnetMask
        {
            get
            {
                return _SubnetMask;
            }
            set
            {
                _SubnetMask = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// CallerMemberName supplies the name of the setter's property.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

    }
}
