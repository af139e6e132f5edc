using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions
{
    /// <summary>
    /// The page answers the "usage" package URL and requires the PackageVersions_View task.
    /// </summary>
    [PackagePageUrl("usage")]
    [SecuredTaskRequired(ProGetSecuredTask.PackageVersions_View)]
    internal class ListPackageVersionsUsagePage : ListPackageVersionsPageBase
    {
        protected override string WhiteLabelClasses => "versions-usage";

        /// <summary>
        /// Delegates to the base helper, using this page type to pick the "usage" route.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string group, string name) => BuildPackageVersionsUrl<ListPackageVersionsUsagePage>(feedId, group, name);

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            // Base resources are added first, then the action hyperlink script this page also
            // needs.
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
        }

        protected override async Task AddContentControlsAsync(ContentContainer mainContent)
        {
            this.Title = this.PackageName + " Usage & Statistics";

            var split = new TwoColumnContainer();
            mainContent.Controls.Add(split);

            // Downloads go to the right column by default; the variable is typed Element so it can
            // be switched to the full-width main content when usage records are off.
            var consumersContainer = split.Left;
            Element downloadsContainer = split.Right;
            // Used only for the partial-render registration at the end, next to the downloads
            // container.
            var advancedStatsContainer = mainContent;

            if (this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.UsageRecords))
            {
                // Loads every build that references this package, converting the feed type name to
                // the package-URL type; the three trailing arguments are passed as null.
                var builds = await DB.Projects_GetBuildsByPackageAsync(FeedTypes.ToPUrlPackageType(this.PackageFeed.Data.FeedType_Name), this.PackageGroup, this.PackageName, null, null, null);
                // Only builds whose status code is "A" count as releases for the project-usage
                // table.
                var releases = builds.Where(r => r.BuildStatus_Code == "A").ToList();
                // Dev feed types always get the section, even with no releases, so the SCA
                // introduction can appear.
                if (releases.Count > 0 || this.PackageFeed.TypeInfo.IsDevFeedType)
                {
                    var projectUsage = new TitledContainer(new TitledContainerHeading("Usage in Projects"));
                    consumersContainer.Controls.Add(projectUsage);

                    // The project list is only queried when there are no releases, because &&
                    // short-circuits; with no releases and no projects at all, introductory
                    // content replaces an empty table.
                    if (releases.Count == 0 && (await DB.Projects_GetProjectsAsync()).Count == 0)
                    {
                        PackageUsagePage.AddAboutScaContent(projectUsage);
                    }
                    else
                    {
                        PackageUsagePage.AddProjectContent(projectUsage, releases, this.PackageFeed.TypeInfo.PackageTypeName);
                    }
                }
            }
            else
            {
                // Without usage records the downloads box takes the full width; the split stays on
                // the page but nothing is added to its left side.
                downloadsContainer = mainContent;
            }

            // Download records are keyed by "group/name", e.g. group "acme" and name "tools" give
            // "acme/tools"; a null, empty or whitespace group gives just the name.
            var pName = string.IsNullOrWhiteSpace(this.PackageGroup) ? this.PackageName : this.PackageGroup + "/" + this.PackageName;
            var downloads = await DB.PackageDownloads_GetDownloadsAsync(this.FeedData.Feed_Name, pName, null, null);
            var info = new TitledContainer(new TitledContainerHeading(this.PackageFeed.TypeInfo.PackageTypeName + " Downloads"));
            downloadsContainer.Controls.Add(info);
            // Both calls add into the same titled box, so the advanced statistics appear nested
            // inside the downloads box, under the recent downloads.
            this.addDownloadsContents(info, downloads);
            this.addAdvancedStatisticsContents(info, downloads);

            // Registers the downloads container and the main content for partial rendering.
            this.HeadContent.Add(new PartialRenderSetRegistration(downloadsContainer, advancedStatsContainer));
        }

        /// <summary>
        /// Shows either an explanation of why statistics are unavailable, an empty-state note, or a
        /// table of the ten most recent downloads.
        /// </summary>
        private void addDownloadsContents(Element content, IList<Data.Tables.PackageDownloads> downloads)
        {
            // Viewing is allowed unless the feed restricts statistics and the user lacks the
            // global PackageFeeds_Manage task.
            bool canViewStats = !this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted)
                || UserContext.Current.CanPerformTask(ProGetSecuredTask.PackageFeeds_Manage);

            // Either the feature is off or the user may not view it; the nested check picks which
            // message to show.
            if (!this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !canViewStats)
            {
                // Users who could view the statistics are told the feature is disabled and where
                // to turn it on; others only learn that access is restricted.
                if (canViewStats)
                {
                    content.Controls.Add(
                        new InfoBox(
                            InfoBoxType.Info,
                            new P(this.PackageFeed.TypeInfo.PackageTypeName + " Downloads Statistics are not enabled on this feed."),
                            new P("You can enable them on the ", new A(ManageFeedPropertiesPage.BuildUrl(this.PackageFeed.FeedId), "manage feed page"), " or learn more about ", PrivobexDocsLink.PackageStatistics("Package Statistics"), " in our documentation.")
                        )
                    );
                }
                else
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Info, "Viewing " + this.PackageFeed.TypeInfo.PackageTypeName + " Statistics is restricted to users with the Admin_ManageFeed task attribute."));
                }
            }
            else
            {
                // Statistics are enabled and viewable but the list is empty.
                if (!downloads.Any())
                {
                    content.Controls.Add(
                        new InfoBox(InfoBoxType.Default,
                            new P("This " + this.PackageFeed.TypeInfo.PackageTypeName.ToLower() + " has no recorded downloads. ",
                            "You can add manual download records from the " + this.PackageFeed.TypeInfo.PackageTypeName.ToLower() + "'s version page if you'd like to see how the feature works.")
                        )
                    );
                }
                else
                {
                    var downloadsTable = new StyledTable(
                        new StyledTableHeaderRow("Recent Downloads", "Version", "User")
                    );

                    // Newest first, capped at ten rows regardless of how many records exist.
                    foreach (var d in downloads.OrderByDescending(d => d.Download_Date).Take(10))
                    {
                        var versionId = new PackageVersionId(new PackageNameId(this.PackageFeed.FeedType, this.PackageName, this.PackageGroup), d.Version_Text);
                        if (LicensingInformation.IsFreeEditionOrInvalid && (!d.IP_Address.StartsWith("127.0.0.") || d.IP_Address == "127.0.0.1"))
                        {
                            downloadsTable.Rows.Add(
                                new StyledTableRow(
                                    new InfoBlock("Date hidden")
                                    {
                                        BlockType = InfoBlockType.Dull,
                                        Title = "Date not displayed on ProGet Free Edition for this IP Address."
                                    },
                                    new A(PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, versionId), d.Version_Text),
                                    new StyledTableCell(new I("«hidden username»"), " at ", new I("«hidden IP»"))
                                )
                            );
                        }
                        else
                        {
                            // Licensed editions, or allowed loopback rows, show the full UTC date,
                            // user name and IP address.
                            downloadsTable.Rows.Add(
                                new StyledTableRow(
                                    WUtil.FormatUtcDateTime(d.Download_Date, DateTimeFormat.Full),
                                    new A(PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, versionId), d.Version_Text),
                                    d.User_Name + " at " + d.IP_Address
                                )
                            );
                        }
                    }

                    content.Controls.Add(downloadsTable);
                }
            }
        }

        /// <summary>
        /// Adds the per-day average and most-common tables for users, user agents and versions,
        /// using only records the license permits.
        /// </summary>
        private void addAdvancedStatisticsContents(Element content, IList<Data.Tables.PackageDownloads> downloads)
        {
            bool canViewStats = !this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted)
                || UserContext.Current.CanPerformTask(ProGetSecuredTask.PackageFeeds_Manage);

            // Same gate as addDownloadsContents, but it returns silently because that method
            // already explained why.
            if (!this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !canViewStats)
                return;

            var info = new TitledContainer("Advanced Package Statistics");
            content.Controls.Add(info);
            // Rebinding content makes every later control land inside the new "Advanced Package
            // Statistics" box.
            content = info;

            int suppressedCount = 0;
            bool hasFake = false;
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                var r = downloads.Count;
                // Keeps only the allowed loopback records, e.g. 12 records with 3 from 127.0.0.x
                // (not .1) leave 3 in downloads and a suppressedCount of 9.
                downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1").ToList();
                suppressedCount = r - downloads.Count;
                hasFake = downloads.Count > 0;
                // Also true for an empty list (0 == 0), so the free edition shows this warning and
                // stops instead of rendering empty tables.
                if (r == suppressedCount)
                {
                    content.Controls.Add(
                        new InfoBox(InfoBoxType.Warning,
                            new P(new B("No download records available for statistics.")),
                            new P(
                                "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                                "You can add manual download records from the " + this.PackageFeed.TypeInfo.PackageTypeName.ToLower() + "'s version page using these addresses if you'd like to see how the feature works."
                            )
                        )
                    );
                    return;
                }
            }
            else
            {
                // Licensed editions keep every record and only note whether any manual loopback
                // records are present.
                hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1");
            }

            // On the free edition hasFake is always true by this point, because the early return
            // handles an empty filtered list; so every value is wrapped in an info block whose
            // tooltip gives the used/total record count. On licensed editions values pass through
            // unchanged.
            object freeWarn(object z)
            {
                if (hasFake && LicensingInformation.IsFreeEditionOrInvalid)
                {
                    return new InfoBlock(z)
                    {
                        BlockType = InfoBlockType.Info,
                        Solid = false,
                        Title = $"ProGet Free is using only {downloads.Count} / {suppressedCount + downloads.Count} records to generate this information."
                    };
                }

                return z;
            }

            // Averages over the days that have at least one download, not over the calendar span:
            // 3 downloads on one day and 1 on another gives 2.0. DefaultIfEmpty turns an empty
            // list into 0 instead of letting Average throw.
            var average = downloads
                .GroupBy(d => d.Download_Date.Date)
                .Select(g => new { Date = g.Key, Count = g.Count() })
                .DefaultIfEmpty(new { Date = DateTime.MinValue, Count = 0 })
                .Average(a => a.Count);

            content.Controls.Add(
                new InfoBox(InfoBoxType.Default,
                    new P(
                        this.PackageName + " is downloaded ",
                        freeWarn($"{average:N1} times per day"),
                        " on average."
                    )
                )
            );

            var mostCommonUsersList = new StyledTable(
                new StyledTableHeaderRow("Most Common Users", "Count")
            )
            {
                Class = "most-common-table"
            };
            // User names are grouped case-insensitively, so "Admin" and "admin" count together,
            // and the key keeps the first casing seen. Ties keep their first-appearance order
            // because OrderByDescending is stable.
            var mostCommonUsers = downloads
                .GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { UserName = g.Key, Count = g.Count() })
                .OrderByDescending(a => a.Count);
            foreach (var userGroup in mostCommonUsers)
            {
                mostCommonUsersList.Rows.Add(
                    new StyledTableRow(
                        freeWarn(userGroup.UserName),
                        userGroup.Count
                    )
                );
            }
            content.Controls.Add(mostCommonUsersList);

            var mostCommonUserAgentsList = new StyledTable(
                new StyledTableHeaderRow("Most Common User Agents", "Count")
            )
            {
                Class = "most-common-table"
            };
            // Grouped the same way as users, with case-insensitive user-agent names.
            var mostCommonUserAgents = downloads
                .GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { UserAgent = g.Key, Count = g.Count() })
                .OrderByDescending(a => a.Count);
            foreach (var userGroup in mostCommonUserAgents)
            {
                mostCommonUserAgentsList.Rows.Add(
                    new StyledTableRow(
                        freeWarn(userGroup.UserAgent),
                        userGroup.Count
                    )
                );
            }
            content.Controls.Add(mostCommonUserAgentsList);

            var mostDownloadedVersions = new StyledTable(
                new StyledTableHeaderRow("Most Common Downloaded Versions", "Count")
            )
            {
                Class = "most-common-table"
            };
            // Versions use the default comparer, so version text that differs only in case is
            // counted separately.
            var mostCommonVersions = downloads
                .GroupBy(d => d.Version_Text)
                .Select(g => new { Version = g.Key, Count = g.Count() })
                .OrderByDescending(a => a.Count);
            foreach (var versionGroup in mostCommonVersions)
            {
                // Each version links to its overview page, built from the same feed type, name and
                // group as the recent-downloads table.
                mostDownloadedVersions.Rows.Add(
                    new StyledTableRow(
                        freeWarn(
                            new A(
                                PackageOverviewPage.BuildUrl(
                                    this.PackageFeed.FeedId,
                                    new PackageVersionId(
                                        new PackageNameId(
                                            this.PackageFeed.FeedType,
                                            this.PackageName,
                                            this.PackageGroup
                                        ),
                                        versionGroup.Version
                                    )
                                ),
                                versionGroup.Version.ToString()
                            )
                        ),
                        versionGroup.Count
                    )
                );
            }
            content.Controls.Add(mostDownloadedVersions);

            // The warning shows only to users who can manage this specific feed. Its two
            // paragraphs are toggled by edition: licensed editions flag manual loopback records,
            // while the free edition explains the used/total count.
            if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.PackageFeeds_Manage, this.PackageFeed.FeedId))
            {
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Warning,
                        new P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).")
                        {
                            Visible = !LicensingInformation.IsFreeEditionOrInvalid
                        },
                        new P(
                            new B($"Only {downloads.Count}/{suppressedCount + downloads.Count} download records were used to generate statistics."),
                            "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                            "You can add manual download records from the " + this.PackageFeed.TypeInfo.PackageTypeName.ToLower() + "'s version page using these addresses if you'd like to see how the feature works."
                        )
                        {
                            Visible = LicensingInformation.IsFreeEditionOrInvalid
                        }
                    )
                );
            }
        }

        protected override void AddSideBySideResources()
        {
            // The page's stylesheet is loaded from the path that sits next to this page's source.
            this.IncludeClientResource(new StylesheetResource("/pages/packages/versions/listpackageversionsusagepage.cs.css"));
        }
    }
}
