/*
 * Maps a feed's type to the documentation link for that kind of feed. Each link is built with its
 * factory's default link text.
 */
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.WebApplication.Controls;

internal static class FeedDocsExtensions
{
    internal static Privobex.Web.Controls.SimpleHtml.A DocsUrl(this IFeed feed)
    {
        // A null feed throws when FeedType is read. FeedType.Maven and FeedType.Maven2 share the
        // Maven page, and Universal goes to UPack. Any value without an arm, including an
        // undefined enum value, falls back to the generic Feed overview link.
        return feed.FeedType switch
        {
            FeedType.Asset => PrivobexDocsLink.Assets(),
            FeedType.NuGet => PrivobexDocsLink.NuGet(),
            FeedType.Chocolatey => PrivobexDocsLink.Chocolatey(),
            FeedType.Npm => PrivobexDocsLink.Npm(),
            FeedType.Bower => PrivobexDocsLink.Bower(),
            FeedType.Maven => PrivobexDocsLink.Maven(),
            FeedType.Maven2 => PrivobexDocsLink.Maven(),
            FeedType.Universal => PrivobexDocsLink.UPack(),
            FeedType.PowerShell => PrivobexDocsLink.PowerShell(),
            FeedType.Docker => PrivobexDocsLink.Docker(),
            FeedType.RubyGems => PrivobexDocsLink.RubyGems(),
            FeedType.Vsix => PrivobexDocsLink.VisualStudioExtension(),
            FeedType.Debian => PrivobexDocsLink.Debian(),
            FeedType.Pypi => PrivobexDocsLink.PyPI(),
            FeedType.Helm => PrivobexDocsLink.Helm(),
            FeedType.Rpm => PrivobexDocsLink.Rpm(),
            FeedType.Cargo => PrivobexDocsLink.Cargo(),
            FeedType.Composer => PrivobexDocsLink.Composer(),
            _ => PrivobexDocsLink.Feed()
        };

    }
}
