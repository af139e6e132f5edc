/*
 * Maps web control types to embedded resource paths in this assembly so each control's stylesheet,
 * dark-mode stylesheet and script sit beside its .cs path. GetResourcePath does the mapping, and
 * the extension methods append a suffix and wrap the result in a resource object.
 */
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication;

internal static class WebAppExtensions
{
    /// <summary>
    /// Maps a type to a lowercase path under the WebApplication namespace, e.g.
    /// Privobex.ProGet.WebApplication.Pages.Home+Part becomes "/pages/home.part.cs".
    /// </summary>
    public static string GetResourcePath(Type type)
    {
        var fullName = type.FullName!;
        // Takes the first ".WebApplication." in the full name, so nested namespaces below it
        // become folders.
        var index = fullName.IndexOf(".WebApplication.");
        if (index < 0)
            throw new InvalidOperationException("Type must be in namespace Privobex.ProGet.WebApplication");

        // Dots become slashes before '+' becomes a dot, so a nested type stays in its parent's
        // file name.
        var namePath = fullName[(index + ".WebApplication.".Length)..].Replace(".", "/").Replace("+", ".") + ".cs";

        return "/" + namePath.ToLowerInvariant();
    }

    public static StylesheetResource GetSideBySideStyleSheetResource(this SimplePageControl control)
    {
        return new StylesheetResource(typeof(WebAppExtensions).Assembly, GetResourcePath(control.GetType()) + ".css");
    }
    public static StylesheetResource GetSideBySideDarkModeStyleSheetResource(this ISimpleControl control)
    {
        // The suffix is added after lowercasing, so it keeps its case, e.g.
        // "/pages/home.cs.DarkMode.css".
        return new StylesheetResource(typeof(WebAppExtensions).Assembly, GetResourcePath(control.GetType()) + ".DarkMode.css");
    }

    public static JavascriptResource GetSideBySideJavaScriptResource(this SimplePageControl control)
    {
        return new JavascriptResource(typeof(WebAppExtensions).Assembly, GetResourcePath(control.GetType()) + ".js");
    }
}
