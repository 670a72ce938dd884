/*
 * Manages a license key that is stored as a string value under the current user's registry and
 * checked against this machine. ValidateLicenseKey passes the key, with the certificate bytes
 * embedded in the assembly, to LicenseTools.ParseLicense. It then compares the license Id with a
 * key derived from the operating system serial number, and the license expiry with today. Every
 * failing path hands back NvxLicense.Default, and ExpirationDate is the static state a check
 * leaves behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace NVXTool
{
    public static class Licensing
    {
        public enum KeyValidationResult
        {
            Valid,
            Expired,
            Invalid
        }

        /// <summary>
        /// ValidateLicenseKey sets this whenever a license parses, before the machine and expiry
        /// checks, so it also holds the date of a license later judged Invalid or Expired.
        /// </summary>
        public static DateTime ExpirationDate;

        public static string GetInstallationKey()
        {
            ManagementObject mo =
                new ManagementObject("Win32_OperatingSystem=@");

            string s = (string)mo["SerialNumber"];

            byte[] ba = Encoding.ASCII.GetBytes(s);

            // hash the hashed serial number N times to get an installation key
            int nIters = 0;
            // The iteration count is the total of set bits over all serial bytes; for example 'A'
            // (0x41, binary 01000001) adds 2.
            foreach (byte b in ba)
            {
                int numSetBits = Convert.ToString(b, 2).Count(c => c == '1');
                nIters += numSetBits;
            }

            var md5_hash = MD5.Create();
            byte[] hashout = ba.ToArray();
            byte[] hash_bytes = new byte[16];

            // Each round hashes the previous digest, and the first round hashes the raw serial
            // bytes; with zero iterations hash_bytes stays sixteen zero bytes.
            for (int ii = 1; ii <= nIters; ii++)
            {
                hash_bytes = md5_hash.ComputeHash(hashout);
                hashout = hash_bytes.ToArray();
            }

            StringBuilder hash_str_sb = new StringBuilder();

            for (int ii = 0; ii < hash_bytes.Length; ii++)
            {
                // Two uppercase hex digits per byte give a 32-character key, which a license Id
                // must equal exactly.
                hash_str_sb.Append(hash_bytes[ii].ToString("X2"));
            }

            return hash_str_sb.ToString();
        }

        public static string ReadLicenseKey()
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Crestron\NvxTool");
            string LicenseKey;
            if (regKey != null)
            {
                // A missing key and a missing value both give an empty string rather than null.
                LicenseKey = regKey.GetValue("LicenseKey")?.ToString() ?? string.Empty;
                regKey.Close();
            }
            else
            {
                LicenseKey = string.Empty;
            }
            return LicenseKey;
        }

        public static void WriteLicenseKey(string LicenseKey)
        {
            // CreateSubKey opens the key, creating it first if absent.
            RegistryKey keyParent = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Crestron\NvxTool");
            keyParent.SetValue("LicenseKey", LicenseKey);
            keyParent.Close();
        }

        public static void EraseLicenseKey()
        {
            RegistryKey keyParent = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Crestron\NvxTool");
            if (keyParent != null)
            {
                // Passing false makes deleting an absent value a no-op instead of an exception.
                keyParent.DeleteValue("LicenseKey", false);
                keyParent.Close();
            }
        }

        static byte[] GetPublicKeyData()
        {
            byte[] publicKeyData;
            Assembly currentAssem = Assembly.GetExecutingAssembly();
            using (MemoryStream ms = new MemoryStream())
            {
                currentAssem.GetManifestResourceNames();
                // Copies the embedded certificate resource into memory; ParseLicense uses only its
                // public key.
                currentAssem.GetManifestResourceStream("NVXTool.NvxToolVerify.cer").CopyTo(ms);
                publicKeyData = ms.ToArray();
            }
            return publicKeyData;
        }

        public static KeyValidationResult ValidateLicenseKey(string LicenseKey, out NvxLicense License)
        {
            NvxLicense licenseData = null;

            try
            {
                // ParseLicense returns null for a blank key or an unverified signature and
                // swallows its own exceptions, so null here means Invalid.
                licenseData = (NvxLicense)LicenseTools.ParseLicense(typeof(NvxLicense), LicenseKey, GetPublicKeyData());
                License = licenseData;

                if (licenseData != null)
                {
                    ExpirationDate = licenseData.ExpirationDate;

                    // Does the machine ID match?
                    if (licenseData.Id != GetInstallationKey())
                    {
                        License = NvxLicense.Default;
                        return KeyValidationResult.Invalid;
                    }

                    // After the computer ID was verified, get the expiration date from the license
                    if (licenseData.ExpirationDate < DateTime.Today)
                    {
                        License = NvxLicense.Default;
                        return KeyValidationResult.Expired;
                    }

                    // All criteria has been met, license is valid
                    return KeyValidationResult.Valid;
                }
                else
                {
                    License = NvxLicense.Default;
                    return KeyValidationResult.Invalid;
                }
            }
            catch
            {
                License = NvxLicense.Default;
                return KeyValidationResult.Invalid;
            }
        }
    }
}
