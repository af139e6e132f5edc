using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Security.Scanners;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("usage")]
[SecuredTaskRequired(ProGetSecuredTask.FeedView)]
internal sealed partial class PackageUsagePage : PackagePageBase
{
    protected override string WhiteLabelClasses => "package-usage";

    /// <summary>
    /// URL of this page for a given feed and package.
    /// </summary>
    public static string BuildUrl(FeedId feedId, BrowsablePackageId package)
    {
        return BuildPackageUrl<PackageUsagePage>(feedId, package);
    }

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }

    protected override async Task AddContentControlsAsync(ContentContainer mainContent)
    {
        this.Title = this.Package.Title + " Usage & Statistics";

        // Each section gets its own container so that modal links and delete buttons can refresh
        // just that section through UpdateOnClose.
        var consumersContainer = new Div();
        var usageContainer = new Div();
        Element downloadsContainer = new Div();
        // Advanced statistics are appended straight to the main content, after the three
        // containers.
        var advancedStatsContainer = mainContent;

        mainContent.Controls.Add(consumersContainer, usageContainer, downloadsContainer);

        // Project and server usage sections are only built when usage records are enabled on the
        // feed.
        if (this.Feed.FeedConfig.UsageRecordsEnabled)
        {
            var projectBuildsFromDb = await Data.DB.Projects_GetBuildsByPackageAsync(
                this.Feed.FeedTypeName,
                this.PackageGroup,
                this.PackageName,
                this.PackageVersion);

            // Keeps only builds whose status code is A; AddProjectContent renders any other code
            // as Release Inactive.
            var projectBuilds = projectBuildsFromDb
                .Where(r => r.BuildStatus_Code == "A")
                .ToList();

            // The projects section appears when there are matching builds, and on a dev feed type
            // even with none.
            if (projectBuilds.Count > 0 || this.Feed.IsDevFeedType)
            {
                consumersContainer.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading("Usage in Projects")
                    )
                );
                // With no matching builds and no projects at all, an SCA introduction replaces the
                // table; if projects exist but none use this package, AddProjectContent shows its
                // own empty message instead.
                if (projectBuilds.Count == 0 && (await Data.DB.Projects_GetProjectsAsync()).Count == 0)
                {
                    AddAboutScaContent(consumersContainer);
                }
                else
                {
                    AddProjectContent(consumersContainer, projectBuilds, this.Feed.PackageTypeName);
                }
            }

            // Usage is looked up by the feed-specific package name id (type, group and name) plus
            // the version.
            var packageNameId = ((IBrowsablePackageFeed)this.Feed).GetPackageNameId(this.Package.Id);
            var usageData = await Data.DB.PackageUsage_GetUsageAsync(
                this.Feed.FeedId,
                packageNameId.Type,
                packageNameId.Group,
                packageNameId.Name,
                this.PackageVersion
            );
            // Server usage is shown whenever records exist, and on non-dev feed types even when
            // empty, where the empty state offers a manual-add link.
            if (usageData.Count > 0 || !this.Feed.IsDevFeedType)
            {
                // The add usage link is shown only to users who may manage this feed, the same
                // task AddManualUsagePage requires, and it refreshes usageContainer when its modal
                // closes.
                usageContainer.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Package Usage",
                            new ModalHyperLink(AddManualUsagePage.BuildUrl(this.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion), "add usage")
                            {
                                UpdateOnClose = usageContainer,
                                Visible = this.Feed.FeedConfig.UsageRecordsEnabled && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ManageFeed, this.FeedId)
                            }
                        )
                    )
                );

                this.addUsageContents(usageContainer, usageData);
            }
        }
        else
        {
            // With usage records disabled, the downloads section goes directly into the main
            // content instead of the div already added above.
            downloadsContainer = mainContent;
        }

        // Downloads are loaded whatever the usage settings and serve both the recent-downloads
        // table and the advanced statistics.
        var downloads = await this.Feed.GetPackageDownloadsAsync(this.PackageGroup, this.PackageName, this.PackageVersion);

        // On Docker feeds the package id passed to the add-download page is group and name joined
        // with no separator, while other feeds use GroupAndName; the link is only visible while
        // package statistics are enabled.
        downloadsContainer.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading(
                    $"{this.Feed.PackageTypeName} Downloads",
                    new ModalHyperLink(AddManualDownloadPage.BuildUrl(this.FeedId, this.Feed.FeedType == FeedType.Docker ? this.Package.Group + this.Package.Name : this.Package.GroupAndName, this.Package.Version.ToNormalizedUniqueString()), "add record")
                    {
                        Visible = this.Feed.FeedConfig.PackageStatisticsEnabled,
                        UpdateOnClose = downloadsContainer
                    }
                )
            )
        );

        this.addDownloadsContents(downloadsContainer, downloads);
        // Both helpers get the same unfiltered list; the statistics helper does its own
        // Free-edition filtering.
        this.addAdvancedStatisticsContents(advancedStatsContainer, downloads);

        this.HeadContent.Add(
            new PartialRenderSetRegistration(downloadsContainer, advancedStatsContainer)
        );
    }

    public static void AddAboutScaContent(Element content)
    {
        content.Controls.Add(
            new InfoBox(
                InfoBoxType.Information,
                new H2("Package usage isn't being tracked"),
                new P(
                    "ProGet's ",
                    new A(ListProjectsPage.BuildUrl(), "Reporting & Software Composition Analysis (SCA) features"),
                    " can help you identify vulnerabilities and license violations in your applications by keeping track of the open-source and third-party software components (i.e. packages) they use. "
                ),
                new ActionButtonContainer(
                    new ButtonLink(
                        PrivobexDocsLink.ScaOverview("Software Composition Analysis").Href,
                        "Learn How to Configure"
                    )
                    {
                        Target = "_blank"
                    }
                )
            )
        );
    }

    /// <summary>
    /// Builds a table of projects using the package, one row per project, or a plain message when
    /// the list is empty.
    /// </summary>
    public static void AddProjectContent(Element content, IList<ProjectBuilds_Extended> packageBuilds, string packageTypeName)
    {
        if (packageBuilds.Count == 0)
        {
            content.Controls.Add(new InfoBox(InfoBoxType.None, new P($"There are no active Builds using this {packageTypeName}.")));
            return;
        }

        // One row per project name, keeping the build with the highest ProjectBuild_Id, so builds
        // 5 and 9 of one project show as build 9; projects are then listed by name in descending
        // order.
        var distinctProjectBuilds = packageBuilds
            .GroupBy(r => r.Project_Name)
            .Select(
                g => g
                    .OrderByDescending(r => r.ProjectBuild_Id)
                    .First() // projects could technically have more than one build using a package, so display just the latest one
            )
            .OrderByDescending(r => r.Project_Name);

        var table = new AhTable(new AhTableHeaderRow("Project", "Latest Version", "Issue Status"));
        foreach (var build in distinctProjectBuilds)
        {
            // Status comes from the analysis: never analyzed gives a warning, zero issues or only
            // resolved issues give success, and any unresolved issue gives an error with the
            // unresolved count. For example, IssueCount 4 with Unresolved_Issue_Count 0 shows "4
            // Resolved Issues".
            InfoBlock status;
            if (build.LastAnalyzed_Date == null)
            {
                status = InfoBlock.Warning("Not yet analyzed");
            }
            else
            {
                if (build.IssueCount == 0)
                {
                    status = InfoBlock.Success("No Issues");
                }
                else if (build.Unresolved_Issue_Count == 0)
                {
                    status = InfoBlock.Success($"{build.IssueCount} Resolved Issues");
                }
                else
                {
                    status = InfoBlock.Error($"{build.Unresolved_Issue_Count} Unresolved Issues");
                }
                // Only analyzed statuses are made non-solid; the not-yet-analyzed warning keeps
                // its default look.
                status.Solid = false;
            }

            // For builds whose status code isn't A, the status column shows Release Inactive
            // instead of the analysis result.
            table.AddRow(
                new AhTableRow(
                    new A(ListBuildsPage.BuildUrl(build.Project_Id), build.Project_Name),
                    new A(BuildOverviewPage.BuildUrl(build.ProjectBuild_Id), build.Build_Number),
                    build.BuildStatus_Code == "A" ? status : InfoBlock.None("Release Inactive")
                )
            );
        }

        content.Controls.Add(table);
    }

    /// <summary>
    /// Fills the server usage section, either with an empty state offering a manual-add link or
    /// with a table of host, status, collection time and a delete button per record.
    /// </summary>
    private void addUsageContents(Element content, IList<PackageUsage_Extended> usageData)
    {
        static InfoBlock getStatus(PackageUsage_Extended g)
        {
            if (g.PackageStatus_Code == "I")
                return InfoBlock.Success("Installed " + WUtil.FormatUtcDateTime(g.Installed_Date, DateTimeFormat.Relative));
            else
                return InfoBlock.Info("Removed " + WUtil.FormatUtcDateTime(g.Removed_Date, DateTimeFormat.Relative));
        }

        if (usageData.Count == 0)
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.None,
                    new P(
                        new B($"This {this.Feed.PackageTypeName} is not installed on any known servers or hosts.")
                    ),
                    new P(
                        $"Package Usage allows you to automatically track which servers and hosts this {this.Feed.PackageTypeName} is installed on. ",
                        "See the ",
                        PrivobexDocsLink.PackageUsage("Package Usage"),
                        " documentation to learn more. ",
                        "You can also ",
                        new ModalHyperLink(AddManualUsagePage.BuildUrl(this.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion), "manually add")
                        {
                            UpdateOnClose = content
                        },
                        $" a server or host that this {this.Feed.PackageTypeName} is installed on."
                    )
                )
            );

            return;
        }

        var table = new StyledTable(new StyledTableHeaderRow("Host", "Status", "Collected", ""));
        foreach (var u in usageData)
        {
            var collectedStr = WUtil.FormatUtcDateTime(u.Updated_Date, DateTimeFormat.Relative);

            // The host is a link only when Details_Url passes isWebUrl, otherwise plain text.
            // Records without a PackageContainerScanner_Id have their collected time flagged as
            // Manually Added Record. Each row's delete button calls DeleteUsage with that record's
            // id and refreshes the section afterwards.
            table.Rows.Add(
                new StyledTableRow(
                    isWebUrl(u.Details_Url)
                        ? new A(u.Details_Url, u.Server_Name) { Target = "_blank" }
                        : u.Server_Name,
                    getStatus(u),
                    u.PackageContainerScanner_Id != null
                        ? collectedStr
                        : new InfoBlock(collectedStr)
                        {
                            BlockType = InfoBlockType.Warning,
                            Title = "Manually Added Record"
                        },
                    new SmallDeleteActionButton(
                        ActionHandlerDirective.Create(DeleteUsage, u.PackageUsage_Id),
                        "Are you sure you want to remove this manual record?"
                    )
                    {
                        UpdateOnClose = content
                    }
                )
            );
        }

        content.Controls.Add(table);
    }

    /// <summary>
    /// True only for absolute URLs with the http or https scheme; null, relative values such as
    /// server/page, and other schemes such as ftp give false.
    /// </summary>
    private static bool isWebUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Fills the recent downloads section, subject to the feed's statistics settings and the
    /// viewer's permission.
    /// </summary>
    private void addDownloadsContents(Element content, IList<PackageDownloads> downloads)
    {
        // Statistics are visible to everyone unless RestrictPackageStatistics is set, in which
        // case the user must be able to perform the manage-feed task.
        var canManageFeed = !this.Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.Admin_ManageFeed);

        if (!this.Feed.FeedConfig.PackageStatisticsEnabled || !canManageFeed)
        {
            // Users who may see statistics are told how to enable them; anyone else only learns
            // that viewing is restricted.
            if (canManageFeed)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("Package Downloads Statistics are not enabled on this feed."),
                        new P(
                            "You can enable them on the ",
                            new A(ManageFeedPropertiesPage.BuildUrl(this.FeedId), "manage feed page"),
                            " or learn more about ",
                            PrivobexDocsLink.PackageStatistics("Package Statistics"),
                            " in our documentation."
                        )
                    )
                );
            }
            else
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        $"""Viewing Package Statistics is restricted to users with the {nameof(ProGetSecuredTask.Admin_ManageFeed)} task attribute.""")
                );
            }

            return;
        }

        // An empty list gets a link to add manual records instead of an empty table.
        if (!downloads.Any())
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.None,
                    new P(
                        "This package version has no recorded downloads. ",
                        "You can ",
                        new ModalHyperLink(
                            AddManualDownloadPage.BuildUrl(this.FeedId, this.Package.Id.FullName, this.Package.Version.ToNormalizedUniqueString()),
                            "add manual download records if you'd like to see how the feature works.")
                    )
                )
            );
            return;
        }

        var table = new StyledTable(new StyledTableHeaderRow("Recent Downloads", "User"));
        // At most the ten newest downloads are listed.
        foreach (var d in downloads.OrderByDescending(d => d.Download_Date).Take(10))
        {
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                if (!d.IP_Address.StartsWith("127.0.0.") || (d.IP_Address == "127.0.0.1"))
                {
                    table.Rows.Add(
                        new StyledTableRow(
                            new InfoBlock("Date hidden")
                            {
                                BlockType = InfoBlockType.Error,
                                Title = "Date not displayed on ProGet Free Edition for this IP Address."
                            },
                            new StyledTableCell(
                                new I("«hidden username»"),
                                " at ",
                                new I("«hidden IP»")
                            )
                        )
                    );
                    continue;
                }
            }

            table.Rows.Add(
                new StyledTableRow(
                    WUtil.FormatUtcDateTime(d.Download_Date, DateTimeFormat.Full),
                    d.User_Name + " at " + d.IP_Address
                )
            );
        }

        content.Controls.Add(table);
    }

    /// <summary>
    /// Appends the advanced statistics frame, holding average downloads per day and counts by user
    /// and by user agent, behind the same permission gate as the downloads table.
    /// </summary>
    private void addAdvancedStatisticsContents(Element content, IList<PackageDownloads> downloads)
    {
        var canManageFeed = !this.Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.Admin_ManageFeed);

        if (!this.Feed.FeedConfig.PackageStatisticsEnabled || !canManageFeed)
            return;

        var frame = new TitledContainer("Advanced Package Statistics");
        content.Controls.Add(frame);
        // From here on content is the frame, so every later control, and the refresh target of the
        // delete button, is the frame rather than the main content.
        content = frame;

        var hasFake = false;
        var suppressedCount = 0;
        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            var allCount = downloads.Count;
            downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && (d.IP_Address != "127.0.0.1")).ToList();
            suppressedCount = allCount - downloads.Count;
            hasFake = downloads.Count > 0;

            // When nothing remains, including when there were no downloads at all (0 equals 0), a
            // warning with an add-records link replaces the statistics.
            if (allCount == suppressedCount)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P(new B("No download records available for statistics.")),
                        new P(
                            "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                            "You can ",
                            new ModalHyperLink(
                                AddManualDownloadPage.BuildUrl(this.FeedId, this.Package.GroupAndName, this.Package.Version.ToNormalizedUniqueString()),
                                "add manual download records"),
                            " using these addresses if you'd like to see how the feature works.")
                    )
                );
                return;
            }
        }
        else
        {
            // Outside Free mode every record is used, and hasFake only decides whether the cleanup
            // box below appears.
            hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && (d.IP_Address != "127.0.0.1"));
        }

        // Wraps a value in a warning block giving the used and total record counts. In Free mode,
        // past the early return at least one record remains, so hasFake is true and every value is
        // wrapped; other editions get the value unchanged.
        object? freeWarn(object? s)
        {
            if (!hasFake || !LicensingInformation.IsFreeEditionOrInvalid)
                return s;
            return new InfoBlock(s)
            {
                BlockType = InfoBlockType.Warning,
                Solid = false,
                Title = $"ProGet Free is using only {downloads.Count} / {suppressedCount + downloads.Count} records to generate this information."
            };
        }

        // Averages over the days that have at least one download, so days with none don't lower
        // it: 3 downloads on one day and 1 two days later average 2.0. DefaultIfEmpty supplies a
        // single zero entry, so an empty list gives 0 instead of an exception from Average.
        var averageDownloads = downloads.GroupBy(d => d.Download_Date.Date).Select(g => new { Date = g.Key, Count = g.Count() }).DefaultIfEmpty(new { Date = DateTime.MinValue, Count = 0 }).Average(a => a.Count);
        content.Controls.Add(new InfoBox(InfoBoxType.None, new P(this.PackageName + " v" + this.PackageVersion + " is downloaded ", freeWarn($"{averageDownloads:N1} times per day"), " on average.")));

        var commonUsers = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"));
        // User names are grouped ignoring case, so Admin and admin form one row, sorted by count
        // with the highest first; user agents below are grouped the same way.
        var commonUsersGrouped = downloads.GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase).Select(g => new { UserName = g.Key, Count = g.Count() }).OrderByDescending(a => a.Count);
        foreach (var user in commonUsersGrouped)
            commonUsers.Rows.Add(new StyledTableRow(freeWarn(user.UserName), user.Count));
        content.Controls.Add(commonUsers);

        var commonUserAgents = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"));
        var commonUserAgentsGrouped = downloads.GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase).Select(g => new { UserAgent = g.Key, Count = g.Count() }).OrderByDescending(a => a.Count);
        foreach (var ua in commonUserAgentsGrouped)
            commonUserAgents.Rows.Add(new StyledTableRow(freeWarn(ua.UserAgent), ua.Count));
        content.Controls.Add(commonUserAgents);

        // The cleanup box needs both 127.0.0.x downloads and permission to manage this feed. In
        // Free mode its paragraph reports used versus total records, while other editions see a
        // note that manual records seem to be present.
        if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.Admin_ManageFeed, this.FeedId))
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).") { Visible = !LicensingInformation.IsFreeEditionOrInvalid },
                    new P(
                        new B($"Only {downloads.Count}/{suppressedCount + downloads.Count} download records were used to generate statistics."),
                        "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                        "You can ",
                        new ModalHyperLink(AddManualDownloadPage.BuildUrl(this.FeedId, this.Package.Id.FullName, this.Package.Version.ToNormalizedUniqueString()), "add manual download records"),
                        " using these addresses if you'd like to see how the feature works.")
                    { Visible = LicensingInformation.IsFreeEditionOrInvalid },
                    new ActionButtonContainer(
                        new ActionButtonLink(
                            ActionHandlerDirective.Create(DeleteManualRecords, this.Feed.FeedName, this.Package.Id.FullName, this.Package.Version.ToNormalizedUniqueString()),
                            "Delete 127.0.0.x Records")
                        {
                            UpdateOnClose = content
                        }
                    )
                )
            );
        }
    }

    /// <summary>
    /// Ajax endpoint behind the Delete 127.0.0.x Records button; it requires the manage-feed task
    /// and passes the feed name, package id and version text to
    /// PackageDownloads_DeleteFakeDownloads.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
    private static void DeleteManualRecords(string Feed_Name, string Package_Id, string Version_Text)
    {
        Data.DB.PackageDownloads_DeleteFakeDownloads(Feed_Name, Package_Id, Version_Text);
    }

    /// <summary>
    /// Ajax endpoint behind each usage row's delete button; it requires the manage-feed task and
    /// removes the usage record with the given PackageUsage_Id.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
    private static void DeleteUsage(int id)
    {
        Data.DB.PackageUsage_DeleteUsage(id);
    }

    /// <summary>
    /// Adds this page's own stylesheet.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/packages/packageusagepage.cs.css"));
    }
}
