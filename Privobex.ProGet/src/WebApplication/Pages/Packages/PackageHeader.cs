/*
 * Builds the header shown above package pages: a logo area with state icons and an optional
 * background icon, the package name and summary, a row of action links, and a tab strip linking to
 * the package's sub-pages. The constructor takes the package and feed from the page and adds the
 * logo and heading. InitializeAsync, which also reads this.Page, then appends the action links and
 * the tabs after them in Controls. Which links and tabs appear depends on the feed type, the feed
 * config, the package state and the user's permissions.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal sealed class PackageHeader : Div
{
    private readonly Img imgConnectorIcon;
    private readonly Img imgVirtualIcon;
    private readonly Div divSubtitle;
    private readonly IPackageMetadata package;
    private readonly IPackageFeed feed;

    /// <summary>
    /// Yields every base resource first, then adds the side-by-side style sheet.
    /// </summary>
    protected override IEnumerable<ClientResource> GetClientResources()
    {
        foreach (var r in base.GetClientResources())
            yield return r;

        yield return this.GetSideBySideStyleSheetResource();
    }

    public PackageHeader(PackagePageBase page)
    {
        this.package = page.Package;
        this.feed = page.PackageFeed;
        this.Class = "package-header";

        // The connector icon shows for Cached or Remote packages and the virtual icon only for
        // Virtual ones, so any other state shows neither and relies on the background icon, if
        // there is one.
        this.imgConnectorIcon = new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository")
        {
            Visible = this.package.PackageState is FeedPackageState.Cached or FeedPackageState.Remote,
        };

        this.imgVirtualIcon = new Img("/Resources/Images/Icons/package-virtual.30.png", "Virtual Package")
        {
            Visible = this.package.PackageState is FeedPackageState.Virtual,
        };

        var divLogo = new Div(this.imgConnectorIcon, this.imgVirtualIcon)
        {
            Class = "icon-container " + this.feed.Data.FeedType_Name.ToLower()
        };

        // The icon URL is placed inside a single-quoted CSS url(), so characters that could end
        // the CSS string are percent-encoded before it is written into the style attribute.
        if (!string.IsNullOrEmpty(this.package.IconUrl))
        {
            // Each listed character becomes its two-digit hex code, so "a'b c" is written as
            // "a%27b%20c".
            divLogo.Style = $"background-image: url('{EncodeCssUrl(this.package.IconUrl)}');";
        }

        string? subtitle = this.package.Summary;
        this.divSubtitle = new Div(subtitle) { Class = "sub-title" };
        // A null summary compares as false here, so only a summary longer than 100 characters,
        // such as one of 101, also gets the full text as a tooltip.
        if (subtitle?.Length > 100)
        {
            this.divSubtitle.Title = subtitle;
        }

        this.Controls.AhAdd(
            divLogo,
            new Div(
                new H1(this.package.DisplayName),
                this.divSubtitle
            ) { Class = "heading-container" }
        );
    }

    /// <summary>
    /// Percent-encodes characters that could end a quoted CSS url() value or its declaration.
    /// </summary>
    internal static string EncodeCssUrl(string url) =>
        string.Concat(url.Select(c => c < 0x20 || c == 0x7F || "'\"\\()<>;{} ".Contains(c) ? $"%{(int)c:X2}" : c.ToString()));

    protected override async Task InitializeAsync()
    {
        var feed = this.feed;

        // All version links are gathered into a list before the button group is built, and the
        // request's cancellation token is passed through.
        var versionLinks = await FeedWebAss.GetPackageLinksAsync(
            feed, 
            this.package, 
            this.Page.Context.CancellationToken
        ).ToListAsync();

        var multiButtonLink = new MultiButtonLink(versionLinks);

        // Bower feeds get neither Promote nor Show All Versions, while Debian feeds skip only
        // Promote.
        if (feed.FeedType is not FeedType.Bower)
        {
            // does not work with Bower
            if (feed.FeedType is not FeedType.Debian)
            {
                multiButtonLink.AddLink(
                    new ModalHyperLink(
                        PromotePackagePage.BuildUrl(this.package.PUrl.Name.Name, this.package.PUrl.Name.Group, this.package.Version.ToString(), feed.FeedId),
                        "Promote Package"
                    )
                    {
                        // A missing feed config or a null PromoteToFeedId (read as 0) leaves
                        // Promote visible, and a value of -1 hides it. The user must also be
                        // allowed to promote in at least one feed, not necessarily this one.
                        ID = "btnPromote",
                        Visible = (feed.FeedConfig == null || feed.FeedConfig.PromoteToFeedId.GetValueOrDefault() != -1)
                            && WebUserContext.IsAuthorizedForTaskInAtLeastOneFeed(ProGetSecuredTask.FeedContent_PromotePackage)
                    }
                );
            }

            multiButtonLink.AddLink(
                new A(ListPackageAllVersionsPage.BuildUrl(feed.FeedId, this.package.PUrl.Name.Group, this.package.PUrl.Name.Name), "Show All Versions")
                {
                    ID = "btnShowAllVersions"
                }
            );
        }

        // Reanalyze is gated on the delete-package permission for this specific feed.
        if (this.feed != null 
            && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedContent_DeletePackage, feed.FeedId)
        )
        {
            multiButtonLink.AddLink(
                new A(
                    ReanalyzePackagePage.BuildUrl(feed.FeedId, this.package.PUrl),
                    "Reanalyze Package"
                ).ToModalLink()
            );
        }

        this.Controls.Add(multiButtonLink);

        var tabs = new SolidTabs()
        {               
        };

        // Tabs appear in the order they are added, and the flag is true only when the current page
        // is of that tab's type, which marks the active tab.
        tabs.Add("Overview", PackageOverviewPage.BuildUrl(feed.FeedId, this.package.PUrl), this.Page is PackageOverviewPage);
        // Virtual packages get a combined label because their contents are shown on the metadata
        // page.
        tabs.Add((this.package.PackageState == FeedPackageState.Virtual) ? "Metadata & Contents" : "Metadata", 
            PackageMetadataPage.BuildUrl( feed.FeedId, this.package.PUrl), this.Page is PackageMetadataPage
        );

        if (feed.FeedType == FeedType.Conan)
        {
            tabs.Add("Packages", ConanPackagesPage.BuildUrl(feed.FeedId, this.package.PUrl), this.Page is ConanPackagesPage);
        }

        // Remote packages never get a Symbols tab, but Cached ones can, provided the feed is a
        // NuGet feed with its symbol server enabled.
        if (this.package.PackageState != FeedPackageState.Remote
            && feed is NuGetFeed { SymbolServerEnabled: true }
        )
        {
            tabs.Add("Symbols", PackageSymbolsPage.BuildUrl(feed.FeedId, this.package.PUrl), this.Page is PackageSymbolsPage);
        }

        tabs.Add((feed.FeedType == FeedType.Helm) ? "Dependencies & Containers" : "Dependencies",
            PackageDependenciesPage.BuildUrl( feed.FeedId, this.package.PUrl),
            this.Page is PackageDependenciesPage
        );

        if (feed.FeedType != FeedType.Bower)
        {
            tabs.Add("History", PackageHistoryPage.BuildUrl(feed.FeedId, this.package.PUrl), this.Page is PackageHistoryPage);
        }

        // Vulnerabilities need both type support and the feature flag on the feed config; an
        // absent feed config hides the tab.
        if (feed.TypeInfo.SupportsVulnerabilities && feed.FeedConfig != null && feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
        {
            tabs.Add("Vulnerabilities", PackageVulnerabilitiesPage.BuildUrl(feed.FeedId, this.package.PUrl), this.Page is PackageVulnerabilitiesPage);
        }

        // The property pattern also fails for a null feed or a null TypeInfo, which hides the
        // Files tab.
        if (feed is { TypeInfo.SupportsPackageFileAccess: true })
        {
            tabs.Add("Files", PackageFilesPage.BuildUrl(feed.FeedId, this.package.PUrl), this.Page is PackageFilesPage);
        }

        // Bower feeds also skip this tab, matching the History tab above.
        if (feed.FeedType != FeedType.Bower)
        {
            tabs.Add("Usage & Statistics", PackageUsagePage.BuildUrl(feed.FeedId, this.package.PUrl), this.Page is PackageUsagePage);
        }

        this.Controls.Add(tabs);
    }
}
