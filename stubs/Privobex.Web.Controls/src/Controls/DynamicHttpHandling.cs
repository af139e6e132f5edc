// Stand-in for the maker's web framework: URLs page scripts fetch data from, served by the
// page's [AjaxMethod] methods.

namespace Privobex.Web.Handlers;

public static class DynamicHttpHandling
{
    /// <summary>
    /// The URL that calls <paramref name="method"/>, a static [AjaxMethod] method, and answers
    /// with its result as JSON (see <see cref="Ajax"/>).
    /// </summary>
    public static string GetJavascriptDataUrl(Delegate method) => Ajax.GetUrl(method);
    public static string GetJavascriptDataUrl<TResult>(Func<TResult> method) => Ajax.GetUrl(method);
    public static string GetJavascriptDataUrl<T1, TResult>(Func<T1, TResult> method) => Ajax.GetUrl(method);
    public static string GetJavascriptDataUrl<T1, T2, TResult>(Func<T1, T2, TResult> method) => Ajax.GetUrl(method);
    public static string GetJavascriptDataUrl<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> method) => Ajax.GetUrl(method);
}
