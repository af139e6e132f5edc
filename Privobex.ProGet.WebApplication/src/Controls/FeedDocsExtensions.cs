/*
 * Maps a feed's type to a documentation hyperlink element whose label names that kind of feed.
 * Each known type gets its own link and fixed label text, and the link element is built fresh on
 * each call.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal static class FeedDocsExtensions
    {
        internal static A DocsUrl(this Feeds.Feed feed)
        {
            switch (feed.FeedType)
            {
                case Feeds.FeedType.Assets: return PrivobexDocsLink.Assets("Assets Directory");
                case Feeds.FeedType.NuGet: return PrivobexDocsLink.NuGet("NuGet Feed");
                case Feeds.FeedType.Chocolatey: return PrivobexDocsLink.Chocolatey("Chocolatey Feed");
                case Feeds.FeedType.Npm: return PrivobexDocsLink.Npm("npm Feed");
                case Feeds.FeedType.Bower: return PrivobexDocsLink.Bower("Bower Feed");
                case Feeds.FeedType.Maven: return PrivobexDocsLink.Maven("Maven Feed");
                // MavenOverride feeds share the Maven documentation link and label, so both types
                // show the same "Maven Feed" link.
                case Feeds.FeedType.MavenOverride: return PrivobexDocsLink.Maven("Maven Feed");
                case Feeds.FeedType.UPack: return PrivobexDocsLink.UPack("UPack Feed");
                case Feeds.FeedType.PowerShell: return PrivobexDocsLink.PowerShell("PowerShell Feed");
                case Feeds.FeedType.Docker: return PrivobexDocsLink.Docker("Docker Registry");
                case Feeds.FeedType.RubyGems: return PrivobexDocsLink.RubyGems("Ruby Gems Feed");
                case Feeds.FeedType.VisualStudioExtension: return PrivobexDocsLink.VisualStudioExtension("Visual Studio Extension (.vsix) Feed");
                case Feeds.FeedType.Romp: return PrivobexDocsLink.Romp("Romp Feed");
                case Feeds.FeedType.Debian: return PrivobexDocsLink.Debian("Debian Feed");
                case Feeds.FeedType.PyPI: return PrivobexDocsLink.PyPI("PyPI Feed");
                case Feeds.FeedType.Helm: return PrivobexDocsLink.Helm("Helm Feed");
                case Feeds.FeedType.Rpm: return PrivobexDocsLink.Rpm("RPM Feed");
                case Feeds.FeedType.Cargo: return PrivobexDocsLink.Cargo("Cargo Feed");
                case Feeds.FeedType.Composer: return PrivobexDocsLink.Composer("Composer Feed");
                // Any feed type not listed above, including values added to the enum later, falls
                // back to a generic feed documentation link labelled "Feed".
                default: return PrivobexDocsLink.Feed("Feed");
            }
        }
    }
}
