using System.Globalization;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// An optional program instance name: up to 32 letters, digits, dashes or underscores.
    /// </summary>
    public class ProgramInstanceValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Text = value?.ToString() ?? string.Empty;
            return System.Text.RegularExpressions.Regex.IsMatch(Text, @"^[\w-]{0,32}$") ? ValidationResult.ValidResult : new ValidationResult(false, "Invalid program instance");
        }
    }
}
