using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.Security;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

[DockerPageUrl("usage")]
[SecuredTaskRequired(ProGetSecuredTask.View_PackageDownloads)]
internal sealed class ListImageUsagePage : DockerRepositoryPageBase
{
    protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Usage;

    public static string BuildUrl(FeedId feedId, string repositoryName) => DockerRepositoryPageBase.BuildRepositoryUrl<ListImageUsagePage>(feedId, repositoryName);

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();

        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Repository.Repository_Name + " Statistics";

        // Both variables point to the same content element, so the downloads section and the
        // statistics section are appended to it in that order.
        var downloadsContainer = content;
        var advancedStatsContainer = content;

        // Only the repository name is passed as a filter, and ToList reads the records once so
        // both sections work on the same snapshot without querying again.
        var downloads = (await this.Feed.GetPackageDownloadsAsync(null, this.RepositoryName, null, null)).ToList();

        // The heading is added before any visibility check, so it appears even when the section
        // below only shows a notice.
        downloadsContainer.Controls.Add(new TitledContainer(new TitledContainerHeading(this.Feed.PackageTypeName + " Downloads")));
        this.addDownloadsContents(downloadsContainer, downloads);

        this.addAdvancedStatisticsContents(advancedStatsContainer, downloads);

        base.HeadContent.Add(new PartialRenderSetRegistration(downloadsContainer, advancedStatsContainer));
    }

    private void addDownloadsContents(Element content, IList<PackageDownloads> downloads)
    {
        // True when the feed does not restrict statistics, or when the current user holds
        // Admin_ManageFeed.
        bool canView = !this.Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.Admin_ManageFeed);

        if (!this.Feed.FeedConfig.PackageStatisticsEnabled || !canView)
        {
            // A user who can view but finds statistics disabled gets a link to enable them. A user
            // who cannot view gets the restriction notice, whether statistics are enabled or not.
            if (canView)
            {
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Information,
                        new P($"Image download statistics are not enabled on this feed."),
                        new P("You can enable them on the ", new A(ManageFeedPropertiesPage.BuildUrl(this.Feed.FeedId), "manage feed page"), " or learn more about ", PrivobexDocsLink.PackageStatistics("Package Statistics"), " in our documentation.")
                    )
                );
            }
            else
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Information, "Viewing Image Statistics is restricted to users with the Admin_ManageFeed task attribute."));
            }

            return;
        }

        // An empty record list ends the section with a hint instead of an empty table.
        if (!downloads.Any())
        {
            content.Controls.Add(new InfoBox(
                new P("This image tag has no recorded downloads. ",
                "You can add manual download records from the repository's tag page if you'd like to see how the feature works."))
            );
            return;
        }

        var table = new StyledTable(new StyledTableHeaderRow("Recent Downloads", "Tag", "User"));

        // Records are sorted by date first and then the first ten are kept, so this shows the ten
        // newest overall.
        foreach (var item in downloads.OrderByDescending(d => d.Download_Date).Take(10))
        {
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                if (!item.IP_Address.StartsWith("127.0.0.") || item.IP_Address == "127.0.0.1")
                {
                    table.Rows.Add(new StyledTableRow(
                        new InfoBlock("Date hidden")
                        {
                            BlockType = InfoBlockType.Advanced,
                            Title = "Date not displayed on ProGet Free Edition for this IP Address."
                        },
                        new A(TagOverviewPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, item.Version_Text), item.Version_Text),
                        new StyledTableCell(new I("«hidden username»"), " at ", new I("«hidden IP»"))));

                    // Masked rows keep the tag link but hide the date, user and IP, then skip the
                    // full row below.
                    continue;
                }
            }

            table.Rows.Add(new StyledTableRow(
                WUtil.FormatUtcDateTime(item.Download_Date, DateTimeFormat.Full),
                new A(TagOverviewPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, item.Version_Text), item.Version_Text),
                item.User_Name + " at " + item.IP_Address)
            );
        }

        content.Controls.Add(table);
    }
 
    private void addAdvancedStatisticsContents(Element content, IList<PackageDownloads> downloads)
    {
        // Same visibility rule as the downloads section. The section returns without a message
        // because the downloads section has already explained why nothing is shown.
        bool canView = !this.Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.Admin_ManageFeed);

        if (!this.Feed.FeedConfig.PackageStatisticsEnabled || !canView)
            return;

        var container = new TitledContainer("Advanced Image Statistics");
        content.Controls.Add(container);
        // Reassigning content makes every control added below go inside the titled container.
        content = container;

        bool hasFake = false;
        int suppressedCount = 0;
        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            int oldCount = downloads.Count;
            downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1").ToList();
            suppressedCount = oldCount - downloads.Count;

            hasFake = downloads.Count > 0;

            // Also true for an empty list (0 == 0), so a free edition with no records shows this
            // warning and stops.
            if (oldCount == suppressedCount)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P(new B("No download records available for statistics.")),
                        new P("ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                        "You can add manual download records from the repository's tag page if you'd like to see how the feature works."))
                );

                return;
            }
        }
        else
        {
            // Other editions filter nothing, so suppressedCount stays 0; the flag only drives the
            // admin notice at the end.
            hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1");
        }

        // On the free edition, reaching this point means some records were kept, so hasFake is
        // true and every value passed in is wrapped in a warning whose title gives the used/total
        // counts. On other editions values pass through unchanged.
        object freeWarn(object w)
        {
            if (!hasFake || !LicensingInformation.IsFreeEditionOrInvalid)
                return w;

            return new InfoBlock(w)
            {
                BlockType = InfoBlockType.Warning,
                Solid = false,
                Title = $"ProGet Free is using only {downloads.Count} / {suppressedCount + downloads.Count} records to generate this information."
            };
        }

        // Averages over calendar days that have at least one record; days without downloads are
        // not counted. For example, 4 downloads on one day and 2 on another give 3.0.
        // DefaultIfEmpty supplies a single zero so Average does not throw on an empty list, which
        // other editions can reach here.
        var packageAverage = downloads
                                    .GroupBy(d => d.Download_Date.Date)
                                    .Select(g => new { Day = g.Key, Count = g.Count() })
                                    .DefaultIfEmpty(new { Day = DateTime.MinValue, Count = 0 })
                                    .Average(a => a.Count);

        // N1 formats the average with one decimal, e.g. 3.0.
        content.Controls.Add(new InfoBox(new P(this.RepositoryName + " is downloaded ", freeWarn($"{packageAverage:N1} times per day"), " on average.")));

        var userTable = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count")) { Class = "most-common-table" };
        // User names are grouped case-insensitively, so each group is labelled with the casing of
        // its first record. Groups with equal counts keep their order of first appearance.
        var userQuery = downloads
                        .GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase)
                        .Select(g => new { UserName = g.Key, Count = g.Count() })
                        .OrderByDescending(a => a.Count);

        foreach (var item in userQuery)
            userTable.Rows.Add(new StyledTableRow(freeWarn(item.UserName), item.Count));

        content.Controls.Add(userTable);

        var userAgentTable = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count")) { Class = "most-common-table" };
        var userAgentQuery = downloads
                        .GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase)
                        .Select(g => new { UserAgent = g.Key, Count = g.Count() })
                        .OrderByDescending(a => a.Count);

        foreach (var item in userAgentQuery)
            userAgentTable.Rows.Add(new StyledTableRow(freeWarn(item.UserAgent), item.Count));

        content.Controls.Add(userAgentTable);

        var fileNamesTable = new StyledTable(new StyledTableHeaderRow("Most Common Downloaded Tags", "Count")) { Class = "most-common-table" };
        // Tags are grouped with the default comparer, which is case-sensitive, unlike the user and
        // user-agent groupings.
        var fileNamesQuery = downloads
                        .GroupBy(d => d.Version_Text)
                        .Select(g => new { Version = g.Key, Count = g.Count() })
                        .OrderByDescending(a => a.Count);

        foreach (var item in fileNamesQuery)
            fileNamesTable.Rows.Add(new StyledTableRow(freeWarn(new A(TagOverviewPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, item.Version), item.Version)), item.Count));

        content.Controls.Add(fileNamesTable);

        // This notice is checked against the permission for this specific feed and appears only
        // when records flagged by hasFake exist.
        if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.Admin_ManageFeed, this.Feed.FeedId))
        {
            // The two paragraphs have opposite Visible conditions, so the license state decides
            // which one is rendered.
            content.Controls.Add(new InfoBox(InfoBoxType.Warning,
                new P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).") { Visible = !LicensingInformation.IsFreeEditionOrInvalid },
                new P(new B($"Only {downloads.Count}/{suppressedCount + downloads.Count} download records were used to generate statistics."), "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                "You can add manual download records from the repository's tag page if you'd like to see how the feature works. ") { Visible = LicensingInformation.IsFreeEditionOrInvalid }));
        }
    }

    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new StylesheetResource("/pages/docker/repositories/listimageusagepage.cs.css"));
    }
}
