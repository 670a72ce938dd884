/*
 * Wraps an IPAddress so sorting compares addresses by value, byte by byte, while equality and
 * hashing defer to the wrapped IPAddress.
 */
using System;
using System.Net;

namespace NVXTool
{
    /// <summary>
    /// An IPv4 address that sorts and compares by value, for grid columns and change checks.
    /// </summary>
    public class ComparableIPAddress : IComparable, IComparable<ComparableIPAddress>, IEquatable<ComparableIPAddress>
    {
        public IPAddress Address { get; }

        public ComparableIPAddress(IPAddress Address)
        {
            this.Address = Address;
        }

        public int CompareTo(ComparableIPAddress other)
        {
            // A null other, and also any object that is not a ComparableIPAddress (through the
            // object overload), sorts this instance after it.
            if (other is null) return 1;
            byte[] A = Address.GetAddressBytes(), B = other.Address.GetAddressBytes();
            for (int i = 0; i < Math.Min(A.Length, B.Length); i++)
            {
                if (A[i] != B[i]) return A[i].CompareTo(B[i]);
            }
            // When one address is a prefix of the other, the shorter byte array sorts first, so a
            // 4-byte IPv4 address comes before a 16-byte IPv6 one.
            return A.Length.CompareTo(B.Length);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as ComparableIPAddress);
        }

        public bool Equals(ComparableIPAddress other)
        {
            return !(other is null) && Address.Equals(other.Address);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ComparableIPAddress);
        }

        public override int GetHashCode()
        {
            return Address.GetHashCode();
        }

        public override string ToString()
        {
            return Address.ToString();
        }
    }
}
