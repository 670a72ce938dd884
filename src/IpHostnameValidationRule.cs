/*
 * Accepts text that passes either a fresh IpValidationRule or StaticUtils.ValidateHostname, with
 * null read as empty. The host name check runs only when the address check fails.
 */
using System.Globalization;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// An IPv4 address or a host name.
    /// </summary>
    public class IpHostnameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Text = value?.ToString() ?? string.Empty;
            return new IpValidationRule().Validate(Text, cultureInfo).IsValid || StaticUtils.ValidateHostname(Text) ? ValidationResult.ValidResult : new ValidationResult(false, "Invalid IP address or hostname");
        }
    }
}
