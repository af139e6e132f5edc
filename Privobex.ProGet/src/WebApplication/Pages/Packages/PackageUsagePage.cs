using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

/// <summary>
/// Reached through the package URL with the "usage" suffix and gated on PackageRead. The nested
/// modal page declares the same requirement separately.
/// </summary>
[PackagePageUrl("usage")]
[SecuredTaskRequired(ProGetSecuredTask.PackageRead)]
internal sealed class PackageUsagePage : PackagePageBase
{
    protected override string WhiteLabelClasses => "package-usage";

    /// <summary>
    /// Delegates to the shared package-URL builder, passing this page type so the "usage" route is
    /// used.
    /// </summary>
    public static string BuildUrl(FeedId feedId, PackageVersionId package)
    {
        return PackagePageBase.BuildPackageUrl<PackageUsagePage>(feedId, package);
    }

    // ReSharper disable once UnusedMember.Global
    [PageFree.ModalPage]
    [PageFree.CanonicalUrl("/packages/add-download")]
    [PageFree.PageTitle("Add Manual Download Record")]
    [SecuredTaskRequired(ProGetSecuredTask.PackageRead)]
    internal sealed class AddManualDownloadPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// PackageId, Version and FeedId are bound from the query string that BuildUrl below
        /// produces. PackageId and Version are copied unchanged into the new download record.
        /// </summary>
        [QueryStringArgument]
        public string PackageId { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }

        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }
        /// <summary>
        /// Exposes the typed FeedId to the IScopedByFeed interface, which expects a nullable int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// The argument names must match the property names so the query-string binder fills them.
        /// For example, feed 3, "my-lib" and "1.2.0" produce a URL carrying FeedId, PackageId and
        /// Version with those values.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string packageId, string version)
        {
            return HttpArgumentProvider.BuildUrl<AddManualDownloadPage>(
                SimplePageBase.Arg("FeedId", feedId),
                SimplePageBase.Arg("PackageId", packageId),
                SimplePageBase.Arg("Version", version)
            );
        }

        protected override void CreateChildControls()
        {
            // If the feed is gone or download statistics are off, the modal closes before any
            // input is built, so nothing can be posted.
            var feed = Feed.GetFeedOrNull(this.FeedId);
            if (feed == null || !feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics))
            {
                this.CloseModalWindow();
                return;
            }

            var defaultIp = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid ? "127.0.0.2" : this.Context.Request.GetClientIPAddress();
            if (defaultIp == "127.0.0.1")  defaultIp = "127.0.0.2";

            // The username falls back to the anonymous user's name when the current user's Name is
            // null. Only this field is marked required; all three fields stay editable.
            var txtUsername = new AhTextInput { Value = UserContext.Current.UserInfo.Name ?? UserDirectory.AnonymousUser.Name, Required = true };
            var txtIpAddress = new AhTextInput { Value = defaultIp };
            var txtUserAgent = new AhTextInput { Value = this.Context.Request.UserAgent };
            // The lambda reads the input values at postback time, not when the controls are
            // created, so user edits are what get stored. It writes exactly one record, then
            // closes the modal. The opening ModalHyperLink's UpdateOnClose refreshes the downloads
            // area.
            var addButtonLink = new PostBackButtonLink(
                "Add Manual Download",
                () =>
                {
                    DB.PackageDownloads_AddDownload(
                        feed.FeedName,
                        this.PackageId,
                        this.Version,
                        txtUsername.Value,
                        txtIpAddress.Value,
                        txtUserAgent.Value
                    );

                    this.CloseModalWindow();
                }
            );

            // Exactly one of the two warnings is visible, selected by the same licensing flag that
            // chose the default IP above.
            AhControls.Add(
                this.MainContent,
                new InfoBox(
                    InfoBoxType.Warning,

                    PrivobexDocsLink.PackageStatistics("Package Statistics"),
                    " are not available in ProGet Free edition, but individual package downloads are still being recorded, ",
                    "and you can add manual download records. ProGet Free will, however, display statistics for downloads from all 127.0.0.x addresses (except 127.0.0.1), ",
                    "so feel free to add these records to see what it'd look like. It's easy to delete them later."
                ) { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
                new InfoBox(
                    InfoBoxType.Warning,

                    "Individual package downloads are being recorded, but you can manually download records if needed. To test this feature, feel free to add records from ",
                    "127.0.0.2 and up (such as 127.0.0.3). There will be a button to delete all of them if needed."
                ) { Visible = !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Package:", this.PackageId + " " + this.Version),
                new SlimFormField("Username:", txtUsername),
                new SlimFormField("IP Address:", txtIpAddress),
                new SlimFormField("User Agent:", txtUserAgent),
                new ActionButtonContainer(addButtonLink, new CloseModalButtonLink())
            );
        }
    }

    /// <inheritdoc />
    protected override void IncludePageClientResources()
    {
        // Keeps the base page's client resources and adds the action-hyperlink script. The delete
        // button in the statistics section is an ActionButtonLink.
        base.IncludePageClientResources();

        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }
    protected override async Task AddContentControlsAsync(ContentContainer mainContent)
    {
        this.Title = $"{this.Package.DisplayName} {this.Package.Version} Usage & Statistics";

        // The three divs are appended in this order, so project usage renders above downloads.
        var consumersContainer = new Div();
        var scaContainer = new Div();
        Element downloadsContainer = new Div();
        AhControls.Add(
            mainContent.Controls,
            consumersContainer,
            scaContainer,
            downloadsContainer
        );

        // Advanced statistics go straight into mainContent after the three divs, so they always
        // render last.
        ContentContainer advancedStatsContainer = mainContent;

        // Builds are looked up only when the feed has usage records or projects/builds enabled.
        // Otherwise the else branch renders downloads directly into mainContent.
        if (this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.UsageRecords)
            || this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.ProjectsAndBuilds))
        {
            // The feed type is mapped to a package-URL type, and that type plus group, name and
            // version form the lookup key.
            var builds = await DB.Projects_GetBuildsByPackageAsync(
                FeedTypes.ToPUrlPackageType(this.FeedData.FeedType_Name),
                this.PackageGroup,
                this.PackageName,
                this.PackageVersion
            );

            // Only builds with status code "A" are kept. The section appears when any remain, and
            // it always appears on dev feed types, even with none.
            var relevantBuilds = builds.Where(r => r.BuildStatus_Code == "A").ToList();
            if (relevantBuilds.Count > 0 || this.PackageFeed.TypeInfo.IsDevFeedType)
            {
                var projectUsage = new TitledContainer(
                    new TitledContainerHeading("Usage in Projects")
                );

                consumersContainer.Controls.Add(projectUsage);
                // With no kept builds and no projects at all, the explanatory SCA box is shown.
                // With no kept builds but some projects, AddProjectContent prints its "no active
                // Builds" message instead.
                if (relevantBuilds.Count == 0 && (await DB.Projects_GetProjectsAsync()).Count == 0)
                {
                    AddAboutScaContent(projectUsage);
                }
                else
                {
                    AddProjectContent(projectUsage, relevantBuilds, this.PackageFeed.TypeInfo.PackageTypeName);
                }
            }

            var package = new PackageNameId(this.PackageFeed.FeedType, this.PackageName, this.PackageGroup);
        }
        else
        {
            // downloadsContainer becomes mainContent itself. In this case the add-record modal's
            // UpdateOnClose refreshes the whole content area.
            downloadsContainer = mainContent;
        }

        // Download records are looked up by a combined name: "group/name" when a group is set,
        // else the name alone. For example, group "@scope" and name "pkg" give "@scope/pkg".
        var group = string.IsNullOrWhiteSpace(this.PackageGroup) ? this.PackageName : this.PackageGroup + "/" + this.PackageName;
        // The whole list is fetched once and shared by both sections below.
        var downloads = await DB.PackageDownloads_GetDownloadsAsync(this.FeedData.Feed_Name, group, this.PackageVersion);

        var downloadsSection = new TitledContainer(
            new TitledContainerHeading(
                this.PackageFeed.TypeInfo.PackageTypeName + " Downloads",
                new ModalHyperLink(
                    AddManualDownloadPage.BuildUrl(this.PackageFeed.FeedId, this.Package.Name, this.Package.Version.ToNormalizedUniqueString()),
                    "add record"
                )
                {
                    // The "add record" link shows only when download statistics are enabled, which
                    // matches the modal's own check that closes it otherwise.
                    Visible = this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics),
                    UpdateOnClose = downloadsContainer
                }
            )
        );
        downloadsContainer.Controls.Add(downloadsSection);
        // addAdvancedStatisticsContents filters into a new list assigned to its parameter and
        // never modifies the shared one. The order of these two calls therefore does not change
        // what the recent-downloads list shows.
        this.addDownloadsContents(downloadsSection, downloads);
        this.addAdvancedStatisticsContents(advancedStatsContainer, downloads);

        // Registers both containers as a partial-render set. These are the targets named by the
        // UpdateOnClose settings on the modal link and the delete button.
        this.HeadContent.Add(
            new PartialRenderSetRegistration([downloadsContainer, advancedStatsContainer])
        );
    }

    /// <summary>
    /// Only appends an info box with a link to the projects list and the SCA docs. It reads no page
    /// state, which lets it be static.
    /// </summary>
    public static void AddAboutScaContent(Element content)
    {
        content.Controls.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new H2("Package usage isn't being tracked"),
                new P(
                    "ProGet's ",
                    new A(
                        ListProjectsPage.BuildUrl(),
                        "Reporting & Software Composition Analysis (SCA) features"
                    ),
                    " can help you identify vulnerabilities and license violations in your applications by keeping track of the open-source and third-party software components (i.e. packages) they use. "
                ),
                new ActionButtonContainer(
                    new ButtonLinks.ButtonLink(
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
    /// Renders whatever builds it is given; any filtering is the caller's job. An empty list yields
    /// one message built from packageTypeName instead of a table.
    /// </summary>
    public static void AddProjectContent(Element content, IList<ProjectBuilds_Extended> packageBuilds, string packageTypeName)
    {
        if (packageBuilds.Count == 0)
        {
            content.Controls.Add(
                new InfoBox(InfoBoxType.None, new P("There are no active Builds using this " + packageTypeName + "."))
            );

            return;
        }

        var table = new AhTable(new AhTableHeaderRow("Project", "Latest Version", "Issue Status"));

        // only show the latest build for each project
        var luckyBuilds = packageBuilds
            .GroupBy(r => r.Project_Name)
            .Select(g => g.OrderByDescending(r => r.ProjectBuild_Id).First())
            .OrderByDescending(r => r.Project_Name);

        // Each project shows only its build with the highest ProjectBuild_Id, and projects are
        // listed in descending name order. For example, builds 12 and 15 of one project show only
        // build 15.
        foreach (var build in luckyBuilds)
        {
            InfoBlock issueStatus;
            // Precedence: never analysed gives a warning; analysed with zero issues gives "No
            // Issues"; all issues resolved gives a success with the total; otherwise an error with
            // just the unresolved count. For example, IssueCount 5 with 2 unresolved shows "2
            // Unresolved Issues".
            if (!build.LastAnalyzed_Date.HasValue)
            {
                issueStatus = InfoBlock.Warning("Not yet analyzed");
            }
            else
            {
                if (build.IssueCount == 0)
                {
                    issueStatus = InfoBlock.Success("No Issues");
                }
                else if (build.Unresolved_Issue_Count == 0)
                {
                    issueStatus = InfoBlock.Success($"{build.IssueCount} Resolved Issues");
                }
                else
                {
                    issueStatus = InfoBlock.Error($"{build.Unresolved_Issue_Count} Unresolved Issues");
                }

                // Only analysed results are made non-solid; the "Not yet analyzed" block keeps its
                // default style.
                issueStatus.Solid = false;
            }

            // A build whose status code is not "A" shows "Release Inactive", whatever its analysis
            // says. This matters only for lists that were not filtered to "A" beforehand.
            table.AddRow(
                new AhTableRow(
                    new A(ListBuildsPage.BuildUrl(build.Project_Id), build.Project_Name),
                    new A(BuildOverviewPage.BuildUrl(build.ProjectBuild_Id), build.Build_Number),
                    (build.BuildStatus_Code != "A")
                        ? InfoBlock.None("Release Inactive")
                        : issueStatus
                )
            );
        }

        content.Controls.Add(table);
    }

    private void addDownloadsContents(Element content, IList<PackageDownloads> downloads)
    {
        // Access is open unless the restricted flag is set. With the flag set, the user needs
        // FeedManage on this specific feed.
        var hasAccessToStats = !this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted)
            || UserContext.Current.CanPerformTask(ProGetSecuredTask.FeedManage, this.FeedData.Feed_Id);

        // Statistics off with access gives a hint to enable them; no access gives a restriction
        // notice, whether statistics are on or not. In both cases nothing else is rendered.
        if (!this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !hasAccessToStats)
        {
            if (hasAccessToStats)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P("Package Downloads Statistics are not enabled on this feed."),
                        new P(
                            "You can enable them on the ",
                            new A(ManageFeedPropertiesPage.BuildUrl(this.PackageFeed.FeedId), "manage feed page"),
                            " or learn more about ",
                            PrivobexDocsLink.PackageStatistics("Package Statistics"),
                            " in our documentation."
                        )
                    )
                );
            }
            else
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Warning, "Viewing Package Statistics is restricted to users with the Admin_ManageFeed task attribute."));
            }

            return;
        }

        // With no records, the list is replaced by an invitation to add a manual record through
        // the same modal.
        if (!downloads.Any())
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.None,
                    new P(
                        "This package version has no recorded downloads. ",
                        "You can ",
                        new ModalHyperLink(
                            AddManualDownloadPage.BuildUrl(this.PackageFeed.FeedId, this.Package.Name, this.Package.Version.ToNormalizedUniqueString()),
                            "add manual download records if you'd like to see how the feature works."
                        )
                    )
                )
            );

            return;
        }

        var table = new StyledTable(new StyledTableHeaderRow("Recent Downloads", "User"));
        // Shows at most the ten newest records by Download_Date.
        foreach (var download in downloads.OrderByDescending(d => d.Download_Date).Take(10))
        {
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                if (!download.IP_Address.StartsWith("127.0.0.") || download.IP_Address == "127.0.0.1")
                {
                    table.Rows.Add(
                        new StyledTableRow(
                            new InfoBlock("Date hidden") { BlockType = InfoBlockType.None, Title = "Date not displayed on ProGet Free Edition for this IP Address." },
                            new StyledTableCell(new I("«hidden username»"), " at ", new I("«hidden IP»"))
                        )
                    );

                    continue;
                }
            }

            table.Rows.Add(
                new StyledTableRow(
                    WUtil.FormatUtcDateTime(download.Download_Date, DateTimeFormat.Full),
                    download.User_Name + " at " + download.IP_Address
                )
            );
        }

        content.Controls.Add(table);
    }

    private void addAdvancedStatisticsContents(Element content, IList<PackageDownloads> downloads)
    {
        // Same gate as addDownloadsContents, except that here the FeedManage check is made without
        // a feed id.
        var hasAccessToStats = !this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted)
            || UserContext.Current.CanPerformTask(ProGetSecuredTask.FeedManage);

        // When statistics are off or inaccessible, this section is simply omitted; the downloads
        // list already shows the reason.
        if (!this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !hasAccessToStats)
        {
            return;
        }

        var statContainer = new TitledContainer("Advanced Package Statistics");
        content.Controls.Add(statContainer);
        // From here on, content is the titled container. Every later control, and the delete
        // button's UpdateOnClose target, lives inside it.
        content = statContainer;

        // hasFake records whether any 127.0.0.x record (other than .1) exists. suppressedCount
        // counts records dropped under free licensing and stays 0 otherwise.
        bool hasFake = false;
        int suppressedCount = 0;

        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            var origCount = downloads.Count;
            downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1").ToList();
            suppressedCount = origCount - downloads.Count;
            hasFake = downloads.Count > 0;

            // This is also true for an empty list (0 == 0). In either case the error box replaces
            // all statistics. Reaching past this point under free licensing therefore guarantees
            // hasFake is true.
            if (origCount == suppressedCount)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Error,
                        new P(new B("No download records available for statistics.")),
                        new P(
                            "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                            "You can ",
                            new ModalHyperLink(
                                AddManualDownloadPage.BuildUrl(this.PackageFeed.FeedId, this.Package.Name, this.Package.Version.ToNormalizedUniqueString()),
                                "add manual download records"
                            ),
                            " using these addresses if you'd like to see how the feature works."
                        )
                    )
                );
                return;
            }
        }
        else
        {
            // On paid licensing nothing is filtered. hasFake only decides whether the
            // manual-records notice and delete button appear.
            hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1");
        }

        // Under free licensing, wraps each displayed value in an error-styled block whose tooltip
        // reports used versus total records, for example "3 / 8". On paid licensing the value
        // passes through unchanged.
        object freeWarn(object v) => (hasFake && LicensingInformation.IsFreeEditionOrInvalid)
            ? new InfoBlock(v) { BlockType = InfoBlockType.Error, Solid = false, Title = $"ProGet Free is using only {downloads.Count} / {suppressedCount + downloads.Count} records to generate this information." }
            : v;


        // Averages over the distinct calendar days that have downloads, so empty days do not lower
        // it. For example, 4 downloads on one day and 2 on another give 3.0. DefaultIfEmpty stops
        // Average from throwing on an empty list and yields 0.
        var packagesPerDay = downloads
            .GroupBy(d => d.Download_Date.Date)
            .Select(g => new { date = g.Key, count = g.Count() })
            .DefaultIfEmpty(new { date = DateTime.MinValue, count = 0 })
            .Average(a => a.count);

        content.Controls.Add(
            new InfoBox(
                InfoBoxType.None,
                new P(this.PackageName + " v" + this.PackageVersion + " is downloaded ", freeWarn($"{packagesPerDay:N1} times per day"), " on average.")
            )
        );

        var userTable = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"));
        // Case-insensitive grouping merges "Admin" and "admin" under the spelling of the first
        // record seen. Rows are ordered by count, highest first.
        var userDownloads = downloads
            .GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { userName = g.Key, count = g.Count() })
            .OrderByDescending(a => a.count);

        foreach (var row in userDownloads)
        {
            userTable.Rows.Add(
                new StyledTableRow(freeWarn(row.userName), row.count)
            );
        }

        content.Controls.Add(userTable);


        var uaTable = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"));
        // Same counting as the user table, applied to user-agent strings.
        var uaDownloads = downloads
            .GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { uA = g.Key, count = g.Count() })
            .OrderByDescending(a => a.count);
        foreach (var row in uaDownloads)
        {
            uaTable.Rows.Add(
                new StyledTableRow(freeWarn(row.uA), row.count)
            );
        }

        content.Controls.Add(uaTable);

        // Shown only when manual-looking records exist and the user has FeedManage on this feed.
        // Of the two paragraphs, the first shows on paid licensing and the second on free.
        if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.FeedManage, this.PackageFeed.FeedId))
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Error,
                    new P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).") { Visible = !LicensingInformation.IsFreeEditionOrInvalid },
                    new P(
                        new B($"Only {downloads.Count}/{suppressedCount + downloads.Count} download records were used to generate statistics."),
                        "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                        "You can ",
                        new ModalHyperLink(
                            AddManualDownloadPage.BuildUrl(this.PackageFeed.FeedId, this.Package.Name, this.Package.Version.ToNormalizedUniqueString()),
                            "add manual download records"
                        ),
                        " using these addresses if you'd like to see how the feature works."
                    ) { Visible = LicensingInformation.IsFreeEditionOrInvalid },
                    new ActionButtonContainer(
                        new ActionButtonLink(
                            ActionHandlerDirective.Create<string, string, string>(
                                DeleteManualRecords,
                                this.PackageFeed.FeedName, this.Package.Name, this.Package.Version.ToNormalizedUniqueString()
                            ),
                            "Delete 127.0.0.x Records"
                        )
                        {
                            // After the delete action completes, the statistics container is
                            // re-rendered.
                            UpdateOnClose = content
                        }
                    )
                )
            );
        }
    }


    /// <summary>
    /// AJAX entry point gated on FeedManage. It passes the feed name, package name and normalized
    /// version straight to the database call, which decides which records are removed.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.FeedManage)]
    private static void DeleteManualRecords(string Feed_Name, string Package_Id, string Version_Text)
    {
        DB.PackageDownloads_DeleteFakeDownloads(Feed_Name, Package_Id, Version_Text);
    }

    /// <inheritdoc />
    protected override void AddSideBySideResources()
    {
        // Adds this page's own stylesheet.
        this.IncludeClientResource(new StylesheetResource("/pages/packages/packageusagepage.cs.css"));
    }
}
