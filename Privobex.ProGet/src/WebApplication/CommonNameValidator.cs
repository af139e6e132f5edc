/*
 * Checks group and package names against length and character rules, returning a failed result
 * with a user-facing message at the first rule broken, or success through the implicit conversion
 * from true. Null input is not handled and fails on the first property access.
 */
using System.Text.RegularExpressions;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication;

internal static class CommonNameValidator
{
    public static ValidationResults UPackGroup(string value)
    {
        if (value.Length > 250)
            return new(false, "Group names must be 250 characters or fewer in length.");

        // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so the accepted set is
        // wider than the message lists.
        if (!value.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '/' or '_'))
            return new(false, "Group names may only contain numbers (0-9), upper- and lower-case letters (a-Z), dashes (-), periods (.), forward-slashes (/), and underscores (_).");

        // Comparing with the slash-trimmed string rejects "/a" and "a/" but accepts inner runs
        // such as "a//b"; an empty group passes every check.
        if (value.Trim('/') != value)
            return new(false, "Group names must not contain leading or trailing forward-slashes.");

        return true;
    }

    public static ValidationResults UPackName(string value)
    {
        if (value.Length == 0)
            return new(false, "Package names must be at least 1 character in length.");

        if (value.Length > 50)
            return new(false, "Package names must be 50 characters or fewer in length.");

        // Unlike group names, package names reject forward slashes.
        if (!value.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
            return new(false, "Package names may only contain numbers (0-9), upper- and lower-case letters (a-Z), dashes (-), periods (.), and underscores (_).");

        return true;
    }
}
