/*
 * Renders the home page: a banner, status boxes for administrators, then either replacement HTML
 * or an onboarding guide or feature prompt followed by a dashboard of feeds, recent packages, a
 * disk-usage chart, help links and news. ValidatePrivileges redirects anonymous visitors away when
 * the home page is hidden from them. CreateChildControlsAsync gathers warning boxes into one
 * container, and whether that container is empty decides if the onboarding guide is shown.
 * Dashboard and chart data sit in two static lazy caches shared by all requests and are filtered
 * per user by View permission at render time. News is read from an RSS address, turned into HTML
 * and kept in the context cache for an hour unless dictionary edit mode is on.
 */
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Operations;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Administration.Database;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Administration.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.WebServer;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PrivobexLib.UI;
using System.Runtime.Caching;
using System.Xml.Linq;

namespace Privobex.ProGet.WebApplication.Pages
{
    [Privobex.Licensing.LicenseNotRequired]
    [CanonicalUrl("/")]
    internal sealed partial class RootPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Shared by all requests: the dashboard query with up to 10 latest packages, with empty
        /// feeds not excluded. GetChartFeeds reads this cache's feed sizes for its total, so
        /// building the chart cache also loads this one.
        /// </summary>
        private static readonly LazyCached<DB.Outputs.Dashboards_GetDashboardInfo> cachedDashboardPackagesLatest = new(
            () => DB.Dashboards_GetDashboardInfo(packageLimit: 10, ignoreEmptyFeeds: false)
        );

        /// <summary>
        /// Computed by GetChartFeeds on first use and reused afterwards. Per-user filtering happens
        /// later in CreateDashboardAsync, not here.
        /// </summary>
        private static readonly LazyCached<IReadOnlyCollection<DashboardFeeds>> cachedChartFeeds = new(GetChartFeeds);

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RootPage>();

        /// <summary>
        /// Acts only when the home page is hidden from anonymous users and the current user is
        /// anonymous. Everyone else falls through and sees the page.
        /// </summary>
        public void ValidatePrivileges()
        {
            // redirect to feed list page when arriving on root page
            if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
            {
                // With integrated authentication an anonymous request can still hold privileges.
                // In that case the user goes to the first feed they can view instead of to the
                // login page.
                if (ProGetConfig.Web.IntegratedAuthenticationEnabled && WebUserContext.HasPrivileges())
                {
                    // Feeds are checked in the order the query returns them, and the first one
                    // with View permission wins.
                    var firstAccessibleFeed = DB.Context.Default.Feeds_GetFeeds(ignoreRecordCount: false).FirstOrDefault(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.View, f.Feed_Id));
                    if (firstAccessibleFeed != null)
                    {
                        string url;
                        // Docker feeds land on their repository list, and every other feed type
                        // lands on its package list.
                        if (firstAccessibleFeed.FeedType_Name == "Docker")
                            url = ListRepositoriesPage.BuildUrl(new FeedId(firstAccessibleFeed.Feed_Id, firstAccessibleFeed.Feed_Name));
                        else
                            url = ListPackagesPage.BuildUrl(new FeedId(firstAccessibleFeed.Feed_Id, firstAccessibleFeed.Feed_Name));

                        AhHttpContext.Current.Response.Redirect(url);
                        // Returning here keeps the login redirect below from also running.
                        return;
                    }
                }

                // they don't have access to any feeds, so send them to the login page
                AhHttpContext.Current.Response.Redirect(LogInPage.BuildUrl(true));
            }
        }

        /// <summary>
        /// Builds the page from top to bottom: banner, status boxes, then the body. The number of
        /// status boxes feeds the onboarding decision, so the boxes must be built before the body.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            // add banner
            Banner banner;
            // A white-label title replaces both the banner text and the page title. Otherwise the
            // banner shows the welcome text until the getting-started guide is hidden.
            if (string.IsNullOrEmpty(ProGetConfig.WhiteLabel.HomePageTitle))
            {
                banner = new Banner(ProGetConfig.Onboarding.HideGettingStartedOnHomePage ? Localization.RootPage.PageTitle : Localization.RootPage.Welcome);
                this.Title = Localization.RootPage.PageTitle.Value;
            }
            else
            {
                banner = new Banner(ProGetConfig.WhiteLabel.HomePageTitle);
                this.Title = ProGetConfig.WhiteLabel.HomePageTitle;
            }

            this.MainContent.Add(banner);

            // create container that will hold tasks to do still and banners like not having a license or anonymous user access
            var readBanners = new ContentContainer();

            // begin error boxes
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGlobalPermissions))
            {
                // data mismatch between application and database versions
                if (!string.IsNullOrWhiteSpace(ProGetConfig.Diagnostics.DbVersion)
                    && ProGetConfig.Diagnostics.DbVersion != typeof(RootPage).Assembly.GetName().Version.ToString())
                {
                    // Shown only when the database reports a version different from this
                    // assembly's version. An empty or whitespace DbVersion counts as unknown and
                    // shows nothing.
                    readBanners.Controls.Add(
                        InfoBox.Error(
                            Localization.RootPage.VersionMismatchBox.Message(typeof(RootPage).Assembly.GetName().Version, ProGetConfig.Diagnostics.DbVersion ?? string.Empty),
                            " ",
                            Localization.RootPage.VersionMismatchBox.MoreInfo(
                                new A(Localization.RootPage.VersionMismatchBox.DocsLink)
                                {
                                    Target = "_blank",
                                    Href = "https://privobex.com/support"
                                }
                            )
                        )
                    );
                }
                
                //Information on detecting the migration state of a ProGet 2023 upgrade
                var migrationState = ProGetConfig.Feeds.ProGet23FeedMigrationState;
                // States beginning with P or E are re-read after the config cache is cleared,
                // which picks up any change written since the value was cached.
                if (migrationState?.StartsWith('P') == true || migrationState?.StartsWith('E') == true)
                {
                    ProGetConfig.InvalidateCache();
                    migrationState = ProGetConfig.Feeds.ProGet23FeedMigrationState;
                }
                // The state is a one-letter code followed by an execution id. For "P42" the letter
                // is P and the id parsed from the rest is 42. A state starting with S, or one
                // whose remainder is not an integer, shows no migration box.
                if (!string.IsNullOrEmpty(migrationState)
                    && migrationState[0] != 'S' // success, so ignore
                    && int.TryParse(migrationState.AsSpan(1), out var migrationExecutionId)) // a valid execution ID associated with the upgrade
                {
                    var exec = DB.Executions_GetExecution(migrationExecutionId);
                    // Only a P state whose execution is in run state X or P counts as in progress.
                    // A missing execution, any other run state, or any other leading letter falls
                    // through to the failure box with its retry and log links.
                    if (migrationState[0] == 'P' && exec?.ExecutionRunState_Code is "X" or "P")
                    {
                        // run in progress, rendering a special screen for this scenario
                        readBanners.Controls.Add(
                            new CuteInfoBox(
                                "ProGet 2023 Data Migration in Progress",
                                "ProGet 2023 uses a new and improved system for indexing packages. Depending on how many packages you have, this will take anywhere from several minutes to more than an hour.",
                                "migration.gif",
                                new P("You can try to use your feeds during this data migration, but you will likely receive errors about missing packages, etc."),
                                new ActionButtonContainer(new ButtonLink(ExecutionInProgressPage.BuildUrl(migrationExecutionId), "View Migration Status"))
                            )
                        );
                    }
                    else
                    {
                        readBanners.Controls.Add(
                            new CuteInfoBox(
                                "ProGet 2023 Data Migration Failed",
                                "Unfortunately there was an error migrating your existing data to ProGet 2023's new indexing system.",
                                "no-good.svg",
                                new P("Review the errors in the migration log and consider running the migration again with different options. You can also rollback to ProGet 2022 without losing any data and ", PrivobexDocsLink.SupportOptions("contact us for help"), "."),
                                new ActionButtonContainer(
                                    new ButtonLink(RetryMigrationPage.BuildUrl(), "Retry Migration").ToModalLink(),
                                    new ButtonLink(ExecutionDetailsPage.BuildUrl(migrationExecutionId), "View Migration Log") { Solid = true }
                                )
                            ) { BoxType = InfoBoxType.Error }
                        );
                    }
                }

                // using HTTP/TCP or the self-signed certificate
                if (SharedConfig.WebServerEnabled)
                {
                    // The built-in self-signed certificate is recognized by an exact subject
                    // match. A null certificate skips the warning.
                    if (SharedConfig.WebServerCertificate?.Subject == "ProGetSelfSigned")
                    {
                        // Reuses the HTTP settings page's warning box and adds a button that leads
                        // back to those settings.
                        var InfoBox = HttpSettingsPage.GetSelfSignedWarningInfoBox();
                        InfoBox.Controls.Add(
                            new ActionButtonContainer(
                                new ButtonLink(HttpSettingsPage.BuildUrl(), "Change HTTP/S & Certificate Settings")
                            )
                        );
                        readBanners.Controls.Add(InfoBox);
                    }
                }

                // Edge nodes and installs with a stored key take the activation branch. Only an
                // install with neither gets the enter-or-request-a-key box.
                if (ProGetConfig.Licensing.EdgeNode || !string.IsNullOrWhiteSpace(LicensingInformation.Current?.RawLicenseKey))
                {
                    // licensing issue
                    if (LicensingInformation.Current?.IsValid != true)
                    {
                        // A key is present but not valid, so activation is offered. RefreshOnClose
                        // reloads this page when the modal closes, so the boxes are rebuilt from
                        // the new license state.
                        readBanners.Controls.Add(
                            new InfoBox(
                                InfoBoxType.Warning,
                                new H2("ProGet has been installed successfully, but..."),
                                new P(
                                    "Your license key wasn't be automatically activated. This can happen if ProGet can't talk to privobex.com (see the box below), or sometimes the activation process timed out, and this page was displayed instead. You can ",
                                    new A("try refreshing") { Href = BuildUrl() },
                                    " this page, or manually activating the license. You can also activate the license by clicking the ",
                                    new A("Settings") { Href = AdministrationOverviewPage.BuildUrl() },
                                    " gear and going to ",
                                    new A("License Key and Activation") { Href = LicensingOverviewPage.BuildUrl() },
                                    ". You can also ",
                                    PrivobexDocsLink.LicenseActivation("read more about activating keys"),
                                    " in our documentation. "
                                ),
                                new ActionButtonContainer(
                                    new OpenModalButtonLink(AutoActivatePage.BuildUrl(), "Activate License...") { RefreshOnClose = true }
                                )
                            )
                        );
                    }
                }
                else
                {
                    // no valid license key (would basically never happen)
                    readBanners.Controls.Add(
                        new InfoBox(
                            InfoBoxType.Warning,
                            new H2("ProGet has been installed successfully, but requires a license key"),
                            new P(
                                "A license key is required to use ProGet. You can automatically request a ProGet Free or free 30-day trial of ProGet Basic key by clicking *",
                                new I("Request A License Key"),
                                ". If you already have a license key or would like to purchase a new license key, please visit ",
                                new A("my.privobex.com") { Href = "https://my.privobex.com/?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" },
                                " and then enter it by clicking *Enter a License Key*. See our ",
                                PrivobexDotComLinks.LicenseSelfServiceKb1810("KB#1810 MyPrivobex: Self-Service Licensing and Renewal Guide"),
                                " for more information."),
                            new ActionButtonContainer(
                                new OpenModalButtonLink(ChangeLicenseKeyPage.BuildUrl(), "Enter a License Key") { RefreshOnClose = true },
                                new OpenModalButtonLink(RequestLicenseKeyPage.BuildUrl(), "Request a License Key") { RefreshOnClose = true }
                            )
                        )
                    );
                }
            }
            else if (!WebUserContext.HasPrivileges())
            {
                // anonymous user has no admin access
                readBanners.Controls.Add(
                    InfoBox.Warning(
                        WebUserContext.IsAnonymous ? Localization.RootPage.PrivilegesBox.IsAnonymousMessage : Localization.RootPage.PrivilegesBox.NoPrivilegesMessage(WebUserContext.UserInfo.Name)
                    )
                );
            }
            // end error boxes
            this.MainContent.Add(readBanners);

            // Body content is gathered here and added last. Any feature prompt below goes straight
            // into MainContent, so it renders between the status boxes and this container.
            var content = new ContentContainer();
            content.Classes.Add("home-page");

            // When replacement HTML is set, it takes the place of the whole body, including custom
            // HTML, the guide, the prompts and the dashboard.
            if (string.IsNullOrEmpty(ProGetConfig.WhiteLabel.HomePageReplacementHtml))
            {
                // Custom HTML is inserted as raw markup ahead of the guide and the dashboard.
                var customHtml = ProGetConfig.Web.CustomHomePageHtml;
                if (!string.IsNullOrEmpty(customHtml))
                    content.Controls.Add(new Div(new LiteralHtml(customHtml)));

                // show the out-of-the-box guidance items if they aren't fully-functional yet
                if (!ProGetConfig.Onboarding.HideGettingStartedOnHomePage && readBanners.Controls.Count == 0)
                {
                    // The guide appears only while no status boxes were produced, so admin
                    // warnings take precedence over it.
                    content.Controls.Add(await CreateOobControls());
                }
                else if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGlobalPermissions) && FeedCache.GetFeeds(false).Count > 0) // feeds exist, so show guidance on advanced features
                {
#pragma warning disable CS0618 // RunHealthChecks
                    // Prompts need global permission management and at least one feed. At most one
                    // shows per request, in this order: IIS hosting first, then database
                    // monitoring, then integrity checks.
                    if (RestartMan.IISHosted && (ProGetConfig.Web.IgnoreIisWarning != true))
                    {
                        this.MainContent.Add(
                            new ContentContainer(
                                InfoBox.Error(
                                    new H2("ProGet is Currently Hosted in IIS, which is Not Recommended"),
                                    new P("IIS is no longer recommended for modern .NET applications like ProGet; you should switch to the Integrated Web Server (IWS) instead. If you still wish to use IIS, you can configure the IIS Site to act as a reverse-proxy to IWS."),
                                    new P("Starting in ProGet 2025, this configuration change will be required."),
                                    new ActionButtonContainer(
                                        new PostBackButtonLink("Remind Me Later", delegate
                                        {
                                            // The dismissal is saved to configuration and the
                                            // cache is cleared, so the redirected request renders
                                            // without this box.
                                            ProGetConfig.Web.IgnoreIisWarning = true;
                                            ProGetConfig.InvalidateCache();
                                            Context.Response.Redirect(BuildUrl());
                                        }) { Color = ButtonColor.Gray },
                                        new ButtonLink(PrivobexDocsLink.MigrateToIWS("HOWTO: Switch to Integrated Web Server from IIS").Href, "Learn How to Migrate") {
                                            Target = "_blank",
                                            Solid = true
                                        }
                                    )
                                )
                            )
                        );
                    }
                    else if (ProGetConfig.Diagnostics.SqlServerDbo == null)
                    {
                        this.MainContent.Add(
                            new ContentContainer(
                                InfoBox.Warning(
                                    new H2("Enhanced Database Monitoring & Maintenance Now Available"),
                                    new P("ProGet now includes the ability to monitor and maintain its SQL Server database, as well as perform tasks like exporting or migrating data."),
                                    new P("Enabling this feature will also simplify database updates; instead of running upgrade scripts via the Privobex Hub, ProGet will update the database during startup, making it easier to detect errors."),
                                    new P("There is no downside to enabling this feature and you will still be able to downgrade to earlier versions. Enabling will edit the ", PrivobexDocsLink.ConfigurationFile("configuraton file"), ", which is why it's opt-in feature. See the ", PrivobexDocsLink.DatabaseMonitoringAndMaintenance("Database Monitoring and Maintenance"), "documentation to learn more."),
                                    new ActionButtonContainer(
                                        new PostBackButtonLink("Remind Me Later", delegate
                                        {
                                            // The prompt shows only while this value is null, so
                                            // storing false rather than clearing it is what stops
                                            // the prompt.
                                            ProGetConfig.Diagnostics.SqlServerDbo = false;
                                            ProGetConfig.InvalidateCache();
                                            Context.Response.Redirect(BuildUrl());
                                        }) { Color = ButtonColor.Silver },
                                        new ButtonLink(ConfigureSqlServerDboPage.BuildUrl(), "Enable Feature") { Color = ButtonColor.Silver, Solid = true }.ToModalLink(true)
                                    )
                                )
                            )
                        );
                    }
                    else if (!ProGetConfig.Feeds.RunHealthChecks)
                    {
#pragma warning restore CS0618 // RunHealthChecks
                        this.MainContent.Add(
                            new ContentContainer(
                                InfoBox.Success(
                                    new H2("Feed Integrity Checks Now Available"),
                                    new P(
                                        "ProGet now includes the ability to routinely perform an integrity check on feeds to prevent errors or unexpected behaviors when accessing content. Once enabled, these checks will be performed at the end of each feed's ",
                                        new A(ScheduledJobsOverviewPage.BuildUrl(), "FeedCleanup Scheduled Job").ToSecuredLink(ProGetSecuredTask.ManageGlobalPermissions), ". "
                                    ),
                                    new P("This feature will be enabled by default in ProGet 2025 but we recommend enabling it now. We don't anticipate any performance issues, but if needed you can disable under Admin > Advanced Settings if needed."),
                                    new ActionButtonContainer(
                                        new PostBackButtonLink("Enable Feed Integrity Checks", delegate
                                        {
                                            // Turns the checks on, then redirects to this
                                            // request's own URL so a refresh does not repeat the
                                            // post-back.
                                            ProGetConfig.Feeds.RunHealthChecks = true;
                                            Context.Response.Redirect(Context.Request.RawUrl);
                                        })
                                    )
                                )
                            )
                        );
                    }
                }

                // The dashboard follows in both the guide case and the prompt case.
                content.Controls.Add(await CreateDashboardAsync());
            }
            else
            {
                // Replacement HTML is written as is, and no dashboard is added.
                content.Controls.Add(new LiteralHtml(ProGetConfig.WhiteLabel.HomePageReplacementHtml));
            }

            this.MainContent.Add(content);
        }

        /// <summary>
        /// Keeps feeds whose size is above zero and at least 1% of the total size of the
        /// dashboard's feeds. The feeds come from a separate query that combines blob storage,
        /// while the total comes from the dashboard cache.
        /// </summary>
        private static IReadOnlyCollection<DashboardFeeds> GetChartFeeds()
        {
            // Null sizes count as zero. Example: with a total of 200 GB, a 1.5 GB feed (0.75%) is
            // dropped and a 3 GB feed (1.5%) is kept.
            var totalSize = cachedDashboardPackagesLatest.Value.DashboardFeeds.Sum(f => f.Feed_Size ?? 0);
            return DB.Context.Default.DashboardFeeds_GetWithCombinedBlobStorage()
                .Where(f => (f.Feed_Size ?? 0) > 0 && ((f.Feed_Size ?? 0) / (double)totalSize) >= 0.01) // only include items at least 1% of total size
                .ToList();
        }

        /// <summary>
        /// Decides whether onboarding is done and returns either a one-time completion box or the
        /// step list. Done means there is at least one feed, the free-book modal has been opened,
        /// and the anonymous principal lacks the Administer role.
        /// </summary>
        private async Task<ISimpleControl> CreateOobControls()
        {
            var feedCount = FeedCache.GetFeeds(false).Count;
            bool httpsComplete = true;
            // Only a privilege with the Administer role held by the principal named Anonymous
            // counts. Other roles held by Anonymous do not.
            bool anonymousHasAdminAccess = (await DB.Security_GetPrivilegesAsync()).Any(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous");

            var done = httpsComplete && feedCount >= 1 && ProGetConfig.Onboarding.FreeBookModalOpened && !anonymousHasAdminAccess;

            if (done)
            {
                // The first time every step is done, the guide is switched off for later requests
                // and this congratulation box takes its place. Later requests never call this
                // method, because the hidden-guide flag blocks it.
                if (!ProGetConfig.Onboarding.OnboardingComplete)
                {
                    //on the first render after onboarding complete hide onboarding banner and show a new one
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
            // The step items are followed by a note that links to the settings entry for hiding
            // the guide.
            var list = new SimplePageControl();
            // The anchor is built with nameof, so it follows the Onboarding section and the
            // HideGettingStartedOnHomePage setting names.
            list.Controls.Add(CreateItems(), new P(new I("As you complete each step, the message will be replaced with the next step needed to help you get started in ProGet or you can go to ", new A("Admin > Advanced Settings") { Href = $"{AdvancedSettingsPage.BuildUrl()}#{nameof(ProGetConfig.Onboarding)}.{nameof(ProGetConfig.Onboarding.HideGettingStartedOnHomePage)}" }, " to show or hide this guide completely.")) { Style = "padding-bottom: 50px;border-bottom:1px dotted #ccc;margin-bottom:50px;" });
            return list;

            // Local iterator that yields the summary box and then at most one next-step box. Each
            // step ends the sequence with yield break, so steps appear one at a time in their
            // fixed order.
            IEnumerable<ISimpleControl> CreateItems()
            {
                //exit early when the license is not valid
                if (LicensingInformation.Current?.IsValid == false)
                {
                    // A license explicitly marked invalid yields nothing. A null license falls
                    // through, because the check compares against false.
                    yield break;
                }

                // Each label gets a box symbol from GetCheckMark, and the labels are then joined
                // with arrows into one summary line.
                var stepsCompleted = new List<string>()
                {
                    $"{GetCheckMark(httpsComplete)} Configure HTTPS",
                    $"{GetCheckMark(feedCount >= 1)} Create a Feed",
                    $"{GetCheckMark(!anonymousHasAdminAccess)} Configure Security"
                };

                yield return new InfoBox(
                    InfoBoxType.Information,
                    new H2("ProGet has been installed successfully!"),
                    new P("As you get started, you will find text boxes with TODO on various pages, offering suggestions to help guide you through recommended setup steps. There are a lot of features to learn, so to help you get started, we'll guide you through the following steps:"),
                    new P(
                        new LiteralHtml(string.Join(" → ", stepsCompleted)) {
                            Style = "font-family: 'Segoe UI Symbol'"
                        }
                    )
                );

                if (!httpsComplete)
                {
                    yield return new CuteInfoBox(
                            "Configure HTTPS",
                            "Secure your instance by enabling HTTPS support.  HTTPS is increasingly becoming a requirement inside of many organizations, even for internal-only web applications. It's also required by several third-party client tools, such as NuGet and Docker.",
                            "connect-proget.svg",
                            new ActionButtonContainer(
                                new PostBackButtonLink(
                                        "Skip this Step",
                                        () =>
                                        {
                                            // Records the acknowledgement and reloads the same
                                            // URL, so the next render moves on to the following
                                            // step.
                                            ProGetConfig.Onboarding.HttpsAcknowledged = true;
                                            Context.Response.Redirect(Context.Request.RawUrl);
                                        }
                                    ),
                                new ButtonLink(HttpSettingsPage.BuildUrl(), "Edit HTTP/S Settings")
                            )
                        );
                    yield break;
                }

                // Reached only once the HTTPS step is passed.
                if (feedCount == 0)
                {
                    yield return new CuteInfoBox(
                            "Create Your First Feed",
                            "A feed is a private repository for your applications and components. Feeds are used to store packages, container images, and other assets, and users can easily see what's available and download what they need. You'll be able to control access (such as who can publish and view), configure retention policies (to clean up old/unused packages), and scan feeds for vulnerabilities and detect license violations.",
                            "create-feed-generic.svg",
                            new ActionButtonContainer(
                                new ButtonLink(CreateNewFeedPage.BuildUrl(), "Create New Feed...")
                            )
                        );
                    yield break;
                }

                // Last step. When none of the three step conditions apply, only the summary box is
                // yielded.
                if (anonymousHasAdminAccess)
                {
                    yield return new CuteInfoBox(
                            "Secure Your Instance of ProGet",
                            "Currently, the \"Anonymous\" user has administrative access. You can add other users, integrate with Active Directory, and create finely-grained security and access control policies as well. This is done by giving principals (users or groups) permission to perform certain tasks. You can scope these permissions to be environment- or application-specific.",
                            "secure-instance.svg",
                            new P("For example, you can create a policy such as: \"The HDARS Developers group may Publish Packages to the hdars-dev feed\"."),
                            new ActionButtonContainer(
                                new ButtonLink(TasksPage.BuildUrl(), "Edit Tasks")
                            )
                        );
                    yield break;
                }
            }
        }

        /// <summary>
        /// Returns a checked box symbol for true and an empty box symbol for false.
        /// </summary>
        internal static string GetCheckMark(bool b) => b ? "☑" : "☐";

        /// <summary>
        /// Builds the two-column dashboard from the shared cache. Every list is filtered by the
        /// current user's View permission here, so the cache can be shared while each user sees
        /// only the feeds they may view.
        /// </summary>
        private async Task<TwoColumnContainer> CreateDashboardAsync()
        {
            var dashboard = cachedDashboardPackagesLatest.Value;
            // The cached query already holds at most 10 packages. Permission filtering can leave
            // fewer, and ordering by publish date puts the newest first.
            var recentPackages = dashboard.DashboardPackages_Latest.Where(p => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.View, p.Feed_Id)).OrderByDescending(p => p.Published_Date).Take(10).ToList();
            var packageList = new StyledTable();
            foreach (var package in recentPackages)
            {
                // Docker packages link to a tag overview built from feed, package id and version.
                // Other package types use PackageLink.
                packageList.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            package.FeedType_Name == "Docker"
                                ? new A(TagOverviewPage.BuildUrl(package.Feed_Id, package.Package_Id, package.Version_Text), package.Package_Id + " " + package.Version_Text)
                                : new PackageLink(package),
                            " in ",
                            new FeedLink(package),
                            " ",
                            new I(package.Published_Date.FormatUtcDateTime(DateTimeFormat.Short))
                        )
                    )
                );
            }

            // An empty list, whether there are no packages or no permitted ones, gets a single
            // message row.
            if (!recentPackages.Any())
            {
                packageList.Rows.Add(
                    new StyledTableRow(
                        Localization.RootPage.RecentPackages.NoRecentlyUploadedPackages
                    )
                );
            }

            var feedList = new StyledTable(
                    new StyledTableHeaderRow(Localization.RootPage.FeedsTable.Feeds, Localization.RootPage.FeedsTable.Packages, Localization.RootPage.FeedsTable.Versions, Localization.RootPage.FeedsTable.Downloads)
                );
            // The cache was loaded with ignoreEmptyFeeds set to false, so this list can include
            // feeds that hold no packages.
            var feedsNotEmpty = dashboard.DashboardFeeds;
            // ToList fixes the filtered set, so the loop and the Any check below do not repeat the
            // permission checks.
            feedsNotEmpty = feedsNotEmpty.Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.View, f.Feed_Id)).ToList();
            
            foreach (var feed in feedsNotEmpty)
            {
                // Null counts are shown as zero.
                feedList.Rows.Add(
                    new StyledTableRow(
                        new FeedLink(feed),
                        feed.Package_Count.GetValueOrDefault().FormatCount(),
                        feed.Version_Count.GetValueOrDefault().FormatCount(),
                        feed.Package_Download_Count.GetValueOrDefault().FormatCount()
                    )
                );
            }
            if (!feedsNotEmpty.Any())
            {
                feedList.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(Localization.RootPage.FeedsTable.NoFeedsAvailable) { ColumnSpan = 3 }
                    )
                );
            }

            var feedDiskUsage = new Div { Classes = { "homepage-feed-disk-space" } };
            var feedChart = new TitledContainer(Localization.RootPage.FeedDiskUsage);
            feedDiskUsage.Controls.Add(feedChart);

            var totalFeedSize = feedsNotEmpty.Sum(f => f.Feed_Size ?? 0);
            // This query is not materialized, so the Any call and the Select below each run the
            // permission filter again.
            var chartFeeds = cachedChartFeeds.Value.Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.View, f.Feed_Id));
            if (chartFeeds.Any())
            {
                // Slice values are byte sizes with null treated as zero, and their labels are
                // formatted as bytes.
                var visualContainer = new PieChart(chartFeeds.Select(f => new PieChartItem(f.Feed_Name, f.Feed_Size ?? 0)).ToList()) { LabelType = ChartLabelType.Bytes };
                feedChart.Controls.Add(visualContainer);
            }
            else
            {
                // When no chart feeds are visible, the whole disk-usage block is hidden rather
                // than shown empty.
                feedDiskUsage.Visible = false;
            }

            var left = new Div(
                    new TitledContainer(Localization.RootPage.FeedsTable.Feeds, feedList) { Classes = { "homepage-feeds" } },
                    new TitledContainer(Localization.RootPage.RecentPackages.Title, packageList) { Classes = { "homepage-latest-packages" } }
                );

            // The news section is awaited here, so building the dashboard waits for either a cache
            // hit or the feed download.
            var right = new Div(
                feedDiskUsage,
                CreateHelpAndSupportSection(),
                await CreateNewsSectionAsync()
            );

            return new TwoColumnContainer(left, right) { Classes = { "bottom-content" } };
        }

        /// <summary>
        /// Builds a fixed list of five external help links, each opening in a new tab.
        /// </summary>
        internal static ISimpleControl CreateHelpAndSupportSection()
        {
            var helpList = new TitledContainer(
                Localization.RootPage.HelpAndSupport.Title,
                new StyledTable(
                    new StyledTableRow(
                        new Ul(
                            new Li(new A(Localization.RootPage.HelpAndSupport.SupportPortalLink) { Href = "https://privobex.com/support?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" }),
                            new Li(new A(Localization.RootPage.HelpAndSupport.DocsLink) { Href = "https://privobex.com/support/documentation?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" }),
                            new Li(new A(Localization.RootPage.HelpAndSupport.QALink) { Href = "https://privobex.com/support/questions?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" }),
                            new Li(new A(Localization.RootPage.HelpAndSupport.TutorialsLink) { Href = "https://privobex.com/support/tutorials?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" }),
                            new Li(new A(Localization.RootPage.HelpAndSupport.CreateSupportTicketLink) { Href = "https://privobex.com/support/ticket?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" })
                    )
                    )
                )
            ) { Classes = { "homepage-help" } };

            return helpList;
        }

        /// <summary>
        /// The box is hidden when no news address is configured. GetNewsHtmlAsync returns an empty
        /// string in that case as well.
        /// </summary>
        private async Task<ISimpleControl> CreateNewsSectionAsync()
        {
            var title = new TitledContainerHeading(Localization.RootPage.LatestFromPrivobex.Title);

            var news = await GetNewsHtmlAsync();

            var latestNews = new Div(new LiteralHtml(news)) { ID = "latest-news-container" };

            var newsBox = new TitledContainer(title, latestNews) {Visible = !string.IsNullOrEmpty(ProGetConfig.ServiceUrls.PrivobexNewsRss), Classes = { "homepage-news" } };

            return newsBox;
        }

        /// <summary>
        /// Returns cached news HTML when there is some, otherwise downloads it. Any download or
        /// parse failure is replaced by a localized unable-to-connect message, which is then cached
        /// for the same hour as real news.
        /// </summary>
        private async Task<string> GetNewsHtmlAsync()
        {
            if (string.IsNullOrEmpty(ProGetConfig.ServiceUrls.PrivobexNewsRss))
                return string.Empty;

            //If the page is in dictionary editing mode, avoid caching so translators don't need to flush the cache to see their changes.
            string newsHtml;
            // In dictionary edit mode the cache read is skipped, so translators see their current
            // text.
            if (!UserConfig.DictionaryEditModeEnabled)
            {
                if (Context.Cache["PrivobexNews"] is string cachedNews)
                    return cachedNews;
            }

            try
            {
                newsHtml = await DownloadNewsHtmlAsync();
            }
            catch
            {
                newsHtml = Localization.RootPage.LatestFromPrivobex.UnableToConnect.ToHtmlString();
            }

            if (!UserConfig.DictionaryEditModeEnabled)
            {
                // The entry expires 60 minutes after it is added.
                Context.Cache.Add("PrivobexNews", newsHtml, DateTime.UtcNow.AddMinutes(60));
            }
            else if (Context.Cache["PrivobexNews"] is string)
            {
                // In edit mode any cached copy is removed, so leaving edit mode later starts from
                // a fresh download.
                Context.Cache.Remove("PrivobexNews");
            }

            return newsHtml;
        }

        /// <summary>
        /// Downloads the RSS document, takes the first 10 item elements and appends tracking query
        /// parameters to each link. Posts are grouped by a relative date label and written as
        /// nested HTML lists: one entry with a heading per group, then one link per post.
        /// </summary>
        internal static async Task<string> DownloadNewsHtmlAsync()
        {
            if (string.IsNullOrEmpty(ProGetConfig.ServiceUrls.PrivobexNewsRss))
                return string.Empty;

            XDocument channel;

            // The response stream is disposed as soon as XDocument has loaded it.
            using (var response = await SDK.CreateHttpClient().GetStreamAsync(ProGetConfig.ServiceUrls.PrivobexNewsRss))
                channel = XDocument.Load(response);

            // The string casts give null when a title or link element is missing.
            var posts =
                from item in channel.Descendants("item").Take(10)
                let title = (string)item.Element("title")
                let link = (string)item.Element("link") + "?utm_source=proget&utm_medium=product&utm_campaign=proget5"
                select new { item, title, link };

            var postsWithDate =
                from post in posts
                let date = GetNewsLabel((DateTime)post.item.Element("pubDate"))
                select new { post, date };

            // Groups come out in the order their label first occurs among the posts.
            var postsGrouped =
                from postWithDate in postsWithDate
                group postWithDate.post by postWithDate.date into g
                select g;

            var sw = new StringWriter();

            sw.Write("<ul>");
            foreach (var group in postsGrouped)
            {
                sw.Write("<li>");
                // The heading and title are HTML-encoded and the link attribute-encoded, because
                // the result is inserted into the page as raw HTML.
                sw.Write("<h4>" + group.Key.ToHtmlString() + "</h4>");
                sw.Write("<ul>");
                foreach (var post in group)
                {
                    sw.Write("<li>");
                    sw.Write("<a href=\"{0}\" target=\"_blank\">{1}</a>", System.Web.HttpUtility.HtmlAttributeEncode(post.link), System.Web.HttpUtility.HtmlEncode(post.title));
                    sw.Write("</li>");
                }
                sw.Write("</ul>");
                sw.Write("</li>");
            }
            sw.Write("</ul>");
            sw.Flush();

            return sw.ToString();
        }

        /// <summary>
        /// Maps a post date to the first window it falls in, comparing calendar days against the
        /// local date. A post from 1 day back gets the Yesterday label, 5 days back gets the week
        /// label, 40 days back gets Older, and a future date counts as Today.
        /// </summary>
        internal static LocalizedString GetNewsLabel(DateTime date)
        {
            var today = DateTime.Today;
            if (date.Date >= today) return Localization.RootPage.LatestFromPrivobex.Today;
            if (date.Date >= today.AddDays(-1)) return Localization.RootPage.LatestFromPrivobex.Yesterday;
            if (date.Date >= today.AddDays(-7)) return Localization.RootPage.LatestFromPrivobex.WeekAgo;
            if (date.Date >= today.AddMonths(-1)) return Localization.RootPage.LatestFromPrivobex.MonthAgo;
            return Localization.RootPage.LatestFromPrivobex.Older;
        }
    }
}
