/*
 * Accepts only a dotted IPv4 address in four parts.
 */
using System.Globalization;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// A dotted IPv4 address.
    /// </summary>
    public class IpValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Text = value?.ToString() ?? string.Empty;
            return System.Net.IPAddress.TryParse(Text, out System.Net.IPAddress Address) && Text.Split('.').Length == 4 ? ValidationResult.ValidResult : new ValidationResult(false, "Invalid IP address");
        }
    }
}
