/*
 * A WPF validation rule that passes a value only when it matches a configurable regular
 * expression. A null value fails with the configured error message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace CalbeTor.Client.App.Components.Shared
{
    public class RegexValidationRule : ValidationRule
    {
        #region Public Properties

        public string Pattern { get; set; }
        public string ErrorMessage { get; set; }

        #endregion

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
                return new ValidationResult(false, ErrorMessage);


            var regex = new System.Text.RegularExpressions.Regex(this.Pattern);
            // IsMatch succeeds on a match anywhere in the text unless the pattern is anchored.
            if (regex.IsMatch((string)value))
                return ValidationResult.ValidResult;

            return new ValidationResult(false, ErrorMessage);
        }
    }

}
