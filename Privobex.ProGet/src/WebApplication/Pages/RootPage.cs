/*
 * Builds the web application's home page. The page has a title banner, notices for administrators,
 * an optional getting-started guide, and a dashboard of feeds, recent packages, disk usage, help
 * links and news. ValidatePrivileges, from IPrivilegesValidator, may redirect anonymous visitors
 * elsewhere. CreateChildControlsAsync first gathers notices into one container, and shows the
 * onboarding guide only when that container stays empty. The dashboard body is built inside a
 * DelayedControlRenderer delegate from two static, lazily cached query results shared across
 * requests, and each row is filtered by the viewer's FeedView permission. A nested modal page lets
 * administrators queue a new feed data migration execution.
 */
using System.Runtime.Caching;
using System.Web;
using System.Xml.Linq;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using static Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.UPack.Packaging;

namespace Privobex.ProGet.WebApplication.Pages;

[Privobex.Licensing.LicenseNotRequired]
[CanonicalUrl("/")]
internal sealed class RootPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Static, so every request reads the same lazily loaded dashboard result. Both the dashboard
    /// delegate and GetChartFeeds read it, which means the pie chart's percentage threshold uses
    /// the same feed totals the feeds table shows.
    /// </summary>
    private static readonly LazyCached<Privobex.ProGet.Data.DB.Outputs.Dashboards_GetDashboardInfo> cachedDashboardPackagesLatest = new(() => Data.DB.Dashboards_GetDashboardInfo(10, false));

    /// <summary>
    /// The first read runs GetChartFeeds, which itself forces cachedDashboardPackagesLatest.
    /// Reading this value therefore also loads the dashboard query if nothing has loaded it yet.
    /// </summary>
    private static readonly LazyCached<IReadOnlyCollection<Privobex.ProGet.Data.Tables.DashboardFeeds>> cachedChartFeeds = new(GetChartFeeds);

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RootPage>();

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();

        // The pie chart script and jQuery are added after the base resources, because the
        // disk-usage PieChart on this page needs them.
        this.IncludeClientResources(
            Resources.ClientResources.dp_piechart.piechart_js,
            PrivobexLibWebCR.jquery
        );
    }

    /// <summary>
    /// Does nothing unless the home page is configured as hidden from anonymous users and the
    /// current user is anonymous. In that case the user is always redirected: to a feed they may
    /// view, or otherwise to the login page.
    /// </summary>
    public void ValidatePrivileges()
    {
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
        {
            // An anonymous user can still hold privileges here. Such a user with integrated
            // authentication is sent to the first feed they are allowed to view instead of the
            // login page.
            if (ProGetConfig.Web.IntegratedAuthenticationEnabled && WebUserContext.HasPrivileges())
            {
                var feed = Data.DB.Context.Default.Feeds_GetFeeds(false)
                    .FirstOrDefault(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedView, f.Feed_Id));

                if (feed != null)
                {
                    // Docker feeds have a repository listing rather than a package listing, so the
                    // target page depends on the feed type name.
                    var url = feed.FeedType_Name == "Docker" ? ListRepositoriesPage.BuildUrl(new FeedId(feed.Feed_Id, feed.Feed_Name)) : ListPackagesPage.BuildUrl(new FeedId(feed.Feed_Id, feed.Feed_Name));
                    Privobex.Web.AhHttpContext.Current.Response.Redirect(url);
                    // The return stops execution from reaching the login redirect below, so only
                    // one redirect is issued.
                    return;
                }
            }

            // Reached when integrated authentication is off, when the user has no privileges, or
            // when no feed passes the FeedView check.
            Privobex.Web.AhHttpContext.Current.Response.Redirect(LogInPage.BuildUrl(true));
        }
    }

    /// <summary>
    /// Builds the page in a fixed order: title banner, notice container (mc), then the main
    /// content. The order matters because the getting-started guide is added only when mc holds no
    /// controls. A configured replacement HTML bypasses the guide and the dashboard entirely.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        Banner titleBanner;
        // A white-label title, when set, replaces both the banner text and the browser title.
        // Otherwise the banner says Welcome until the getting-started guide is hidden.
        if (string.IsNullOrEmpty(ProGetConfig.WhiteLabel.HomePageTitle))
        {
            titleBanner = new Banner(ProGetConfig.Onboarding.HideGettingStartedOnHomePage ? Localization.RootPage.PageTitle : Localization.RootPage.Welcome);
            this.Title = Localization.RootPage.PageTitle.Value;
        }
        else
        {
            titleBanner = new Banner(ProGetConfig.WhiteLabel.HomePageTitle);
            this.Title = ProGetConfig.WhiteLabel.HomePageTitle;
        }

        this.MainContent.Add(titleBanner);



        // Collects every warning or notice box. Its child count later decides whether the
        // onboarding guide is shown.
        var mc = new ContentContainer();

        // Administrators see system notices; the else-if branch below covers only users without
        // any privileges. Other users get no notices.
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administrator))
        {
            // Compares the schema version string recorded in configuration with this assembly's
            // full version string, and warns only on a mismatch. An empty or blank recorded
            // version shows no warning.
            if (!string.IsNullOrWhiteSpace(ProGetConfig.Diagnostics.DbVersion) && ProGetConfig.Diagnostics.DbVersion != this.GetType().Assembly.GetName().Version.ToString())
            {
                mc.Controls.Add(
                    InfoBox.Error(
                        new P($"ProGet is running v{this.GetType().Assembly.GetName().Version}, but the SQL database being used is running schema \nv{ProGetConfig.Diagnostics.DbVersion ?? string.Empty}. This may cause unpredictable errors. "),
                        new P(OperatingSystem.IsWindows()
                            ? "Please Restart the ProGet Service to trigger a schema update; note you can also run the service manually (proget.exe run) to see output/errors when updating the schema. "
                            : "Please Restart the Container to trigger a schema update; note you can see output/errors from the Docker container's console output.")
                    )
                );
            }

            // This notice stays until an administrator presses Dismiss, which clears the flag in
            // configuration.
            if (ProGetConfig.Onboarding.ShowProGet26VulnsNotice)
            {
                mc.Controls.Add(new CuteInfoBox(
                    "Welcome to ProGet 2026: A New Vulnerability Management Experience!",
                    new SimplePageControl(
                        new P("We introduced big changes to the way vulnerabilities are managed in ProGet 2026, both in the UI and the backend. Although it's basically a feature rewrite,\nThe high-level functionality remains the same. See the ", PrivobexDocsLink.UpgradeNotes2026("ProGet 2026 Upgrade Notes"), " to learn more."),
                        new P("We believe these changes will help you identify risky vulnerabilities while suppressing distractions from non-exploitable ones. \nNote that your ProGet 2025 data has not been migrated; should you find any issues with the new system, you can rollback and your old data \nwill still be there."),
                        new P("Also, if you've just upgraded now then the vulnerabilities impacting your packages, builds, and container images will not have been assessed yet. You can now ", new Privobex.Web.Controls.SimpleHtml.A(Privobex.ProGet.WebApplication.Pages.Administration.Assessments.ReassessVulnerabilitiesPage.BuildUrl(), "Reassess All Vulnerabilities").ToModalLink(Privobex.ProGet.WebApplication.Pages.Administration.Assessments.ListAssessmentTypesPage.BuildUrl()), " at any time."),
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(
                            new PostBackButtonLink("Dismiss Notice", () =>
                            {
                                // Clears the flag and then redirects to the same raw URL, so the
                                // page re-renders without the notice instead of finishing the
                                // current post-back render.
                                ProGetConfig.Onboarding.ShowProGet26VulnsNotice = false;
                                this.Context.Response.Redirect(this.Context.Request.RawUrl);
                            })
                        )
                    ),
                    "tophat.svg"
                )
                { BoxType = InfoBoxType.Success });
            }

            // The state value has a letter first and a numeric execution id after it. For example,
            // "P17" parses below as letter P and execution id 17.
            var migrationState = ProGetConfig.Feeds.ProGet23FeedMigrationState;
            // For values starting with P or E, the configuration cache is invalidated and the
            // value read again, so a state changed by the running migration is picked up instead
            // of a cached one.
            if (migrationState?.StartsWith('P') == true || migrationState?.StartsWith('E') == true)
            {
                ProGetConfig.InvalidateCache();
                migrationState = ProGetConfig.Feeds.ProGet23FeedMigrationState;
            }

            // Shows a migration box only when the value is non-empty, does not start with S, and
            // has an integer after the first character. A value like "Pabc" fails TryParse and
            // shows nothing.
            if (!string.IsNullOrEmpty(migrationState) && migrationState[0] != 'S' && int.TryParse(migrationState.AsSpan(1), out int migrationExecutionId))
            {
                // A missing execution gives a null run state, so the failure box below is shown.
                var migrationRunState = Data.DB.Executions_GetExecution(migrationExecutionId)?.ExecutionRunState_Code;

                // The progress box needs both the letter P and a run state of X or P. Any other
                // combination, such as "E17", or "P17" whose execution has another run state,
                // falls to the failure box.
                if (migrationState[0] == 'P' && (migrationRunState == "X" || migrationRunState == "P"))
                {
                    mc.Controls.Add(new CuteInfoBox(
                        "ProGet 2023 Data Migration in Progress",
                        "ProGet 2023 uses a new and improved system for indexing packages. Depending on how many packages you have, this will take anywhere from several minutes to more than an hour.",
                        "migration.gif",
                        new P("You can try to use your feeds during this data migration, but you will likely receive errors about missing packages, etc."),
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(new ButtonLink(ExecutionInProgressPage.BuildUrl(migrationExecutionId), "View Migration Status"))
                    ));
                }
                else
                {
                    mc.Controls.Add(new CuteInfoBox(
                        "ProGet 2023 Data Migration Failed",
                        "Unfortunately there was an error migrating your existing data to ProGet 2023's new indexing system.",
                        "no-good.svg",
                        new P(
                            "Review the errors in the migration log and consider running the migration again with different options. You can also rollback to ProGet 2022 without losing any data and ",
                            PrivobexDocsLink.SupportOptions(text: "contact us for help"),
                            "."
                        ),
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(
                            new ButtonLink(RetryMigrationPage.BuildUrl(), "Retry Migration").ToModalLink(),
                            new ButtonLink(ExecutionDetailsPage.BuildUrl(migrationExecutionId), "View Migration Log") { Solid = true }
                        )
                    )
                    { BoxType = InfoBoxType.Error });
                }
            }

            // Detects the built-in self-signed certificate by its exact subject string. A null
            // certificate skips the warning.
            if (SharedConfig.WebServerCertificate?.Subject == "ProGetSelfSigned")
            {
                // Reuses the warning box from the HTTP settings page and appends a button to that
                // page before adding it to the notice container.
                var httpWarningToolbar = Administration.WebServer.HttpSettingsPage.GetSelfSignedWarningInfoBox();
                httpWarningToolbar.Controls.Add(new Privobex.Web.Controls.Layout.ActionButtonContainer(new ButtonLink(Administration.WebServer.HttpSettingsPage.BuildUrl(), "Change HTTP/S & Certificate Settings")));
                mc.Controls.Add(httpWarningToolbar);
            }



            // A missing license key is only flagged when the instance is not an edge node.
            // Otherwise, or when a key is present, the else-if below checks whether the current
            // license is valid.
            if (!ProGetConfig.Licensing.EdgeNode && string.IsNullOrWhiteSpace(Privobex.ProGet.Licensing.LicensingInformation.Current.RawLicenseKey))
            {
                mc.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("ProGet has been installed successfully, but requires a license key"),
                        new P(
                            "A license key is required to use ProGet. You can automatically request a ProGet Free or free 30-day trial of ProGet Basic key by clicking *",
                            new I("Request A License Key"),
                            ". If you already have a license key or would like to purchase a new license key, please visit ",
                            new A("my.vendor.example") { Href = "https://my.vendor.example/?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" },
                            " and then enter it by clicking *Enter a License Key*. See our ",
                            PrivobexDotComLinks.LicenseSelfServiceKb1810(null, "KB#1810 MyPrivobex: Self-Service Licensing and Renewal Guide"),
                            " for more information."
                        ),
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(
                            new OpenModalButtonLink(Administration.Licensing.ChangeLicenseKeyPage.BuildUrl(), "Enter a License Key") { RefreshOnClose = true },
                            new OpenModalButtonLink(Administration.Licensing.RequestLicenseKeyPage.BuildUrl(), "Request a License Key") { RefreshOnClose = true }
                        )
                    )
                );
            }
            else if (!Privobex.ProGet.Licensing.LicensingInformation.Current.IsValid)
            {
                mc.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("ProGet has been installed successfully, but..."),
                        new P("Your license key wasn't be automatically activated. This can happen if ProGet can't talk to vendor.example (see the box below), or sometimes the activation process timed out, and this page was displayed instead. You can ", new Privobex.Web.Controls.SimpleHtml.A("try refreshing") { Href = BuildUrl() }, " this page, or manually activating the license. You can also activate the license by clicking the ", new Privobex.Web.Controls.SimpleHtml.A("Settings") { Href = Administration.AdministrationOverviewPage.BuildUrl() }, " gear and going to ", new Privobex.Web.Controls.SimpleHtml.A("License Key and Activation") { Href = Administration.Licensing.LicensingOverviewPage.BuildUrl() }, ". You can also ", PrivobexDocsLink.LicenseActivation(text: "read more about activating keys"), " in our documentation. "),
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(
                            new OpenModalButtonLink(Administration.Licensing.AutoActivatePage.BuildUrl(), "Activate License...") { RefreshOnClose = true }
                        )
                    )
                );
            }
        }
        else if (!WebUserContext.HasPrivileges())
        {
            // Shown to users with no privileges at all. Anonymous users get a generic message;
            // signed-in users get a message naming their account.
            mc.Controls.Add(
                InfoBox.Warning(WebUserContext.IsAnonymous ? Localization.RootPage.PrivilegesBox.IsAnonymousMessage : Localization.RootPage.PrivilegesBox.NoPrivilegesMessage(WebUserContext.UserInfo.Name))
            );
        }

        this.MainContent.Add(mc);

        // Holds the custom HTML, the optional onboarding guide and the deferred dashboard, or only
        // the replacement HTML when that is configured.
        var content = new ContentContainer().WithClass("home-page");


        if (string.IsNullOrEmpty(ProGetConfig.WhiteLabel.HomePageReplacementHtml))
        {
            string html = ProGetConfig.Web.CustomHomePageHtml;
            if (!string.IsNullOrEmpty(html))
            {
                // The configured custom HTML is inserted as literal markup above the dashboard,
                // with no encoding.
                content.Controls.Add(new Div(new LiteralHtml(html)));
            }

            // Because this tests mc after all notices were added, any license, migration,
            // certificate, schema or privilege notice suppresses the guide for this request.
            if (!ProGetConfig.Onboarding.HideGettingStartedOnHomePage && mc.Controls.Count == 0)
            {
                content.Controls.Add(await this.CreateOobControls());
            }

            // The dashboard is produced inside a delegate that DelayedControlRenderer awaits when
            // it initializes. The loading block set below is the renderer's placeholder content.
            content.Controls.Add(new AjaxContentRenderer(new DelayedControlRenderer(async () =>
            {
                var ds = cachedDashboardPackagesLatest.Value;

                // The cached list is shared by all users, so it is filtered here by the viewer's
                // FeedView permission. Only then is it sorted newest first and cut to 10. A user
                // who can see few feeds may therefore get fewer than 10 rows.
                var packages = ds.DashboardPackages_Latest.Where(p => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedView, p.Feed_Id)).OrderByDescending(p => p.Published_Date).Take(10).ToList();
                var latestVersionsTable = new StyledTable();
                foreach (var p in packages)
                {
                    latestVersionsTable.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell(
                                p.FeedType_Name == "Docker" ? new Privobex.Web.Controls.SimpleHtml.A(Docker.Repositories.Tags.TagOverviewPage.BuildUrl(p.Feed_Id, p.Package_Id, p.Version_Text), p.Package_Id + " " + p.Version_Text) : new PackageLink(p),
                                " in ",
                                new FeedLink(p),
                                " ",
                                new I(WUtil.FormatUtcDateTime(p.Published_Date, DateTimeFormat.Short))
                            )
                        )
                    );
                }

                // Adds a single placeholder row when the viewer can see no recent packages, so the
                // table is never empty.
                if (!packages.Any())
                {
                    latestVersionsTable.Rows.Add(
                        new StyledTableRow(
                            Localization.RootPage.RecentPackages.NoRecentlyUploadedPackages
                        )
                    );
                }

                var feedsTable = new StyledTable(
                    new StyledTableHeaderRow(
                        Localization.RootPage.FeedsTable.Feeds,
                        Localization.RootPage.FeedsTable.Packages,
                        Localization.RootPage.FeedsTable.Versions,
                        Localization.RootPage.FeedsTable.Downloads
                    )
                );
                // Materialized once with ToList because it is enumerated for the rows, checked
                // with Any, and summed below.
                var visibleFeeds = ds.DashboardFeeds.Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedView, f.Feed_Id)).ToList();
                foreach (var f in visibleFeeds)
                {
                    feedsTable.Rows.Add(
                        new StyledTableRow(
                            new FeedLink(f),
                            WUtil.FormatCount(f.Package_Count ?? 0),
                            WUtil.FormatCount(f.Version_Count ?? 0),
                            WUtil.FormatCount(f.Package_Download_Count ?? 0)
                        )
                    );
                }

                if (!visibleFeeds.Any())
                {
                    feedsTable.Rows.Add(
                        new StyledTableRow(new StyledTableCell(Localization.RootPage.FeedsTable.NoFeedsAvailable) { ColumnSpan = 3 })
                    );
                }

                var feedDiskUsageContainer = new Div().WithClass("homepage-feed-disk-space");
                var tc = new TitledContainer(Localization.RootPage.FeedDiskUsage);
                feedDiskUsageContainer.Controls.Add(tc);

                var totalSize = visibleFeeds.Sum(f => f.Feed_Size ?? 0L);
                // Applies the same FeedView filter to the chart's cached feed list. The chart's
                // container is hidden when no visible feed remains.
                var chartFeeds = cachedChartFeeds.Value.Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedView, f.Feed_Id));
                if (chartFeeds.Any())
                {
                    // A feed with a null size is charted as 0 bytes. LabelType makes the chart
                    // label values as byte sizes.
                    var chart = new PieChart(chartFeeds.Select(f => new PieChartItem(f.Feed_Name, f.Feed_Size ?? 0)).ToList())
                    {
                        LabelType = ChartLabelType.Bytes
                    };
                    tc.Controls.Add(chart);
                }
                else
                {
                    feedDiskUsageContainer.Visible = false;
                }

                // Two-column layout: feeds and recent packages on the left, and disk usage, help
                // links and news on the right. The news section is awaited here, so its fetch
                // happens inside the deferred delegate.
                var row = new TwoColumnContainer(
                    new Div(
                        new TitledContainer(Localization.RootPage.FeedsTable.Feeds, feedsTable).WithClass("homepage-feeds"),
                        new TitledContainer(Localization.RootPage.RecentPackages.Title, latestVersionsTable).WithClass("homepage-latest-packages")
                    ),
                    new Div(feedDiskUsageContainer, CreateHelpAndSupport(), await CreateLatestFromPrivobex())
                ).WithClass("bottom-content");

                return row;
            }))
            {
                LoadingContent = new InfoBlock("Loading Dashboard...")
                {
                    BlockType = InfoBlockType.Working,
                    Solid = false
                }
            });
        }
        else
        {
            // The replacement HTML is inserted as literal markup and takes the place of the custom
            // HTML, the onboarding guide and the whole dashboard.
            content.Controls.Add(new LiteralHtml(ProGetConfig.WhiteLabel.HomePageReplacementHtml));
        }

        this.MainContent.Add(content);
    }

    /// <summary>
    /// Builds the pie chart's list. The total comes from the dashboard feeds, while the chart rows
    /// come from a separate query that combines blob storage. A row is kept when its size is
    /// positive and is at least 1% of that total. For example, with a total of 1,000,000 bytes, a
    /// 20,000-byte feed (0.02) is kept and a 5,000-byte feed (0.005) is dropped.
    /// </summary>
    private static IReadOnlyCollection<DashboardFeeds> GetChartFeeds()
    {
        var ds = cachedDashboardPackagesLatest.Value;
        var totalSize = ds.DashboardFeeds.Sum(f => f.Feed_Size ?? 0);
        // The size is cast to double so the ratio is not integer division. If the total is 0, a
        // positive size divided by it gives infinity, which still passes the 1% test.
        return Data.DB.Context.Default.DashboardFeeds_GetWithCombinedBlobStorage().Where(f => (f.Feed_Size ?? 0) > 0 && ((double)(f.Feed_Size ?? 0) / totalSize) >= 0.01).ToList();
    }

    /// <summary>
    /// Returns the getting-started guide. When every tracked step is done, the first call marks the
    /// guide hidden and returns a one-time congratulations box instead. Otherwise it returns a
    /// summary checklist, at most one step box, and a closing note.
    /// </summary>
    private async Task<ISimpleControl> CreateOobControls()
    {
        var httpsComplete = true;

        int feedCount = FeedCache.GetFeeds().Count;

        // not necessarily all_users, but that's what this boils down to
        var secData = await Privobex.ProGet.Data.DB.Security_GetPrivilegesAsync();
        // Treats security as unconfigured when any privilege row gives the Administer role to the
        // principal named Anonymous.
        bool anonymousHasAdminAccess = secData.Any(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous");

        bool complete = httpsComplete && feedCount >= 1 && !anonymousHasAdminAccess;

        // Completion needs at least one feed and no anonymous Administer privilege, in addition to
        // httpsComplete.
        if (complete)
        {
            if (!ProGetConfig.Onboarding.OnboardingComplete)
            {
                // Setting this flag makes CreateChildControlsAsync stop calling this method on
                // later requests, so the congratulations box appears only once.
                ProGetConfig.Onboarding.HideGettingStartedOnHomePage = true;

                return new SimplePageControl(
                    new CuteInfoBox(
                        "ProGet Onboarding Complete!",
                        "You've completed all of the steps listed above, so this dialog won't show again. Of course, there's a lot more to explore in ProGet, so don't hesitate to contact us to learn more - or give to give your feedback about any part of the process or product.",
                        "congrats.svg"
                    )
                );
            }

            ProGetConfig.Onboarding.OnboardingComplete = true;
        }

        // Local iterator that yields the checklist box and then at most one step box. Steps are
        // checked in order (HTTPS, feed, security), and each branch ends with yield break after
        // its box, so only the first unmet step is shown.
        IEnumerable<ISimpleControl> createEnumerable()
        {
            // Yields nothing when the license is known to be invalid. A null license object gives
            // null, which is not equal to false, so the guide is still produced in that case.
            if (Licensing.LicensingInformation.Current?.IsValid == false) yield break;

            // Each entry is prefixed with a checked or empty box from GetCheckMark, and the
            // entries are joined with arrows into one line.
            var checklist = new List<string>
            {
                $"{GetCheckMark(httpsComplete)} Configure HTTPS",
                $"{GetCheckMark(feedCount >= 1)} Create a Feed",
                $"{GetCheckMark(!anonymousHasAdminAccess)} Configure Security"
            };
            yield return new InfoBox(
                InfoBoxType.Success,
                new H2("ProGet has been installed successfully!"),
                new P("As you get started, you will find text boxes with TODO on various pages, offering suggestions to help guide you through recommended setup steps. There are a lot of features to learn, so to help you get started, we'll guide you through the following steps:"),
                new P(new LiteralHtml(string.Join(" → ", checklist))) { Style = "font-family: 'Segoe UI Symbol'" }
            );

            if (!httpsComplete)
            {
                yield return new CuteInfoBox(
                    "Configure HTTPS",
                    "Secure your instance by enabling HTTPS support.  HTTPS is increasingly becoming a requirement inside of many organizations, even for internal-only web applications. It's also required by several third-party client tools, such as NuGet and Docker.",
                    "connect-proget.svg",
                    new Privobex.Web.Controls.Layout.ActionButtonContainer(
                        new PostBackButtonLink("Skip this Step", () =>
                        {
                            // Records that HTTPS setup was skipped, then redirects to the same raw
                            // URL so the page re-renders.
                            ProGetConfig.Onboarding.HttpsAcknowledged = true;
                            this.Context.Response.Redirect(this.Context.Request.RawUrl);
                        }),
                        new Privobex.Web.Controls.ButtonLinks.ButtonLink(Administration.WebServer.HttpSettingsPage.BuildUrl(), "Edit HTTP/S Settings")
                    )
                );

                yield break;
            }

            // Tested with == 0 while completion uses >= 1; for a count these are exact opposites,
            // so this box and the checked "Create a Feed" mark never disagree.
            if (feedCount == 0)
            {
                yield return new CuteInfoBox(
                    "Create Your First Feed",
                    "A feed is a private repository for your applications and components. Feeds are used to store packages, container images, and other assets, and users can easily see what's available and download what they need. You'll be able to control access (such as who can publish and view), configure retention policies (to clean up old/unused packages), and scan feeds for vulnerabilities and detect license violations.",
                    "create-feed-generic.svg",
                    new Privobex.Web.Controls.Layout.ActionButtonContainer(
                        new ButtonLink(CreateNewFeedPage.BuildUrl(), "Create New Feed...")
                    )
                );

                yield break;
            }

            if (anonymousHasAdminAccess)
            {
                yield return new CuteInfoBox(
                    "Secure Your Instance of ProGet",
                    "Currently, the \"Anonymous\" user has administrative access. You can add other users, integrate with Active Directory, and create finely-grained security and access control policies as well. This is done by giving principals (users or groups) permission to perform certain tasks. You can scope these permissions to be environment- or application-specific.",
                    "secure-instance.svg",
                    new P("For example, you can create a policy such as: \"The HDARS Developers group may Publish Packages to the hdars-dev feed\"."),
                    new Privobex.Web.Controls.Layout.ActionButtonContainer(
                        new ButtonLink(Administration.Security.TasksPage.BuildUrl(), "Edit Tasks")
                    )
                );

                yield break;
            }

            yield break;
        }

        var container = new SimplePageControl();
        // Adds whatever the iterator yields, followed by a note linking to the advanced setting
        // that hides the guide. The style on the note separates the guide from the dashboard below
        // it.
        AhControls.Add(
            container.Controls,
            createEnumerable(),
            new P(
                new I(
                    "As you complete each step, the message will be replaced with the next step needed to help you get started in ProGet or you can go to ",
                    new Privobex.Web.Controls.SimpleHtml.A("Admin > Advanced Settings") { Href = $"{Administration.AdvancedSettingsPage.BuildUrl()}#Onboarding.HideGettingStartedOnHomePage" },
                    " to show or hide this guide completely."
                )
            )
            { Style = "padding-bottom: 50px;border-bottom:1px dotted #ccc;margin-bottom:50px;" }
        );
        return container;
    }

    protected override void AddSideBySideResources()
    {
        // Adds the stylesheet used by this page's homepage-* classes.
        IncludeClientResource(new StylesheetResource("/pages/rootpage.cs.css"));
    }

    /// <summary>
    /// Wraps an async factory. Nothing is generated at construction; the factory runs only when
    /// InitializeAsync is awaited, and its result becomes this control's only child.
    /// </summary>
    public class DelayedControlRenderer(Func<Task<SimplePageControl>> generateControlFuncAsync) : SimplePageControl
    {
        public Func<Task<SimplePageControl>> GenerateControlFuncAsync { get; } = generateControlFuncAsync;

        protected override async Task InitializeAsync() => this.Controls.Add(await this.GenerateControlFuncAsync());
    }

    /// <summary>
    /// Builds a fixed list of support links, each opening in a new browser tab with localized link
    /// text. Being static, it depends on no page state.
    /// </summary>
    internal static ISimpleControl CreateHelpAndSupport()
    {
        var c = new TitledContainer(
            Localization.RootPage.HelpAndSupport.Title,
            new Ul(
                new Li(new Privobex.Web.Controls.SimpleHtml.A(Localization.RootPage.HelpAndSupport.SupportPortalLink) { Href = "https://vendor.example/support?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" }),
                new Li(new Privobex.Web.Controls.SimpleHtml.A(Localization.RootPage.HelpAndSupport.DocsLink) { Href = "https://vendor.example/support/documentation?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" }),
                new Li(new Privobex.Web.Controls.SimpleHtml.A(Localization.RootPage.HelpAndSupport.QALink) { Href = "https://vendor.example/support/questions?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" }),
                new Li(new Privobex.Web.Controls.SimpleHtml.A(Localization.RootPage.HelpAndSupport.TutorialsLink) { Href = "https://vendor.example/support/tutorials?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" }),
                new Li(new Privobex.Web.Controls.SimpleHtml.A(Localization.RootPage.HelpAndSupport.CreateSupportTicketLink) { Href = "https://vendor.example/support/ticket?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" })
            )
        ).WithClass("homepage-help");

        return c;
    }

    /// <summary>
    /// Wraps the news HTML in a titled container that is hidden when no news RSS URL is configured.
    /// The fetch method returns an empty string in that case, so no request is made.
    /// </summary>
    private async Task<ISimpleControl> CreateLatestFromPrivobex()
    {
        var c = new TitledContainer(new TitledContainerHeading(Localization.RootPage.LatestFromPrivobex.Title), new Div(new LiteralHtml(await this.GetLatestFromPrivobexHtml())) { ID = "latest-news-container" })
        {
            Visible = !string.IsNullOrEmpty(ProGetConfig.ServiceUrls.PrivobexNewsRss)
        }.WithClass("homepage-news");

        return c;
    }

    /// <summary>
    /// Returns the news HTML, or a localized "unable to connect" message if fetching or parsing
    /// throws anything. The result is then stored in, or cleared from, the request context cache.
    /// </summary>
    private async Task<string> GetLatestFromPrivobexHtml()
    {
        if (string.IsNullOrEmpty(ProGetConfig.ServiceUrls.PrivobexNewsRss))
            return string.Empty;

        string html;
        try
        {
            html = await GetFeedHtml();
        }
        catch
        {
            html = Localization.RootPage.LatestFromPrivobex.UnableToConnect.ToHtmlString();
        }

        // Normally stores the HTML under the key PrivobexNews with an absolute expiry 60 minutes
        // from now in UTC. In dictionary edit mode, any stored string is removed instead.
        if (!UserConfig.DictionaryEditModeEnabled)
            this.Context.Cache.Add("PrivobexNews", html, DateTime.UtcNow.AddMinutes(60), null);
        else if (this.Context.Cache["PrivobexNews"] is string)
            this.Context.Cache.Remove("PrivobexNews");

        return html;
    }

    /// <summary>
    /// Downloads the RSS document and takes at most its first 10 item elements. It reads each
    /// item's title, link and pubDate, appends tracking query parameters to the link, and renders
    /// the items as a nested HTML list grouped under relative-date headings.
    /// </summary>
    internal static async Task<string> GetFeedHtml()
    {
        if (string.IsNullOrEmpty(ProGetConfig.ServiceUrls.PrivobexNewsRss))
            return string.Empty;

        using var stream = await Privobex.SDK.CreateHttpClient().GetStreamAsync(ProGetConfig.ServiceUrls.PrivobexNewsRss);
        var rss = XDocument.Load(stream);
        var items = rss.Descendants("item")
            .Take(10)
            .Select(i => new { i, title = (string)i.Element("title"), link = ((string)i.Element("link")) + "?utm_source=proget&utm_medium=product&utm_campaign=proget26" })
            .Select(a => new { a.title, a.link, date = GetRelativeTime((DateTime)a.i.Element("pubDate")) })
            .GroupBy(a => a.date, a => new { a.title, a.link })
            ;

        var writer = new StringWriter();
        writer.Write("<ul>");
        foreach (var dg in items)
        {
            writer.Write("<li>");
            // The heading goes through ToHtmlString. The link is attribute-encoded and the title
            // HTML-encoded below, so text from the feed cannot inject markup.
            writer.Write("<h4>" + dg.Key.ToHtmlString() + "</h4>");
            writer.Write("<ul>");
            foreach (var a in dg)
            {
                writer.Write("<li>");
                writer.Write("<a href=\"{0}\" target=\"_blank\">{1}</a>", HttpUtility.HtmlAttributeEncode(a.link), HttpUtility.HtmlEncode(a.title));
                writer.Write("</li>");
            }

            writer.Write("</ul>");
            writer.Write("</li>");
        }

        writer.Write("</ul>");
        writer.Flush();
        return writer.ToString();
    }

    /// <summary>
    /// Maps a date to a coarse label by comparing its calendar date with DateTime.Today, with no
    /// time-zone conversion. With today as the 10th: the 9th gives Yesterday, the 4th gives
    /// WeekAgo, and the 20th of last month gives MonthAgo because it is on or after the 10th of
    /// last month. The 1st of last month gives Older. A future date gives Today.
    /// </summary>
    internal static LocalizedString GetRelativeTime(DateTime date)
    {
        var today = DateTime.Today;
        var localTime = date.Date;
        if (localTime >= today)
            return Localization.RootPage.LatestFromPrivobex.Today;
        if (localTime >= today.AddDays(-1))
            return Localization.RootPage.LatestFromPrivobex.Yesterday;
        if (localTime >= today.AddDays(-7))
            return Localization.RootPage.LatestFromPrivobex.WeekAgo;
        if (localTime >= today.AddMonths(-1))
            return Localization.RootPage.LatestFromPrivobex.MonthAgo;
        return Localization.RootPage.LatestFromPrivobex.Older;
    }



    /// <summary>
    /// Returns a checked ballot box for true and an empty one for false. The checklist paragraph
    /// sets a symbol font so both characters render.
    /// </summary>
    internal static string GetCheckMark(bool b) => b ? "☑" : "☐";

    /// <summary>
    /// Modal page, restricted to administrators, that queues a new feed data migration execution
    /// and sends the user to its progress page.
    /// </summary>
    [SecuredTaskRequired(ProGetSecuredTask.Administrator)]
    [CanonicalUrl("/retry-migration")]
    [ModalPage]
    public sealed class RetryMigrationPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RetryMigrationPage>();

        protected override void CreateChildControls()
        {
            // All feed names are offered as tag choices. The tag box only matters when "Migrate
            // all feeds" is unchecked.
            var feeds = Privobex.ProGet.Data.DB.Feeds_GetFeeds(true).ToList();
            var txtFeeds = new TagTextBox2(feeds.Select(f => f.Feed_Name));
            var chkMigrateAllFeeds = new AhCheckboxInput("Migrate all feeds") { Checked = true };
            var chkVerboseLogging = new AhCheckboxInput("Enable verbose logging") { Checked = true };
            var chkIgnoreFailedPackages = new AhCheckboxInput("Ignore failed packages");
            var chkDeactivateFeeds = new AhCheckboxInput("Deactivate feeds prior to migration");

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("Retry Failed Data Migration"),
                    new P("This page will attempt to migrate your ProGet 2022 package data to the new ProGet 2023 system. This will not delete any existing data, but it also may fail again."),
                    new P("Note that you can also rollback to ProGet 2022 without losing any data and ", PrivobexDocsLink.SupportOptions(text: "contact us for help"), ".")
                ),
                new SlimFormField(
                    "Options:",
                    new Div(chkDeactivateFeeds),
                    new Div(chkVerboseLogging),
                    new Div(chkIgnoreFailedPackages),
                    new Div(chkMigrateAllFeeds)
                ),
                new Hideable(new SlimFormField("Feeds:", txtFeeds))
                {
                    Hideable.HideIfChecked(chkMigrateAllFeeds)
                },
                new Privobex.Web.Controls.Layout.ActionButtonContainer(
                    new PostBackButtonLink(
                        "Migrate Package Data",
                        () => this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(Data.DB.Executions_CreateExecution(DateTime.UtcNow, "O", null, "ProGet 2023 Feed Data Migration", Persistence.SerializeToPersistedObjectXml(new Privobex.ProGet.Executions.MigrateFeedsForProGet23Execution()
                        {
                            DeactivateFeeds = chkDeactivateFeeds.Checked,
                            FeedsToMigrate = chkMigrateAllFeeds.Checked ? null : [.. txtFeeds.SelectedTags],
                            IgnoreFailedPackages = chkIgnoreFailedPackages.Checked,
                            VerboseLogging = chkVerboseLogging.Checked
                        })).Value))
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
