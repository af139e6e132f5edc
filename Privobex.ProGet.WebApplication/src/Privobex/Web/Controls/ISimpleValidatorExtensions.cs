/*
 * Applies one set of validation rules in two places. AddValidatorAttribute serializes the
 * non-default rules into a JSON data-ahvalidator attribute for client-side checks. DoValidate
 * applies the same rules on the server to the control's Value. Its checks run in the order
 * required, maximum length, numeric type, pattern, then ServerValidate, and stop at the first
 * failure. The failure message is the custom Message when set, otherwise a generated one.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.UI;
using Privobex.PrivobexLib.Util;
using Privobex.Web;

namespace Privobex.Web.Controls
{
    internal static class ISimpleValidatorExtensions
    {
        public static void AddValidatorAttribute(this ISimpleValidatorEx validator)
        {
            var attributes = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(validator.FieldName))
                attributes.Add("FieldName", validator.FieldName);
            if (validator.Required)
                attributes.Add("Required", true);
            // MaxLength is nullable, so a null, zero or negative limit is left out of the
            // attribute.
            if (validator.MaxLength.GetValueOrDefault() > 0)
                attributes.Add("MaxLength", validator.MaxLength);
            // The enum goes out as its integer value.
            if (validator.Type != Web.ValidationType.Default)
                attributes.Add("Type", (int)validator.Type);
            if (!string.IsNullOrEmpty(validator.Pattern))
                attributes.Add("Pattern", validator.Pattern);
            if (!string.IsNullOrEmpty(validator.Message))
                attributes.Add("Message", validator.Message);

            // When no rule is set, no attribute is written at all.
            if (attributes.Count > 0)
                validator.SetAttribute("data-ahvalidator", JavaScript.ToJson(attributes));
        }
        public static ValidationResults DoValidate(this ISimpleValidatorEx validator)
        {
            // Without a FieldName, messages read like "Field is required.".
            var fieldName = validator.FieldName ?? "Field";
            
            string value = validator.Value;
            string defaultMessage = validator.Message;

            if (validator.Required && string.IsNullOrEmpty(value))
                return new ValidationResults(false, validator.Message ?? fieldName + " is required.");

            // An empty value skips every later check, so an optional empty field passes even when
            // Type or Pattern is set.
            if (!string.IsNullOrEmpty(value))
            {
                // With a null MaxLength the lifted comparison is false, which means no length
                // limit applies.
                if (validator.MaxLength > 0 && value.Length > validator.MaxLength)
                    return new ValidationResults(false, validator.Message ?? fieldName + " exceeds maximum length of " + validator.MaxLength + ".");

                int intValue;
                double doubleValue;

                if (validator.Type == ValidationType.Integer && !int.TryParse(value, out intValue))
                    return new ValidationResults(false, validator.Message ?? fieldName + " must be an integer.");
                if (validator.Type == ValidationType.Double && !double.TryParse(value, out doubleValue))
                    return new ValidationResults(false, validator.Message ?? fieldName + " must be a number.");

                // The pattern is anchored, so it must match the whole value: "\d+" becomes
                // "^(?:\d+)$" and "12a" fails.
                if (!string.IsNullOrEmpty(validator.Pattern) && !Regex.IsMatch(value, string.Format("^(?:{0})$", validator.Pattern)))
                    return new ValidationResults(false, validator.Message ?? fieldName + " has an invalid format.");

                if (validator.ServerValidate != null)
                {
                    // The callback's result is returned as it is, and it runs only after every
                    // built-in check has passed.
                    return validator.ServerValidate(value);
                }
            }

            // Reached when every check passes, or when the value is empty and not required.
            return default(ValidationResults);
        }
    }

}
