/*
 * Validates names for universal packages. A group may be empty or up to 250 letters, digits,
 * dashes, periods, slashes or underscores, and must not begin or end with a slash. A package name
 * needs 1 to 50 such characters, with no slashes allowed.
 */
using System;
using System.Linq;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication
{
    internal static class CommonNameValidator
    {
        public static ValidationResults UPackGroup(string value)
        {
            if (value.Length > 250)
                return new ValidationResults(false, "Group names must be 250 characters or fewer in length.");

            // char.IsLetterOrDigit accepts any Unicode letter or digit, for example é, not only
            // the ASCII ranges.
            if (!value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '/' || c == '_'))
                return new ValidationResults(false, "Group names may only contain numbers (0-9), upper- and lower-case letters (a-Z), dashes (-), periods (.), forward-slashes (/), and underscores (_).");

            if (value.Trim('/') != value)
                return new ValidationResults(false, "Group names must not contain leading or trailing forward-slashes.");

            // The bool converts implicitly to a successful ValidationResults. An empty value
            // reaches this point, since every check above passes on it.
            return true;
        }
        public static ValidationResults UPackName(string value)
        {
            if (value.Length == 0)
                return new ValidationResults(false, "Package names must be at least 1 character in length.");

            if (value.Length > 50)
                return new ValidationResults(false, "Package names must be 50 characters or fewer in length.");

            if (!value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
                return new ValidationResults(false, "Package names may only contain numbers (0-9), upper- and lower-case letters (a-Z), dashes (-), periods (.), and underscores (_).");

            return true;
        }
    }
}
