/*
 * Groups certificates into four bindable collections (root, intermediate, machine and web server)
 * and defines the certificate record shown in them. Certificates are built only through the static
 * Create factories. These parse the text date fields and cache each result in a process-wide
 * dictionary keyed by a SHA-256 of the four raw strings joined together, so repeated identical
 * input returns the same instance. The JObject overload accepts either the "Startdate" or the
 * "StartDate" spelling. Equality compares all four fields by value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    /// <summary>
    /// Creates an Observable Collection of NvxCertificates.
    /// </summary>
	public class NvxCertificateStore : INotifyPropertyChanged
	{
        #region Prism Members 

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged so views bound to this store refresh when a whole collection is
        /// replaced.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Replacing a collection notifies bindings; items added to the existing collection are
        /// reported by ObservableCollection itself.
        /// </summary>
        public ObservableCollection<NvxCertificate> Root
        {
            get { return _Root; }
            set
            {
                _Root = value;
                RaisePropertyChanged(nameof(Root));
            }
        }
        private ObservableCollection<NvxCertificate> _Root = new ObservableCollection<NvxCertificate>();

        public ObservableCollection<NvxCertificate> Intermediate
        {
            get { return _Intermediate; }
            set
            {
                _Intermediate = value;
                RaisePropertyChanged(nameof(Intermediate));
            }
        }
        private ObservableCollection<NvxCertificate> _Intermediate = new ObservableCollection<NvxCertificate>();

        public ObservableCollection<NvxCertificate> Machine
        {
            get { return _Machine; }
            set
            {
                _Machine = value;
                RaisePropertyChanged(nameof(Machine));
            }
        }
        private ObservableCollection<NvxCertificate> _Machine = new ObservableCollection<NvxCertificate>();
        public ObservableCollection<NvxCertificate> WebServer
        {
            get { return _WebServer; }
            set
            {
                _WebServer = value;
                RaisePropertyChanged(nameof(WebServer));
            }
        }
        private ObservableCollection<NvxCertificate> _WebServer = new ObservableCollection<NvxCertificate>();

        #endregion
    }

    /// <summary>
    ///  Creates an NvxCertificate Object used in the Status Screen Certificate details.
    /// </summary>
    public class NvxCertificate : INotifyPropertyChanged, IEquatable<NvxCertificate>
    {
        /// <summary>
        /// Abbreviated English month name, day with no zero padding, 24-hour time and a four-digit
        /// year; the parse calls below also tolerate extra leading, inner and trailing whitespace.
        /// </summary>
        private static string DateTimeFormat = "MMM d HH:mm:ss yyyy";
        /// <summary>
        /// Shared by every caller and every thread. Nothing here removes entries, so it grows by
        /// one for each distinct successful input.
        /// </summary>
        private static ConcurrentDictionary<string, NvxCertificate> certStore = new ConcurrentDictionary<string, NvxCertificate>();

        #region Prism Members 

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        #endregion

        #region Static members

        /// <summary>
        /// General sha256 hashing
        /// </summary>
        private static string Sha256(string input)
        {
            // Hashes the UTF-8 bytes of the input and returns them as lowercase hex, two
            // characters per byte, 64 characters in all.
            using (SHA256 sha256Hash = new SHA256CryptoServiceProvider())
            {
                return string.Concat(sha256Hash
                    .ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))
                    .Select(b => b.ToString("x2")));
            }
        }

        #endregion

        #region Private constructor

        private NvxCertificate()
        {
        }
        /// <summary>
        /// Reached only from Create, which guarantees a non-blank name and uuid and successfully
        /// parsed dates.
        /// </summary>
        private NvxCertificate(string name, DateTime startdate, DateTime expiration, string uuid)
        {
            Name = name;
            Startdate = startdate;
            Expiration = expiration;
            Uuid = uuid;
        }

        #endregion

        #region Public constructors

        /// <summary>
        /// The cache lookup comes before validation, so a cached combination returns at once. A new
        /// combination returns null if the name or uuid is blank or if either date fails to parse;
        /// otherwise it is stored and returned.
        /// </summary>
        public static NvxCertificate Create(string name, string startdate, string expiration, string uuid)
        {
            var hash = Sha256(name + startdate + expiration + uuid);

            if (certStore.ContainsKey(hash))
                return certStore[hash];

            DateTime startDate;
            DateTime expirationDate;

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(uuid))
                return null;

            if (
                DateTime.TryParseExact(startdate, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out startDate) &&
                DateTime.TryParseExact(expiration, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out expirationDate))
            {
                var newCert = new NvxCertificate(name, startDate, expirationDate, uuid);
                certStore.TryAdd(hash, newCert);
                // Reads back from the dictionary instead of returning newCert, so if another
                // thread stored the same hash first, both callers receive that one instance.
                return certStore[hash];
            }
            else
                return null;
        }

        /// <summary>
        /// A null object returns null. The object must contain Startdate or StartDate, otherwise
        /// the result is null. Name, Expiration and Uuid are read without a presence check, so if
        /// one is missing, Property returns null and dereferencing it throws.
        /// </summary>
        public static NvxCertificate Create(JObject jobject)
        {
            if (jobject == null)
                return null;

            // The "Startdate" spelling is checked first, so if both spellings are present, it
            // wins.
            if (jobject.Property("Startdate") != null)
                return Create(jobject.Property("Name").Value.ToString(), jobject.Property("Startdate").Value.ToString(), jobject.Property("Expiration").Value.ToString(), jobject.Property("Uuid").Value.ToString());
            if (jobject.Property("StartDate") != null)
                return Create(jobject.Property("Name").Value.ToString(), jobject.Property("StartDate").Value.ToString(), jobject.Property("Expiration").Value.ToString(), jobject.Property("Uuid").Value.ToString());

            return null;
        }

        #endregion

        private DateTime _Expiration;
        public DateTime Expiration
        {
            get { return _Expiration; }
            set
            {
                _Expiration = value;
                RaisePropertyChanged(nameof(Expiration));
            }
        }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        private DateTime _Startdate;
        public DateTime Startdate
        {
            get { return _Startdate; }
            set
            {
                _Startdate = value;
                RaisePropertyChanged(nameof(Startdate));
            }
        }

        private string _Uuid;
        public string Uuid
        {
            get { return _Uuid; }
            set
            {
                _Uuid = value;
                RaisePropertyChanged(nameof(Uuid));
            }
        }

        #region IEquatable

        /// <summary>
        /// Casting with as turns a non-certificate argument into null, which the typed Equals
        /// treats as not equal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as NvxCertificate);

        /// <summary>
        /// Are these the same....
        /// </summary>
        public bool Equals(NvxCertificate other)
        {
            // Two instances are equal when all four fields match; string comparison is ordinal and
            // case-sensitive.
            return other != null &&
                   this.Expiration == other.Expiration &&
                   this.Name == other.Name &&
                   this.Startdate == other.Startdate &&
                   this.Uuid == other.Uuid;
        }

        /// <summary>
        /// Combines the same four fields that Equals compares, so equal certificates always produce
        /// equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -193315629;
            hashCode = hashCode * -1521134295 + Expiration.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + Startdate.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Uuid);
            return hashCode;
        }

        public static bool operator ==(NvxCertificate left, NvxCertificate right)
        {
            // The default comparer handles nulls, so two null operands are equal and a single null
            // is not.
            return EqualityComparer<NvxCertificate>.Default.Equals(left, right);
        }

        public static bool operator !=(NvxCertificate left, NvxCertificate right)
        {
            return !(left == right);
        }

        /// <remarks>
        /// This is a cheaper way to compare different instances of NvxCertificate vs the IEquatable implementation.
        /// </remarks>
        public string Key => this.Name + "_" + this.Uuid;
        #endregion
    }
}
