/*
 * Parses the text as hex and accepts 1 through 254.
 */
using System.Globalization;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// An IP table ID: hex 01 to FE.
    /// </summary>
    public class IpIdValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Text = value?.ToString() ?? string.Empty;
            // No "0x" prefix is allowed. "0A" is 10 and passes, while "00", "FF" (255) and
            // unparsable text fail.
            return int.TryParse(Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int IpId) && IpId > 0 && IpId < 0xFF ? ValidationResult.ValidResult : new ValidationResult(false, "IP ID must be hex 01 to FE");
        }
    }
}
