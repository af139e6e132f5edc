/*
 * Builds the usage and statistics page for one package. It lists the projects that use the package
 * and the hosts it is installed on, and it shows download history and aggregate download
 * statistics. AddContentControlsAsync reads each data set and hands it to a private helper that
 * appends controls to a container. The project and host sections appear only when the feed has
 * usage records enabled, and download data is fetched once and shared by the recent-downloads
 * table and the advanced statistics. Both download sections honour the feed's statistics settings,
 * and on the free edition or an invalid licence they hide or filter records by IP address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions;

/// <summary>
/// The package page is reached under the "usage" segment, and viewing it requires the ViewPackages
/// task.
/// </summary>
[PackagePageUrl("usage")]
[SecuredTaskRequired(ProGetSecuredTask.ViewPackages)]
internal class ListPackageVersionsUsagePage : ListPackageVersionsPageBase
{
    protected override string WhiteLabelClasses => "versions-usage";

    /// <summary>
    /// Produces this page's URL for a package through the shared versions-page URL builder, so
    /// callers elsewhere can link here without knowing the route.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string group, string name) => BuildPackageVersionsUrl<ListPackageVersionsUsagePage>(feedId, group, name);

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        // Adds the action-hyperlink client resource on top of whatever the base page already
        // includes.
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }
    protected override async Task AddContentControlsAsync(ContentContainer mainContent)
    {
        this.Title = this.PackageName + " Usage & Statistics";

        var tctContainer = new TwoColumnContainer();
        mainContent.Controls.Add(tctContainer);

        // Consumers and host usage both go to the left column and stack in the order they are
        // added; downloads take the right column unless usage records are off.
        var consumersContainer = tctContainer.Left;
        var usageContainer = tctContainer.Left;
        var downloadsContainer = tctContainer.Right;
        var advancedStatsContainer = mainContent;

        if (this.Feed.FeedConfig.UsageRecordsEnabled)
        {
            // Builds for this package are looked up by feed type, group and name, not by feed id.
            // Only those with status code "A" count as releases below.
            var builds = await DB.Projects_GetBuildsByPackageAsync(this.Feed.FeedTypeName, this.PackageGroup, this.PackageName);
            var releases = builds.Where(r => r.BuildStatus_Code == "A").ToList();
            // Dev feed types show the project section even with no matching releases, so the about
            // or empty state can be displayed.
            if (releases.Count > 0 || this.Feed.IsDevFeedType)
            {
                consumersContainer.Controls.Add(new TitledContainer(new TitledContainerHeading("Usage in Projects")));

                // The SCA introduction appears only when there are no releases and also no
                // projects at all. If projects exist but none uses this package, AddProjectContent
                // still gets the empty release list.
                bool isempty = releases.Count == 0;
                if (isempty)
                {
                    var allProjects = await DB.Projects_GetProjectsAsync();
                    isempty = allProjects.Count == 0;
                }

                if (isempty)
                {
                    PackageUsagePage.AddAboutScaContent(consumersContainer);
                }
                else
                {
                    PackageUsagePage.AddProjectContent(consumersContainer, releases, this.Feed.PackageTypeName);
                }
            }

            // Usage rows are keyed by the feed's own package-name id (type, group, name), which is
            // resolved from the browsable group and name first.
            var pnInfo = this.Feed.GetPackageNameId(new BrowsablePackageId(this.PackageGroup, this.PackageName));
            var usage = await DB.PackageUsage_GetUsageAsync(this.Feed.FeedId, pnInfo.Type, pnInfo.Group, pnInfo.Name);
            if (usage.Count > 0)
            {
                usageContainer.Controls.Add(new TitledContainer(new TitledContainerHeading("Package Usage")));
                this.addUsageContents(usageContainer, usage);
            }
        }
        else
        {
            // don't worry about usage, so the downloads can be on the left-side
            downloadsContainer = mainContent;
        }

        // One download list feeds both the recent-downloads table and the advanced statistics, so
        // the records are read only once.
        var downloads = await this.Feed.GetPackageDownloadsAsync(this.PackageGroup, this.PackageName, null, null);

        downloadsContainer.Controls.Add(new TitledContainer(new TitledContainerHeading($"{this.Feed.PackageTypeName} Downloads")));
        this.addDownloadsContents(downloadsContainer, downloads);
        this.addAdvancedStatisticsContents(advancedStatsContainer, downloads);

        this.HeadContent.Add(new PartialRenderSetRegistration(downloadsContainer, advancedStatsContainer));
    }

    private void addUsageContents(Element content, IList<PackageUsage_Extended> usageData)
    {
        // Status code "I" shows a green "Installed" badge with the relative install time. Every
        // other code is shown as removed, with the relative removal time.
        static InfoBlock getStatus(PackageUsage_Extended u)
        {
            if (u.PackageStatus_Code == "I")
                return InfoBlock.Success("Installed " + WUtil.FormatUtcDateTime(u.Installed_Date, DateTimeFormat.Relative));
            else
                return InfoBlock.Info("Removed " + WUtil.FormatUtcDateTime(u.Removed_Date, DateTimeFormat.Relative));
        }

        // An empty list gets an explanatory note and no table.
        if (usageData.Count == 0)
        {
            content.Controls.Add(new InfoBox(InfoBoxType.Note, new P(new B($"This {this.Feed.PackageTypeName} is not installed on any known servers or hosts.")), new P($"Package Usage allows you to automatically track which servers and hosts this {this.Feed.PackageTypeName} is installed on. See the ", PrivobexDocsLink.PackageUsage("Package Usage")," documentation to learn more. ", $"You can also manually add a server or host that this {this.Feed.PackageTypeName} is installed on from the {this.Feed.PackageTypeName.ToLower()}'s version page.")));
            return;
        }

        var table = new StyledTable(new StyledTableHeaderRow("Version", "Host", "Status", "Collected"));

        foreach (var rec in usageData)
        {
            // The "Collected" cell uses the record's Updated_Date as a relative time.
            var collected = WUtil.FormatUtcDateTime(rec.Updated_Date, DateTimeFormat.Relative);

            table.Rows.Add(new StyledTableRow(
                new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, new(this.PackageGroup, this.PackageName, this.Feed.ParseVersion(rec.Package_Version)))) { Text = rec.Package_Version },
                string.IsNullOrEmpty(rec.Details_Url)  ? rec.Server_Name : new A(rec.Details_Url, rec.Server_Name) { Target = "_blank" },
                getStatus(rec),
                rec.PackageContainerScanner_Id != null  ? collected : new InfoBlock(collected) { BlockType = InfoBlockType.Warning, Title = "Manually Added Record" }
                ));
        }

        content.Controls.Add(table);
    }

    private void addDownloadsContents(Element content, IList<PackageDownloads> downloads)
    {
        // Statistics are visible to everyone unless the feed restricts them, in which case the
        // ManageFeed task is required.
        bool canViewStatistics = !this.Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageFeed);

        if (!this.Feed.FeedConfig.PackageStatisticsEnabled || !canViewStatistics)
        {
            // A user allowed to see statistics gets a pointer to enable them; a user who is not
            // allowed gets only the restriction notice, whether or not statistics are enabled.
            if (canViewStatistics)
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Info,
                    new P(this.Feed.PackageTypeName + " Downloads Statistics are not enabled on this feed."),
                    new P("You can enable them on the ", new A(ManageFeedPropertiesPage.BuildUrl(this.Feed.FeedId)) { Text = "manage feed page" }, " or learn more about ", PrivobexDocsLink.PackageStatistics("Package Statistics"), " in our documentation.")
                    ));
            }
            else
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Info, "Viewing " + this.Feed.PackageTypeName + " Statistics is restricted to users with the Admin_ManageFeed task attribute."));
            }
            return;
        }
        
        if (!downloads.Any())
        {
            content.Controls.Add(new InfoBox(InfoBoxType.Note, new P(
                "This " + this.Feed.PackageTypeName.ToLower() + " has no recorded downloads. ",
                "You can add manual download records from the " + this.Feed.PackageTypeName.ToLower() + "'s version page if you'd like to see how the feature works."
                )));
            return;
        }

        var table = new StyledTable(new StyledTableHeaderRow("Recent Downloads", "Version", "User"));
        // Only the 10 most recent downloads are listed, newest first.
        foreach (var d in downloads.OrderByDescending(d => d.Download_Date).Take(10))
        {
            if (LicensingInformation.IsFreeEditionOrInvalid && (!d.IP_Address.StartsWith("127.0.0.") || d.IP_Address == "127.0.0.1")) 
            {
                table.Rows.Add(new StyledTableRow(
                    new InfoBlock("Date hidden")
                    {
                        BlockType = InfoBlockType.NoData,
                        Title = "Date not displayed on ProGet Free Edition for this IP Address."
                    },
                    new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, new(this.PackageGroup, this.PackageName, this.Feed.ParseVersion(d.Version_Text)))) { Text = d.Version_Text },
                    new StyledTableCell(new I("«hidden username»"), " at ", new I("«hidden IP»"))
                    ));
            }
            else
            {
                table.Rows.Add(new StyledTableRow(
                    WUtil.FormatUtcDateTime(d.Download_Date, DateTimeFormat.Full),
                    new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, new(this.PackageGroup, this.PackageName, this.Feed.ParseVersion(d.Version_Text)))) { Text = d.Version_Text },
                    d.User_Name + " at " + d.IP_Address));
            }
        }

        content.Controls.Add(table);
    }

    private void addAdvancedStatisticsContents(Element content, IList<PackageDownloads> downloads)
    {
        bool hasFake = false;
        int suppressedCount = 0;

        // Wraps a statistic in a warning block whose tooltip gives how many records were used, but
        // only when filtered records exist and the licence is free or invalid. It reads hasFake,
        // suppressedCount and the reassigned downloads at call time, so it must be called only
        // after the filtering below.
        object UnhideForPaidOnly(object content)
        {
            if (!hasFake || !LicensingInformation.IsFreeEditionOrInvalid)
                return content;

            return new InfoBlock(content)
            {
                BlockType = InfoBlockType.Warning,
                Solid = false,
                Title = $"ProGet Free is using only {downloads.Count} / {suppressedCount + downloads.Count} records to generate this information.",
            };
        }

        PackageVersion FeedVersion(PackageDownloads d) => this.Feed.ParseVersion(d.Version_Text);

        bool canViewStatistics = !this.Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageFeed);
        // This uses the same visibility rule as the downloads table. When it is hidden, no
        // advanced section is added at all.
        if (!this.Feed.FeedConfig.PackageStatisticsEnabled || !canViewStatistics)
            return;

        var n = new TitledContainer("Advanced Package Statistics");

        content.Controls.Add(n);
        // From here on, every control goes inside the "Advanced Package Statistics" container
        // instead of the outer content.
        content = n;

        hasFake = false;
        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            var orig = downloads.Count;
            // Free or invalid licences aggregate only 127.0.0.x records other than 127.0.0.1. For
            // example, 10 records with 4 matching leave downloads at 4 and suppressedCount at 6,
            // and the tooltip reads "4 / 10".
            downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1") .ToList();
            suppressedCount = orig - downloads.Count;

            hasFake = downloads.Count > 0;

            // If every record was filtered out, a warning replaces the statistics. Past this point
            // on the free path, hasFake is therefore always true and every figure is wrapped.
            if (orig == suppressedCount)
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Warning, 
                    new P(new B("No download records available for statistics.")),
                    new P("ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ", "You can add manual download records from the " + this.Feed.PackageTypeName.ToLower() + "'s version page using these addresses if you'd like to see how the feature works.")
                    ));
                return;
            }
        }
        else
        {
            // On paid licences nothing is filtered; hasFake only decides whether admins see the
            // manual-record notice at the end.
            hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1");
        }

        // averages
        var avg = downloads.GroupBy(d => d.Download_Date.Date).Select(g => new { Date = g.Key, Count = g.Count() }).DefaultIfEmpty(new { Date = DateTime.MinValue, Count = 0 }).Average(a => a.Count);
        content.Controls.Add(new InfoBox(InfoBoxType.Note, new P(PackageName + " is downloaded ", UnhideForPaidOnly($"{avg:N1} times per day"), " on average.")));

        // table of users
        var userCounts = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count")) { Class = "most-common-table" };
        // User names are grouped case-insensitively, so "Admin" and "admin" count together. The
        // key shown is the spelling of the first record in the group.
        foreach (var user in downloads.GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase).Select(g => new { UserName = g.Key, Count = g.Count() }).OrderByDescending(a => a.Count))
            userCounts.Rows.Add(new StyledTableRow(UnhideForPaidOnly(user.UserName), user.Count));
        content.Controls.Add(userCounts);

        // user agents
        var userAgents = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count")) { Class = "most-common-table" };
        // User agents are grouped case-insensitively and ordered by count, the same way as users.
        foreach (var ua in downloads.GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase).Select(g => new { UserAgent = g.Key, Count = g.Count() }).OrderByDescending(a => a.Count))
            userAgents.Rows.Add(new StyledTableRow(UnhideForPaidOnly(ua.UserAgent), ua.Count));
        content.Controls.Add(userAgents);

        // versions
        var versions = new StyledTable(new StyledTableHeaderRow("Most Common Downloaded Versions", "Count")) { Class = "most-common-table" };
        // Versions are grouped by the feed's parsed version, not the raw text, and each row links
        // to that version's overview page.
        foreach (var version in downloads.GroupBy(FeedVersion).Select(g => new { Version = g.Key, Count = g.Count() }).OrderByDescending(a => a.Count))
            versions.Rows.Add(new StyledTableRow(UnhideForPaidOnly(new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, new(this.PackageGroup, this.PackageName, version.Version))) { Text = version.Version.ToString() }), version.Count));
        content.Controls.Add(versions);

        // Only users who can manage this feed see the notice. The first paragraph shows on paid
        // licences and the second, with the used/total count, on free or invalid ones.
        if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageFeed, this.Feed.FeedId))
            content.Controls.Add(new InfoBox(InfoBoxType.Warning,
                new P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).") { Visible = !LicensingInformation.IsFreeEditionOrInvalid },
                new P(new B($"Only {downloads.Count}/{suppressedCount + downloads.Count} download records were used to generate statistics."), "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ", "You can add manual download records from the " + this.Feed.PackageTypeName.ToLower() + "'s version page using these addresses if you'd like to see how the feature works.") { Visible = LicensingInformation.IsFreeEditionOrInvalid }));
    }

    protected override void AddSideBySideResources()
    {
        // Loads the stylesheet that sits beside this page, which styles the "most-common-table"
        // tables and the "versions-usage" class.
        this.IncludeClientResource(new StylesheetResource("/pages/packages/versions/listpackageversionsusagepage.cs.css"));
    }


    /// <summary>
    /// Gives the same status badge as the local getStatus in addUsageContents: "Installed" for code
    /// "I", otherwise "Removed", each with a relative time. Being static, it can be used outside
    /// this page.
    /// </summary>
    internal static InfoBlock GetUsageStatus(PackageUsage_Extended u)
    {
        if (u.PackageStatus_Code == "I")
            return InfoBlock.Success("Installed " + WUtil.FormatUtcDateTime(u.Installed_Date, DateTimeFormat.Relative));
        else
            return InfoBlock.Info("Removed " + WUtil.FormatUtcDateTime(u.Removed_Date, DateTimeFormat.Relative));
    }
}
