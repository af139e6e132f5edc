// Stand-in for the maker's web framework: rendering helpers for controls.
namespace Privobex.Web.Controls;

public static class SimpleControlExtensions
{
    /// <summary>
    /// Renders any control, including controls whose own WriteHtml is protected.
    /// </summary>
    public static void WriteHtml(this ISimpleControl control, SlimHtmlTextWriter writer) => control.WriteHtml(writer);
}
