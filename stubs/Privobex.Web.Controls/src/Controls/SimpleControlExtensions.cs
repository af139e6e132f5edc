// Stand-in for the maker's web framework: rendering helpers for controls.
namespace Privobex.Web.Controls;

public static class SimpleControlExtensions
{
    /// <summary>
    /// Renders any control, including controls whose own WriteHtml is protected.
    /// </summary>
    public static void WriteHtml(this ISimpleControl control, SlimHtmlTextWriter writer) => control.WriteHtml(writer);
    /// <summary>
    /// Adds the content (as AhControls.Add does) and returns the collection.
    /// </summary>
    public static IList<ISimpleControl> AhControls(this IList<ISimpleControl> controls, params object?[]? content)
    {
        Controls.AhControls.Add(controls, content);
        return controls;
    }
}
