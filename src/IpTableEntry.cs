/*
 * Holds one entry made of an address, an IP ID and a program instance ID, plus a Status for
 * display, with change notification for binding. Identity is the first three values compared
 * without letter case. Status takes no part in equality or hashing and is left out of JSON.
 * Entries can be built from values, copied from another entry or read from a JSON token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    public class IpTableEntry : INotifyPropertyChanged, IEquatable<IpTableEntry>
    {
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
        public string IpId
        {
            get
            {
                return _IpId;
            }
            set
            {
                _IpId = value;
                RaisePropertyChanged();
            }
        }
        public string ProgramInstanceId
        {
            get
            {
                return _ProgramInstanceId;
            }
            set
            {
                _ProgramInstanceId = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Kept out of JSON serialization and out of Equals, so two entries that differ only in
        /// status still compare equal.
        /// </summary>
        [JsonIgnore]
        public string Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
                RaisePropertyChanged();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }
        string _Address;
        string _IpId;
        string _ProgramInstanceId;
        [JsonIgnore]
        string _Status;

        public override bool Equals(object obj)
        {
            return Equals(obj as IpTableEntry);
        }

        /// <summary>
        /// All three strings are compared with invariant culture, ignoring case, so IpId "0A"
        /// equals "0a". Two null values compare equal, but null does not equal an empty string.
        /// </summary>
        public bool Equals(IpTableEntry other)
        {
            return other != null &&
                   String.Equals(Address, other.Address, StringComparison.InvariantCultureIgnoreCase) &&
                   String.Equals(IpId, other.IpId, StringComparison.InvariantCultureIgnoreCase) &&
                   String.Equals(ProgramInstanceId, other.ProgramInstanceId, StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            int hashCode = -1642173023;
            // Hashed without letter case, as Equals compares.
            hashCode = hashCode * -1521134295 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(Address ?? String.Empty);
            hashCode = hashCode * -1521134295 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(IpId ?? String.Empty);
            hashCode = hashCode * -1521134295 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(ProgramInstanceId ?? String.Empty);
            return hashCode;
        }

        public IpTableEntry()
        {
        }

        /// <summary>
        /// Copies all four values, Status included. Passing null throws before any value is set.
        /// </summary>
        public IpTableEntry(IpTableEntry E) : this(E.IpId, E.Address, E.ProgramInstanceId, E.Status)
        {
        }
        /// <summary>
        /// Fills in an empty program instance ID and the status "UNKNOWN".
        /// </summary>
        public IpTableEntry(string IpId, string Address) : this(IpId, Address, String.Empty, "UNKNOWN")
        { }
        public IpTableEntry(string IpId, string Address, string ProgramInstanceId, string Status)
        {
            this.IpId = IpId;
            this.Address = Address;
            this.Status = Status;
            this.ProgramInstanceId = ProgramInstanceId;
        }
        /// <summary>
        /// IpId is kept only if its text parses as a hexadecimal Int32: "1A" is kept, while "0x1A",
        /// "ZZ" or a missing key leave IpId null. Missing keys for the other three values fall back
        /// to the current value, which is still null in this constructor.
        /// </summary>
        public IpTableEntry(JToken J)
        {
            int temp;
            if (Int32.TryParse(J["IpId"]?.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out temp))
            {
                IpId = J["IpId"]?.ToString();
            }
            Address = J["Address"]?.ToString() ?? Address;
            Status = J["Status"]?.ToString() ?? Status;
            ProgramInstanceId = J["ProgramInstanceId"]?.ToString() ?? ProgramInstanceId;
        }
        /// <summary>
        /// EqualityComparer.Default handles nulls first: two nulls are equal, exactly one null is
        /// unequal, and otherwise Equals(IpTableEntry) decides.
        /// </summary>
        public static bool operator ==(IpTableEntry entry1, IpTableEntry entry2)
        {
            return EqualityComparer<IpTableEntry>.Default.Equals(entry1, entry2);
        }

        public static bool operator !=(IpTableEntry entry1, IpTableEntry entry2)
        {
            return !(entry1 == entry2);
        }
    }
}
