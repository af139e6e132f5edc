/*
 * Base for per-feed-type adapters that turn a feed into unified browse data: a feed summary,
 * package lists, parsed package identifiers, package details, latest versions and history. Create
 * picks the adapter from the feed type. NuGet, symbol and Chocolatey feeds share one adapter,
 * Generic and Raw share another, and any other unmapped type throws. Callers take a factory from
 * Create, parse the URL identifier, and pass the resulting UnifiedPackageId to the lookup methods.
 * Capability flags and version parsing are virtual with permissive defaults that subclasses can
 * narrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal abstract class UnifiedFeedDataFactory
    {
        /// <summary>
        /// All three capabilities default to true; subclasses override those their feed type lacks.
        /// </summary>
        public virtual bool SupportsPackagePromotion => true;
        public virtual bool SupportsDependencies => true;
        public virtual bool HasVersions => true;
        
        /// <summary>
        /// By default the text itself is the version, so parsing cannot fail unless a subclass
        /// overrides this.
        /// </summary>
        public virtual object ParseVersion(string versionText) => versionText;
        /// <summary>
        /// Any exception from ParseVersion is swallowed and reported as null, so null means either
        /// an unparsable version or a parser that returned null.
        /// </summary>
        public object TryParseVersion(string versionText)
        {
            try
            {
                return this.ParseVersion(versionText);
            }
            catch
            {
                return null;
            }
        }

        public abstract UnifiedBrowseFeedData GetBrowseData(Feed feed);
        public abstract Task<GetPackagesResult> GetPackagesAsync(Feed feed, string searchTerm, int count);
        public abstract UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier);
        public abstract Task<UnifiedPackageInfo> GetPackageAsync(Feed feed, UnifiedPackageId packageId);

        /// <summary>
        /// Segments are escaped one by one and joined with slashes, skipping a missing group or
        /// version. Group "org", name "lib" and version "1.0" give "org/lib/1.0"; a name alone
        /// gives "lib".
        /// </summary>
        public virtual string GetRelativePackageUrl(UnifiedPackageId packageId)
        {
            var result = new StringBuilder();
            if (!string.IsNullOrEmpty(packageId.Group))
            {
                result.Append(Uri.EscapeUriString(packageId.Group));
                result.Append('/');
            }
            result.Append(Uri.EscapeUriString(packageId.Name));
            if (!string.IsNullOrEmpty(packageId.Version))
            {
                result.Append('/');
                result.Append(Uri.EscapeUriString(packageId.Version));
            }
            return result.ToString();
        }

        /// <summary>
        /// Both defaults complete at once with null, which callers must treat as no data.
        /// </summary>
        public virtual Task<string> GetLatestVersionAsync(Feed feed, UnifiedPackageId packageId, bool stable) => Task.FromResult<string>(null);
        public virtual Task<UnifiedPackageHistory> GetHistoryAsync(Feed feed, UnifiedPackageId packageId) => Task.FromResult<UnifiedPackageHistory>(null);

        public static UnifiedFeedDataFactory Create(Feed feed) => Create(feed.FeedType);
        /// <summary>
        /// The name is parsed ignoring case, so "npm" maps to Npm; an unknown name makes Enum.Parse
        /// throw ArgumentException.
        /// </summary>
        public static UnifiedFeedDataFactory Create(string feedType) => Create((ProGetFeedType)Enum.Parse(typeof(ProGetFeedType), feedType, true));

        /// <summary>
        /// A new factory instance is returned on every call. Any enum value without a case below
        /// throws ArgumentException.
        /// </summary>
        public static UnifiedFeedDataFactory Create(ProGetFeedType feedType)
        {
            switch (feedType)
            {
                case ProGetFeedType.NuGet:
                case ProGetFeedType.NuGetSymbol:
                case ProGetFeedType.Chocolatey:
                    return new NuGetFeedDataFactory();
                case ProGetFeedType.Npm:
                    return new NpmFeedDataFactory();
                case ProGetFeedType.Bower:
                    return new BowerFeedDataFactory();
                case ProGetFeedType.Maven:
                    return new MavenFeedDataFactory();
                case ProGetFeedType.Generic:
                case ProGetFeedType.Raw:
                    return new UniversalFeedDataFactory();
                case ProGetFeedType.RubyGems:
                    return new RubyGemsFeedDataFactory();
                case ProGetFeedType.Docker:
                    return new DockerFeedDataFactory();
                case ProGetFeedType.Vsix:
                    return new VsixFeedDataFactory();
                case ProGetFeedType.Pypi:
                    return new PypiFeedDataFactory();
                case ProGetFeedType.Asset:
                    return new AssetFeedDataFactory();
                case ProGetFeedType.Debian:
                    return new DebianFeedDataFactory();
                case ProGetFeedType.Helm:
                    return new HelmFeedDataFactory();
                case ProGetFeedType.Rpm:
                    return new RpmFeedDataFactory();
                default:
                    throw new ArgumentException("Unknown feed type.");
            }
        }

        /// <summary>
        /// Drops entries that are null, have null text, or have blank text, so empty sections are
        /// not shown.
        /// </summary>
        protected static IEnumerable<TitledText> TitleTextList(params TitledText[] titledTexts) => titledTexts.Where(t => !string.IsNullOrWhiteSpace(t?.Text?.Text));
    }
}
