/*
 * Checks a bound value's text, with null read as empty, through StaticUtils.ValidateHostname, and
 * fails with "Invalid hostname".
 */
using System.Globalization;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// A DNS host name.
    /// </summary>
    public class HostnameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Text = value?.ToString() ?? string.Empty;
            return StaticUtils.ValidateHostname(Text) ? ValidationResult.ValidResult : new ValidationResult(false, "Invalid hostname");
        }
    }
}
