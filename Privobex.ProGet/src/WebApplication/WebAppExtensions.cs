/*
 * Builds paths to assets stored beside a control's source file, such as its stylesheet, dark-mode
 * stylesheet and script, all taken from this assembly. Each extension method passes the control's
 * runtime type to GetResourcePath and appends a file suffix.
 */
using System;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication;

internal static class WebAppExtensions
{
    public static string GetResourcePath(Type type)
    {
        var typeFullName = type.FullName;
        var startIndex = typeFullName.IndexOf(".WebApplication.");
        // A type outside the WebApplication namespace has no matching folder, so it is rejected
        // rather than given a wrong path.
        if (startIndex < 0)
        {
            throw new InvalidOperationException("Type must be in namespace Privobex.ProGet.WebApplication");
        }
        // Namespace dots become folders and the nested-type '+' becomes a dot, so
        // Privobex.ProGet.WebApplication.Pages.Feeds+Row maps to "/pages/feeds.row.cs".
        var path = typeFullName[(startIndex + ".WebApplication.".Length)..].Replace(".", "/").Replace("+", ".") + ".cs";
        // Lowercasing happens before callers append suffixes, so ".DarkMode.css" keeps its
        // capitals.
        return '/' + path.ToLowerInvariant();
    }

    /// <summary>
    /// Uses the runtime type, so a derived page resolves its own files, not those of
    /// SimplePageControl.
    /// </summary>
    public static StylesheetResource GetSideBySideStyleSheetResource(this SimplePageControl control) => new(typeof(WebAppExtensions).Assembly, GetResourcePath(control.GetType()) + ".css");
    public static StylesheetResource GetSideBySideDarkModeStyleSheetResource(this ISimpleControl control) => new(typeof(WebAppExtensions).Assembly, GetResourcePath(control.GetType()) + ".DarkMode.css");
    public static JavascriptResource GetSideBySideJavaScriptResource(this SimplePageControl control) => new(typeof(WebAppExtensions).Assembly, GetResourcePath(control.GetType()) + ".js");
}
