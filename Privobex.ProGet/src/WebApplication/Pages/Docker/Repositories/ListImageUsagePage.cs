using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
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
[SecuredTaskRequired(ProGetSecuredTask.ListHistory)]
internal sealed class ListImageUsagePage : DockerRepositoryPageBase
{
    protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Usage;
    public static string BuildUrl(FeedId feedId, string repositoryName) => BuildRepositoryUrl<ListImageUsagePage>(feedId, repositoryName);

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }
    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = $"{this.Repository.Repository_Name} Statistics";

        // Both variables refer to the same content element, so both sections are appended to the
        // page content and the partial-render registration receives that element twice.
        var downloadsContainer = content;
        var advancedStatsContainer = content;

        // Materializing once lets both builders enumerate the same records without a second query;
        // the advanced builder may swap its own reference for a filtered copy without affecting
        // this list.
        var downloads = (await DB.PackageDownloads_GetDownloadsAsync(this.Feed.FeedName, this.RepositoryName)).ToList();

        // add contents to containers
        var downloadsSection = new TitledContainer(new TitledContainerHeading(this.Feed.TypeInfo.PackageTypeName + " Downloads"));
        downloadsContainer.Controls.Add(downloadsSection);
        // The downloads section is added before the advanced statistics are appended, which fixes
        // their order on the page.
        this.addDownloadsContents(downloadsSection, downloads);
        this.addAdvancedStatisticsContents(advancedStatsContainer, downloads);

        // add partial registration
        this.HeadContent.Add(new PartialRenderSetRegistration(downloadsContainer, advancedStatsContainer));
    }

    private void addDownloadsContents(Element content, IList<PackageDownloads> downloads)
    {
        // Viewing is allowed when the feed does not restrict statistics, or when the user can
        // manage packages; for example, a restricted feed and a user without that task gives
        // false.
        bool canViewStats = !this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted) || UserContext.Current.CanPerformTask(ProGetSecuredTask.ManagePackagesInFeed);

        if (!this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !canViewStats)
        {
            // This separates two failures: statistics switched off on the feed, which gets a link
            // to enable them, and a user blocked by the restriction, who gets only a permission
            // message.
            if (canViewStats)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P("Image download statistics are not enabled on this feed."),
                        new P("You can enable them on the ", new A(ManageFeedPropertiesPage.BuildUrl(this.Feed.FeedId), "manage feed page"), " or learn more about ", PrivobexDocsLink.PackageStatistics("Package Statistics"), " in our documentation.")
                    )
                );
            }
            else
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        "Viewing Image Statistics is restricted to users with the Admin_ManageFeed task attribute."
                    )
                );
            }
        }
        else if (!downloads.Any())
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("This image tag has no recorded downloads. ", "You can add manual download records from the repository's tag page if you'd like to see how the feature works.")
                )
            );
        }
        else
        {
            var table = new StyledTable(new StyledTableHeaderRow("Recent Downloads", "Tag", "User"));

            // The rows are sorted newest first before Take(10), so the table shows the ten newest
            // downloads.
            foreach (var download in downloads.OrderByDescending(d => d.Download_Date).Take(10))
            {
                if (LicensingInformation.IsFreeEditionOrInvalid && (!download.IP_Address.StartsWith("127.0.0.") || download.IP_Address == "127.0.0.1"))
                {
                    table.Rows.Add(
                        new StyledTableRow(
                            new InfoBlock("Date hidden")
                            {
                                BlockType = InfoBlockType.Compact,
                                Title = "Date not displayed on ProGet Free Edition for this IP Address."
                            },
                            new A(TagOverviewPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, download.Version_Text), download.Version_Text),
                            new StyledTableCell(new I("«hidden username»"), " at ", new I("«hidden IP»"))
                        )
                    );
                }
                else
                {
                    table.Rows.Add(
                        new StyledTableRow(
                            WUtil.FormatUtcDateTime(download.Download_Date, DateTimeFormat.Full),
                            new A(TagOverviewPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, download.Version_Text), download.Version_Text),
                            download.User_Name + " at " + download.IP_Address
                        )
                    );
                }
            }

            content.Controls.Add(table);
        }
    }
    private void addAdvancedStatisticsContents(Element content, IList<PackageDownloads> downloads)
    {
        bool canViewStats = !this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted) || UserContext.Current.CanPerformTask(ProGetSecuredTask.ManagePackagesInFeed);

        // This is the same gate as in addDownloadsContents, so the two methods must be kept in
        // step when either one changes.
        if (!this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !canViewStats)
        {
            // handled in addDownloadsContents()
            return;
        }

        var container = new TitledContainer("Advanced Image Statistics");
        content.Controls.Add(container);
        // Reassigning content makes every control added below land inside the titled container
        // rather than beside it.
        content = container;

        bool hasFake = false;
        int suppressedCount = 0;
        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            int originalCount = downloads.Count;
            // Only 127.0.0.x addresses other than .1 are kept; for example, 5 records with 2
            // matching give suppressedCount 3 and a list of 2.
            downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1").ToList();
            suppressedCount = originalCount - downloads.Count;
            hasFake = downloads.Count > 0;

            // This also covers an empty input list, where 0 equals 0, so the message replaces the
            // statistics and nothing else is added.
            if (originalCount == suppressedCount)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Awesome,
                        new P(new B("No download records available for statistics.")),
                        new P("ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ", "You can add manual download records from the repository's tag page if you'd like to see how the feature works.")
                    )
                );
                return;
            }
        }
        else
        {
            // Paid editions aggregate every record; hasFake then only decides whether managers see
            // the notice at the end.
            hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1");
        }

        // The helper wraps a displayed value in a block whose tooltip shows used versus total
        // records, as in 2 / 5. It does this only on a free license with sample data, which is
        // always true on that path once the early return is passed. Otherwise it returns the value
        // unchanged.
        object freeWarn(object z) =>
            hasFake && LicensingInformation.IsFreeEditionOrInvalid ? new InfoBlock(z)
            {
                BlockType = InfoBlockType.Awesome,
                Solid = false,
                Title = $"ProGet Free is using only {downloads.Count} / {suppressedCount + downloads.Count} records to generate this information."
            }
            : z;

        // Average Downloads
        double averageDownloads = downloads.GroupBy(d => d.Download_Date.Date)
            .Select(g => new
            {
                Date = g.Key,
                Count = g.Count()
            }).DefaultIfEmpty(new
            {
                Date = DateTime.MinValue,
                Count = 0
            })
            .Average(a => a.Count);

        content.Controls.Add(
            new InfoBox(
                InfoBoxType.Information,
                new P(
                    this.RepositoryName + " is downloaded ",
                    freeWarn($"{averageDownloads:N1} times per day"),
                    " on average."
                )
            )
        );

        // Most Common Users
        var usersTable = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count")) { Class = "most-common-table" };
        // Grouping ignores case, so "Admin" and "admin" count together under the spelling met
        // first; ties keep first-seen order because OrderByDescending is stable.
        var users = downloads.GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { UserName = g.Key, Count = g.Count() })
            .OrderByDescending(a => a.Count);
        foreach (var user in users)
            usersTable.Rows.Add(new StyledTableRow(freeWarn(user.UserName), user.Count));

        content.Controls.Add(usersTable);

        // Most Common User Agents
        var useragentTable = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count")) { Class = "most-common-table" };
        // User agents are merged case-insensitively just like user names.
        var useragents = downloads.GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { UserAgent = g.Key, Count = g.Count() })
            .OrderByDescending(a => a.Count);
        foreach (var useragent in useragents)
            useragentTable.Rows.Add(new StyledTableRow(freeWarn(useragent.UserAgent), useragent.Count));

        content.Controls.Add(useragentTable);

        // Most Common Tags
        var tagsTable = new StyledTable(new StyledTableHeaderRow("Most Common Downloaded Tags", "Count")) { Class = "most-common-table" };
        // Tags use the default comparer, so tags that differ only in case stay separate rows.
        var tags = downloads.GroupBy(d => d.Version_Text)
            .Select(g => new { Version = g.Key, Count = g.Count() })
            .OrderByDescending(a => a.Count);
        foreach (var version in tags)
            tagsTable.Rows.Add(new StyledTableRow(freeWarn(new A(TagOverviewPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, version.Version), version.Version)), version.Count));

        content.Controls.Add(tagsTable);

        // info about records not used when data is fake and free edition
        if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.ManagePackagesInFeed, this.Feed.FeedId))
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Awesome,
                    new P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).") { Visible = !LicensingInformation.IsFreeEditionOrInvalid },
                    new P(
                        new B($"Only {downloads.Count}/{suppressedCount + downloads.Count} download records were used to generate statistics."),
                        "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                        "You can add manual download records from the repository's tag page if you'd like to see how the feature works. "
                    ) { Visible = LicensingInformation.IsFreeEditionOrInvalid }
                )
            );
        }
    }

    protected override void AddSideBySideResources()
    {
        // The stylesheet path sits beside this page's own source file name.
        this.IncludeClientResource(new StylesheetResource("/pages/docker/repositories/listimageusagepage.cs.css"));
    }
}
