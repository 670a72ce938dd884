/*
 * Accepts text only when it parses as an int between MinValue and MaxValue, both ends included;
 * with 1 and 10, "10" passes while "11", "" and "abc" fail.
 */
using System.Globalization;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// A whole number from MinValue to MaxValue.
    /// </summary>
    public class RangeValidationRule : ValidationRule
    {
        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Text = value?.ToString() ?? string.Empty;
            return int.TryParse(Text, out int Number) && Number >= MinValue && Number <= MaxValue ? ValidationResult.ValidResult : new ValidationResult(false, "Value out of range");
        }
    }
}
