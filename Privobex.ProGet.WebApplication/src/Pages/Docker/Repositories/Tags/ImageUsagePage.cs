using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using static Privobex.AH;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

/// <summary>
/// Served under the tag's "usage" path and needs ViewFeeds; Image, Tag, Feed, FeedId and
/// RepositoryName describe the tag being viewed and are read here but not declared in this class.
/// </summary>
[DockerPageUrl("usage")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeeds)]
internal sealed class ImageUsagePage : DockerTagPageBase
{
    /// <summary>
    /// Marks the Usage tab as selected in the shared repository header.
    /// </summary>
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Usage;

    /// <summary>
    /// Builds the URL through the shared tag URL builder so the feed, repository and tag are
    /// encoded the same way as on the other tag pages.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => BuildTagUrl<ImageUsagePage>(feedId, repositoryName, tag);

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();

        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }
    /// <summary>
    /// Builds four sections in order: container usage, deployments, downloads and advanced
    /// statistics, all added to the same content container.
    /// </summary>
    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = $"{this.Image.Repository_Name}:{this.Tag} Usage";

        // Usage is looked up under both the config blob digest and the image digest, and the
        // results are appended without merging, so the table lists rows from both lookups.
        var usage = (await DB.ContainerUsage_GetUsageAsync(this.FeedId, Image.ContainerConfigBlob_Digest))
            .Concat(await DB.ContainerUsage_GetUsageAsync(this.FeedId, Image.Image_Digest))
            .ToList();

        var usageTable = new StyledTable(new StyledTableHeaderRow(new[] { "Host", "Container", "Created", "Status" }));

        foreach (var u in usage)
        {
            // The status code is parsed case-insensitively into ContainerState to pick a color, so
            // "running" gives Success and "restarting" gives Error; a code that does not parse, or
            // a state not listed, falls back to Information while the raw code still appears in
            // the text.
            usageTable.Rows.Add(
                new StyledTableRow(
                    u.Server_Name,
                    u.Container_Name,
                    WUtil.FormatUtcDateTime(u.Created_Date, DateTimeFormat.Relative),
                    new InfoBlock($"{u.ContainerStatus_Code} as of {WUtil.FormatUtcDateTime(u.Updated_Date, DateTimeFormat.Relative)}")
                    {
                        BlockType = Enum.TryParse<ContainerState>(u.ContainerStatus_Code, true, out var state) ? state switch
                        {
                            ContainerState.Running => InfoBlockType.Success,
                            ContainerState.Paused => InfoBlockType.Ready,
                            ContainerState.Restarting => InfoBlockType.Error,
                            ContainerState.Dead => InfoBlockType.Secondary,
                            ContainerState.Created => InfoBlockType.Information,
                            ContainerState.Removing => InfoBlockType.Warning,
                            _ => InfoBlockType.Information,
                        } : InfoBlockType.Information
                    }
                )
            );
        }

        // With no usage rows, a single placeholder cell spans all four header columns so the table
        // keeps its shape.
        if (usage.Count == 0)
        {
            usageTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell("There is no usage information for this container image.")
                    {
                        ColumnSpan = 4
                    }
                )
            );
        }

        content.Controls.Add(
            new TitledContainer("Image Usage", usageTable)
        );

        // Splits the repository name at its last slash, e.g. "team/app" gives packageName "team"
        // and manifestName "app".
        var (packageName, manifestName) = ParseTag(RepositoryName);

        // Deployments are first read under the full repository name with no package name.
        var deployments = DB.Packages_GetPackageDeployments(FeedId, RepositoryName, null, Tag).AsEnumerable();
        // The second lookup runs only when the name has a prefix, e.g. "team/app" also queries
        // manifest "app" with package "team"; for a plain "app" the names match and it is skipped.
        if (RepositoryName != manifestName && !string.IsNullOrEmpty(packageName))
        {
            //the way this was saved used to be inconsistent, so we need to check both names
            deployments = deployments.Concat(DB.Packages_GetPackageDeployments(FeedId, manifestName, packageName, Tag));
        }

        // The table starts with an empty row collection; rows are added by AddRow below.
        var deploymentsTable = new AhTable(
            new AhTableHeaderRow("Host", "Name", "Url", "Deployed", "Description", "User"),
            [] //rows are added after populating table
        );

        // Shows at most the 20 newest deployments from both lookups, newest first.
        var recent = deployments
            .OrderByDescending(o => o.Deployment_Date).Take(20);

        foreach (var p in recent)
        {
            // Each cell has a fallback: a missing target shows an italic "unknown", a missing
            // application name shows the repository name, a missing URL shows "-", and the
            // description is rendered as Markdown.
            deploymentsTable.AddRow(
                new AhTableRow(
                    (object)p.DeploymentTarget_Name ?? new I("unknown"),
                    p.Application_Name ?? RepositoryName,
                    p.Url_Text != null ? new A(p.Url_Text, p.Url_Text) : "-",
                    WUtil.FormatUtcDateTime(p.Deployment_Date, DateTimeFormat.Relative),
                    new MarkdownTextElement(p.Description_Text ?? "-"),
                    p.DeployedBy_User_Name ?? ""
                )
            );
        }

        // Counts every deployment from both lookups, not only the 20 shown; with none, one
        // placeholder cell spans all six columns.
        if (deployments.Count() == 0)
        {
            deploymentsTable.AddRow(
                new AhTableRow(
                    new AhTableCell("There is no deployment information for this container image.")
                    {
                        ColumnSpan = 6
                    }
                )
            );
        }

        content.Controls.Add(
            new TitledContainer(
                "Image Deployments",
                deploymentsTable
            )
        );

        // Both names refer to the same content element; separate names let the modal link's
        // refresh target and the partial-render registration name each section.
        var downloadsContainer = content;
        var advancedStatsContainer = content;

        // add downloads
        List<PackageDownloads> packageDownloads = (await Feed.GetPackageDownloadsAsync(tag: Tag, packageName: RepositoryName)).ToList();
        // Downloads are gathered under the tag name and the image digest, e.g. viewing "latest"
        // includes records stored under its digest as well.
        packageDownloads.AddRange(await Feed.GetPackageDownloadsAsync(tag: Image.Image_Digest, packageName: RepositoryName));
        // For local images, downloads of every other tag pointing to the same digest are added
        // too: if "latest" and "1.2" share a digest, viewing "latest" also counts "1.2"; the
        // current tag is excluded by a case-insensitive name match so it is not read twice.
        if (!Image.IsRemote)
        {
            var otherImageDigests = (await Feed.GetRepositoryTagsAsync(RepositoryName, false))
                .Where(tag => !string.Equals(tag.Tag_Name, Tag, StringComparison.OrdinalIgnoreCase))
                .Where(tag => tag.Image_Digest == Image.Image_Digest)
                .Select(tag => tag.Tag_Name)
                .ToList();
            if (otherImageDigests.Count > 0)
            {
                foreach (var tag in otherImageDigests)
                    packageDownloads.AddRange(await Feed.GetPackageDownloadsAsync(tag: tag, packageName: RepositoryName));
            }
        }

        // The section heading carries the "add record" modal link, which refreshes the downloads
        // container when the modal closes.
        downloadsContainer.Controls.Add(
              new TitledContainer(
                  new TitledContainerHeading(
                      $"{Feed.PackageTypeName} Downloads",
                      new ModalHyperLink(
                          AddImageManualDownloadPage.BuildUrl((FeedId)Feed.FeedId, RepositoryName, Tag),
                          "add record"
                      )
                      {
                          // The link is shown only when statistics are enabled and the user can
                          // manage this particular feed.
                          Visible = Feed.FeedConfig.PackageStatisticsEnabled && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, Feed.FeedId),
                          UpdateOnClose = downloadsContainer
                      }

                  )
              )
          );

        // Both helpers receive the same merged list; the downloads block is added first, so it
        // renders above the advanced statistics.
        this.addDownloadsContents(downloadsContainer, packageDownloads);
        this.addAdvancedStatisticsContents(advancedStatsContainer, packageDownloads);


        // Registers both sections for partial rendering, so the modal and the delete button can
        // refresh them without reloading the page.
        this.HeadContent.Add(new PartialRenderSetRegistration(downloadsContainer, advancedStatsContainer));
    }

    /// <summary>
    /// Shows the download history: a warning when statistics are off or restricted, an information
    /// box when there are no records, otherwise a table of up to ten rows.
    /// </summary>
    private void addDownloadsContents(Element content, IList<PackageDownloads> downloads)
    {
        // When RestrictPackageStatistics is off every viewer qualifies; otherwise ManageFeeds is
        // needed, checked without a feed id, unlike the feed-scoped check on the heading link.
        var hasPermission = !Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageFeeds);

        // The two cases get different messages: users with permission are pointed to the feed
        // settings, others only see the restriction.
        if (!Feed.FeedConfig.PackageStatisticsEnabled || !hasPermission)
        {
            if (hasPermission)
            {
                // if user has permission, but the feed has stats disabled, display a message pointing to the point page
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Warning,
                        new P("Image download statistics are not enabled on this feed."),
                        new P(
                            "You can enable them on the ",
                            new A(ManageFeedPropertiesPage.BuildUrl(feedId: (FeedId)Feed.FeedId), "manage feed page"),
                            " or learn more about ",
                            PrivobexDocsLink.PackageStatistics("Package Statistics"),
                            " in our documentation."
                        )
                    )

                );
            }
            else
            {
                // for users without permission, just display a vanilla warning
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Warning, "Viewing Image Statistics is restricted to users with the Admin_ManageFeed task attribute.")
                );
            }

            return;
        }

        // Only reached when statistics are enabled and permitted, so an empty list means no
        // recorded downloads.
        if (!downloads.Any())
        {
            content.Controls.Add(new InfoBox(InfoBoxType.Information, new P(
                "This image tag has no recorded downloads. ",
                "You can ",
                new ModalHyperLink(AddImageManualDownloadPage.BuildUrl((FeedId)Feed.FeedId, RepositoryName, Tag), "add manual download records if you'd like to see how the feature works."))
            ));
            return;
        }

        var downloadsTable = new StyledTable(new StyledTableHeaderRow("Recent Downloads", "User"));
        // The first ten records in list order (tag records, then digest records, then other tags)
        // are taken and then sorted newest first.
        foreach (var d in downloads.Take(10).OrderByDescending(d => d.Download_Date))
        {
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                if (!d.IP_Address.StartsWith("127.0.0.") || d.IP_Address == "127.0.0.1")
                {
                    downloadsTable.Rows.Add(
                        new StyledTableRow(
                            new InfoBlock("Date hidden")
                            {
                                BlockType = InfoBlockType.Secondary,
                                Title = "Date not displayed on ProGet Free Edition for this IP Address."
                            },
                            new StyledTableCell(new I("«hidden username»"), " at ", new I("«hidden IP»"))
                        )
                    );

                    // Skips the full row below so a masked record appears only once.
                    continue;
                }
            }

            // Full row: date, then user name and IP address.
            downloadsTable.Rows.Add(
                new StyledTableRow(WUtil.FormatUtcDateTime(d.Download_Date, DateTimeFormat.Full), $"{d.User_Name} at {d.IP_Address}")
            );
        }

        content.Controls.Add(downloadsTable);
    }

    /// <summary>
    /// Adds the statistics panel: average downloads per day, then counts per user and per user
    /// agent, then a box for managing manually added records. Unlike addDownloadsContents, it adds
    /// nothing when statistics are off or not permitted.
    /// </summary>
    private void addAdvancedStatisticsContents(Element content, IList<PackageDownloads> downloads)
    {
        var hasPermission = !Feed.FeedConfig.RestrictPackageStatistics || UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageFeeds);

        if (!Feed.FeedConfig.PackageStatisticsEnabled || !hasPermission)
            return;

        var container = new TitledContainer("Advanced Image Statistics");
        content.Controls.Add(container);
        // Later controls go inside the titled container, and the delete button's refresh target is
        // this inner container rather than the page content.
        content = container;

        bool hasFake = false;
        int suppressedCount = 0;

        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            var countBeforeSuppression = downloads.Count;
            downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1").ToList();
            suppressedCount = countBeforeSuppression - downloads.Count;
            hasFake = downloads.Count > 0;

            // True when every record was dropped, including the case of no records at all (0
            // equals 0), so the statistics below never run on an empty list in the free edition.
            if (countBeforeSuppression == suppressedCount)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.NotReady,
                        new P(new B("No download records available for statistics.")),
                        new P(
                            "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                            "You can ",
                            new ModalHyperLink(AddImageManualDownloadPage.BuildUrl((FeedId)Feed.FeedId, RepositoryName, Tag), "add manual download records"),
                            " using these addresses if you'd like to see how the feature works."
                        )
                    )
                );
                return;
            }
        }
        else
        {
            // Paid editions keep every record and only flag whether test records are present.
            hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1");
        }

        // On free editions, past the early return hasFake is always true, so every value is
        // wrapped in a NotReady block whose tooltip reads, e.g., "using only 3 / 10 records"; paid
        // editions get the plain value.
        object freeWarn(object s) => hasFake && LicensingInformation.IsFreeEditionOrInvalid ? new InfoBlock(s)
        {
            BlockType = InfoBlockType.NotReady,
            Solid = false,
            Title = $"ProGet Free is using only {downloads.Count} / {suppressedCount + downloads.Count} records to generate this information."
        } : s;

        // 1. Downloads per day

        var avg = downloads.GroupBy(d => d.Download_Date.Date)
                    .Select(g => new { Day = g.Key, Count = g.Count() })
                    .DefaultIfEmpty(new { Day = DateTime.MinValue, Count = 0 })
                    .Average(a => a.Count);

        // The average is over days with at least one download, grouped by calendar date: 3
        // downloads on one day and 1 on another give (3 + 1) / 2 = 2.0. An empty list yields 0
        // through the default element.
        content.Controls.Add(new InfoBox(InfoBoxType.Information,
            new P($"{RepositoryName}:{Tag} is downloaded ", freeWarn($"{avg:N1} times per day"), " on average.")
            ));

        // 2. Downloads by user

        var userStats = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"))
        {
            Class = "most-common-table"
        };

        // User names are grouped case-insensitively and every group is listed, most frequent
        // first; a group shows the spelling of its first record.
        var userGroups = downloads.GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { UserName = g.Key, Count = g.Count() })
            .OrderByDescending(a => a.Count);

        foreach (var p in userGroups)
        {
            userStats.Rows.Add(new StyledTableRow(freeWarn(p.UserName), p.Count));
        }

        content.Controls.Add(userStats);

        // 3. Downloads by user agent

        var userAgentStats = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"))
        {
            Class = "most-common-table"
        };

        // User agents are grouped the same way as users, case-insensitively and by descending
        // count.
        var userAgentGroups = downloads.GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { UserAgent = g.Key, Count = g.Count() })
            .OrderByDescending(a => a.Count);

        foreach (var p in userAgentGroups)
        {
            userAgentStats.Rows.Add(new StyledTableRow(freeWarn(p.UserAgent), p.Count));
        }

        content.Controls.Add(userAgentStats);

        // Shown only when test records exist and the user can manage this feed; of its two
        // paragraphs, the first shows on paid editions and the second on free ones.
        if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageFeeds, Feed.FeedId))
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.NotReady,
                    new P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).")
                    {
                        Visible = !LicensingInformation.IsFreeEditionOrInvalid
                    },
                    new P(
                        new B($"Only {suppressedCount}/{downloads.Count} download records were used to generate statistics."),
                        "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                        "You can ",
                        new ModalHyperLink(AddImageManualDownloadPage.BuildUrl((FeedId)Feed.FeedId, RepositoryName, Tag), "add manual download records"),
                        " using these addresses if you'd like to see how the feature works."
                    )
                    {
                        Visible = LicensingInformation.IsFreeEditionOrInvalid
                    },
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create<string, string, string>(DeleteManualRecords, Feed.FeedName, RepositoryName, Tag), "Delete 127.0.0.x Records")
                        {
                            UpdateOnClose = content
                        }
                    )
                )
            );
        }
    }

    /// <summary>
    /// Static Ajax entry point for the delete button; it gets the feed name, repository and tag as
    /// arguments and passes them straight to the database call.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    private static void DeleteManualRecords(string Feed_Name, string Repository_Name, string Tag) => DB.PackageDownloads_DeleteFakeDownloads(Feed_Name, Repository_Name, Tag);

    /// <summary>
    /// Splits a repository name at its last slash into prefix and last segment: "app" gives (null,
    /// "app"), "a/b/c" gives ("a/b", "c"), and "team/" gives ("team", ""). For "/app" the empty
    /// prefix is passed through NullIf before returning.
    /// </summary>
    internal static (string container, string image) ParseTag(string fullName)
    {
        var slashIx = fullName.LastIndexOf('/');
        if (slashIx < 0)
        {
            // no slashes means no container, this is pretty weird (the manifest name is package name when tagged)
            return (null, fullName);
        }

        var container = fullName
            .Substring(0, slashIx);

        var package = fullName
            .Substring(slashIx + 1, fullName.Length - slashIx - 1);

        return (NullIf(container, string.Empty), package);
    }

    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new StylesheetResource("/pages/docker/repositories/tags/imageusagepage.cs.css"));
    }

    /// <summary>
    /// Modal form that stores one download record for the tag; opened from the "add record" and
    /// "add manual download records" links.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/containers/add-download")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    [PageTitle("Add Manual Download Record")]
    internal sealed class AddImageManualDownloadPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public string RepositoryName { get; set; }
        [QueryStringArgument]
        public string Tag { get; set; }
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }
        /// <summary>
        /// Exposes the feed id as the nullable int that IScopedByFeed expects.
        /// </summary>
        int? IScopedByFeed.FeedId => (int?)this.FeedId;

        /// <summary>
        /// Builds the query string from the three properties marked as query-string arguments, so
        /// the page can rebuild its state from the URL.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string repositoryName, string tag)
            => HttpArgumentProvider.BuildUrl<AddImageManualDownloadPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(RepositoryName), repositoryName),
                Arg(nameof(Tag), tag)
            );

        protected override void CreateChildControls()
        {
            var feed = global::Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);

            // Closes the modal straight away when the feed cannot be found or statistics are
            // disabled, since the form needs both.
            if (feed is null || !feed.FeedConfig.PackageStatisticsEnabled)
            {
                CloseModalWindow(true);
                return;
            }

            var ipAddress = LicensingInformation.IsFreeEditionOrInvalid
                ? "127.0.0.2"
                : Context.Request.GetClientIPAddress();

            if (ipAddress == "127.0.0.1")
                ipAddress = "127.0.0.2";

            // Defaults to the current user's name, or the anonymous user's name when it is null;
            // the field is required.
            var txtUsername = new AhTextInput()
            {
                Value = UserContext.Current.UserInfo.Name ?? UserDirectory.AnonymousUser.Name,
                Required = true
            };
            var txtIpAddress = new AhTextInput() { Value = ipAddress };
            var txtUserAgent = new AhTextInput() { Value = Context.Request.UserAgent };

            // On post back, the values typed into the three inputs are stored as a download record
            // for this feed, repository and tag, and closing the modal refreshes the calling
            // page's downloads section.
            var addDownloadButton = new PostBackButtonLink("Add Manual Download", () =>
            {
                DB.PackageDownloads_AddDownload(
                    feed.FeedName,
                    RepositoryName,
                    Tag,
                    txtUsername.Value,
                    txtIpAddress.Value,
                    txtUserAgent.Value
                );
                this.CloseModalWindow(true);
            });

            // Only one of the two warnings is visible, chosen by license; the form fields follow,
            // with feed and package shown read-only.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    PrivobexDocsLink.PackageStatistics("Image Statistics"),
                    " are not available in ProGet Free edition, but individual image downloads are still being recorded, ",
                    "and you can add manual download records. ProGet Free will, however, display statistics for downloads from all 127.0.0.x addresses (except 127.0.0.1), ",
                    "so feel free to add these records to see what it'd look like. It's easy to delete them later."
                )
                {
                    Visible = LicensingInformation.IsFreeEditionOrInvalid
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    "Individual image downloads are being recorded, but you can manually download records if needed. To test this feature, feel free to add records from ",
                    "127.0.0.2 and up (such as 127.0.0.3). There will be a button to delete all of them if needed."
                )
                {
                    Visible = !LicensingInformation.IsFreeEditionOrInvalid
                },
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Package:", RepositoryName + ":" + Tag),
                new SlimFormField("Username:", txtUsername),
                new SlimFormField("IP Address:", txtIpAddress),
                new SlimFormField("User Agent:", txtUserAgent),
                new ActionButtonContainer(
                    addDownloadButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
