// Stand-in for the maker's web framework: the frames a simple page is drawn in.
namespace Privobex.Web.Controls;

/// <summary>
/// The frame around a page's content; ShowChrome says whether the site header and footer are drawn.
/// </summary>
public sealed class FauxMasterPage(string name, bool showChrome)
{
    public string Name { get; } = name;
    public bool ShowChrome { get; } = showChrome;
}

public static class FauxMasterPages
{
    /// <summary>
    /// The full site frame with header, navigation and footer.
    /// </summary>
    public static FauxMasterPage SitePage { get; } = new("SitePage", true);
    /// <summary>
    /// A window opened on its own: the content alone, without header or footer.
    /// </summary>
    public static FauxMasterPage PopupWindowPage { get; } = new("PopupWindowPage", false);
}
