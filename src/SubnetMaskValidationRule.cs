/*
 * Accepts a mask only when it passes IpValidationRule and its 32 bits, most significant byte
 * first, are ones followed by zeros.
 */
using System.Globalization;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// An IPv4 subnet mask: leading one bits, then zero bits.
    /// </summary>
    public class SubnetMaskValidationRule : ValidationRule
    {
        private static bool IsContiguous(string Text)
        {
            byte[] Bytes = System.Net.IPAddress.Parse(Text).GetAddressBytes();
            uint Mask = (uint)(Bytes[0] << 24 | Bytes[1] << 16 | Bytes[2] << 8 | Bytes[3]);
            return (~Mask & (~Mask + 1)) == 0;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Text = value?.ToString() ?? string.Empty;
            // IsContiguous runs only after the address check has passed.
            return new IpValidationRule().Validate(Text, cultureInfo).IsValid && IsContiguous(Text) ? ValidationResult.ValidResult : new ValidationResult(false, "Invalid subnet mask");
        }
    }
}
