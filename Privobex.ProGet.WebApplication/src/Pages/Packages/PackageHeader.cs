/*
 * Builds the header at the top of a package's pages: an icon area, the title with a summary
 * subtitle, a group of action links and a row of tabs. The constructor reads the package from the
 * page once and builds the icon and heading from it. InitializeAsync then loads the package's
 * links asynchronously, adds the promote, versions and reanalyze links that the feed type and user
 * permissions allow, and adds the tabs after them. Each tab is marked current by checking the type
 * of the page hosting this header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.QueryableFeeds;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal sealed class PackageHeader : Div
{
    private readonly Img imgConnectorIcon;
    private readonly Img imgVirtualIcon;
    private readonly Div divSubtitle;
    private readonly BrowsablePackageInfo package;

    public PackageHeader(PackagePageBase page)
    {
        this.package = page.Package;
        this.Class = "package-header";

        // The connector icon shows for any package that is not local, and also for a local package
        // that is cached.
        this.imgConnectorIcon = new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository")
        {
            Visible = !this.package.IsLocal || this.package.IsCached
        };
        this.imgVirtualIcon = new Img("/Resources/Images/Icons/package-virtual.30.png", "Virtual Package")
        {
            Visible = this.package.IsVirtual
        };

        var divIcon = new Div(this.imgConnectorIcon, this.imgVirtualIcon)
        {
            Class = "icon-container " + this.package.Feed.FeedTypeName.ToLower(),
        };

        // When the package has an icon URL it becomes the container's background image; otherwise
        // only the feed-type CSS class styles the container.
        if (!string.IsNullOrEmpty(this.package.IconUrl))
            divIcon.Style = "background-image: url('" + this.package.IconUrl + "');";

        // The subtitle stays null when the package has no summary.
        var subtitle = this.package.Summary?.Text;
        this.divSubtitle = new Div(subtitle)
        {
            Class = "sub-title"
        };
        // A null subtitle makes the comparison false, so no tooltip is set. A 150-character
        // summary gets its full text as a tooltip, but a 100-character one does not.
        if (subtitle?.Length > 100)
            this.divSubtitle.Title = subtitle;

        this.Controls.Add(
            divIcon,
            new Div(
                new H1(this.package.PackageTitle ?? this.package.GroupAndTitle),
                this.divSubtitle
            )
            {
                Class = "heading-container"
            }
        );
    }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        foreach (var resource in base.GetClientResources())
            yield return resource;

        // The side-by-side stylesheet is yielded after every resource from the base class.
        yield return this.GetSideBySideStyleSheetResource();
    }

    protected override async Task InitializeAsync()
    {
        var feed = this.package.Feed;

        // The async link sequence is read fully into a list before the button group is built from
        // it.
        var packageLinks = await this.package.GetPackageLinksAsync().ToListAsync();

        var buttons = new MultiButtonLink(packageLinks);

        // Container blob packages get neither a promote link nor a Show All Versions link.
        if (this.package.Feed.FeedType is not FeedType.ContainerBlob)
        {
            if (this.package.Feed.FeedType is not FeedType.Debian)
            {
                buttons.AddLink(
                    new ModalHyperLink(PromotePackagePage.BuildUrl(this.package.Name, this.package.Group, this.package.Version.ToString(), feed.FeedId, null), "Promote Package")
                    {
                        // A null FeedConfig makes the first test true, so visibility then depends
                        // only on the user holding the promote task in at least one feed.
                        ID = "btnPromote",
                        Visible = feed.FeedConfig?.PromoteToFeedId != -1 && WebUserContext.IsAuthorizedForTaskInAtLeastOneFeed(ProGetSecuredTask.Package_Promote)
                    }
                );
            }
            else if (this.package is BrowsableDebianPackageInfo debianPackage)
            {
                // Debian promotion passes the raw name, the component in place of the group, the
                // normalized version string and the architecture. A Debian-feed package that is
                // not a BrowsableDebianPackageInfo gets no promote link.
                buttons.AddLink(
                    new ModalHyperLink(PromotePackagePage.BuildUrl(debianPackage.RawName, debianPackage.Component, debianPackage.Version.ToNormalizedUniqueString(), feed.FeedId, debianPackage.Architecture), "Promote Package")
                    {
                        ID = "btnPromote",
                        Visible = feed.FeedConfig?.PromoteToFeedId != -1 && WebUserContext.IsAuthorizedForTaskInAtLeastOneFeed(ProGetSecuredTask.Package_Promote)
                    }
                );
            }

            buttons.AddLink(
                new A(ListPackageAllVersionsPage.BuildUrl(this.package.Feed.FeedId, this.package.Group, this.package.Name), "Show All Versions")
                {
                    ID = "btnShowAllVersions"
                }
            );

        }

        // The reanalyze link is offered only for standard package feeds and Maven feeds, and only
        // when the user holds that task for this feed.
        if (this.package.Feed is IStandardPackageFeed || this.package.Feed is Feeds.Maven.MavenFeed)
        {
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Reanalyze_Package, this.package.Feed.FeedId))
            {
                var aReanalyze = new A(ReanalyzePackagePage.BuildUrl(this.package), "Reanalyze Package").ToModalLink();
                buttons.AddLink(aReanalyze);
            }
        }

        this.Controls.Add(buttons);

        // The third argument of each Add marks the tab as selected when the hosting page is that
        // tab's page type.
        var packageTabs = new SolidTabs();
        packageTabs.Add("Overview", PackageOverviewPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageOverviewPage);
        packageTabs.Add(this.package.IsVirtual ? "Metadata & Contents" : "Metadata", PackageMetadataPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageMetadataPage);
        if (feed.FeedType is FeedType.Conan)
            packageTabs.Add("Packages", ConanPackagesPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is ConanPackagesPage);
        // The Symbols tab needs a local or cached package in a NuGet feed with the symbol server
        // enabled.
        if ((this.package.IsLocal || this.package.IsCached) && feed is NuGetFeed { SymbolServerEnabled: true})
            packageTabs.Add("Symbols", PackageSymbolsPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageSymbolsPage);
        packageTabs.Add(feed.FeedType is FeedType.ContainerRepository ? "Dependencies & Containers" : "Dependencies", PackageDependenciesPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageDependenciesPage);
        if (feed.FeedType is not FeedType.ContainerBlob)
            packageTabs.Add("History", PackageHistoryPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageHistoryPage);
        // Both conditions must hold: the feed type must support vulnerabilities and this feed's
        // configuration must enable them.
        if (feed.SupportsVulnerabilities && feed.FeedConfig.VulnerabilitiesEnabled)
            packageTabs.Add("Vulnerabilities", PackageVulnerabilitiesPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageVulnerabilitiesPage);
        // The Files tab needs a standard feed that supports file access, and the package must
        // allow the file browser.
        if (feed is IStandardPackageFeed standardFeed && standardFeed.SupportsPackageFileAccess && this.package.ShowFileBrowser)
            packageTabs.Add("Files", PackageFilesPage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageFilesPage);
        if (feed.FeedType is not FeedType.ContainerBlob)
            packageTabs.Add("Usage & Statistics", PackageUsagePage.BuildUrl(feed.FeedId, this.package.Id), this.Page is PackageUsagePage);

        this.Controls.Add(packageTabs);
    }
}
