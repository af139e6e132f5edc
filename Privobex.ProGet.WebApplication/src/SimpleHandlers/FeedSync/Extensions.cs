/*
 * Reads a named argument from a NameValueCollection, failing with 400 when it is missing or empty.
 */
using System;
using System.Collections.Specialized;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;

internal static class Extensions
{
    public static string GetRequired(this NameValueCollection args, string name)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(name);

        var value = args[name];
        if (string.IsNullOrEmpty(value))
            throw new HttpException(400, "Missing required argument: " + name);

        return value;
    }
}
