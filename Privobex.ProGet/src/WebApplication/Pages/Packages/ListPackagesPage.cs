/*
 * Renders the package listing page for a single feed: a banner with search, count and API-endpoint
 * controls, a feed navigation bar, an optional warning for legacy feed types, and a package list
 * that is loaded separately through an Ajax renderer. CreateChildControls picks one of four nested
 * list controls by the feed's runtime type. The general PackageList handles every IPackageFeed,
 * and the Bower, legacy Maven and legacy Debian lists handle the other types. Each list reads the
 * page's Search and Count query-string values during its own InitializeAsync. Each list turns a
 * failure into a logged error box instead of failing the page.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.ScheduledTasks.Maven;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.ProGet.WebApplication.Pages.Debian.Packages;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Quartz;
using Quartz.Spi;
using Tag = Privobex.Web.Controls.Element;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

using Web = Privobex.Web;

/// <summary>
/// Page shown only to users authorized for the FeedUsage task; it also exposes its feed's id
/// through IScopedByFeed so feed-scoped handling can resolve it.
/// </summary>
[SecuredTaskRequired(ProGetSecuredTask.FeedUsage)]
internal sealed class ListPackagesPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Optional query-string value; when absent it stays 25. The dropdown offers 25 through 1000,
    /// but the property itself takes any int, and every list passes it straight to its search or
    /// Take call.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;
    /// <summary>
    /// The NotNull return attribute tells nullable analysis that callers get a non-null feed, so
    /// the page body dereferences Feed without checks.
    /// </summary>
    public Feed Feed { [return: NotNull] get; set; }

    /// <summary>
    /// Optional query-string filter; null, empty or whitespace means "no search", although each
    /// list tests for that slightly differently.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string Search { get; set; }

    /// <summary>
    /// Uses a null-conditional access, so when Feed has not been set this yields null instead of
    /// throwing.
    /// </summary>
    int? IScopedByFeed.FeedId => Feed?.FeedId;

    /// <summary>
    /// Escapes the feed name as a single path segment, for example a feed named "my feed" gives
    /// "/feeds/my%20feed".
    /// </summary>
    public static string BuildUrl(FeedId feedId) => "/feeds/" + Uri.EscapeDataString(feedId.Name);

    protected override void CreateChildControls()
    {
        // Runs on every build of the page, before any Feed property is read below.
        FeedCache.Invalidate();
        this.Title = this.Feed.FeedName;

        // The endpoint title and URL come from the feed and its type info and are shown together
        // in the last banner section.
        var apiEndpointTitle = this.Feed.TypeInfo.ApiEndpointTitle;
        var apiEndpointUrl = this.Feed.ApiEndpointUrl;

        // The input is created here but only gains meaning when SimpleFilter binds it under the
        // name "Search" further down.
        var searchTB = new AhTextInput();

        // Option texts are the plain numbers ("25", "50" and so on), matching the int Count
        // query-string argument. The default of 25 is also the first option.
        var numberOfPackagesDDL = new Select(new[] { 25, 50, 100, 500, 1000 }.Select(n => new Option($"{n}")));

        // Banner sections appear in order: search box, count dropdown, then the API endpoint in a
        // copyable box. The collection initializer adds a breadcrumb pointing back to the feed
        // list.
        var banner = new ProGetBanner(
            this.Feed.FeedName,
            new MarkdownTextElement(this.Feed.Data.Feed_Description),
            new BannerSection(new Label(Localization.ListPackagesPage.Banner.Search(this.Feed.TypeInfo.PackageTypeName + "s")), searchTB),
            new BannerSection(new Label(Localization.ListPackagesPage.Banner.Count), numberOfPackagesDDL),
            new BannerSection(
                new Label($"{apiEndpointTitle}:"),
                new ClipboardBox(apiEndpointUrl)
                {
                    Style = "font-size:75%; width:300px;"
                }
            )
        ) {
            { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() }
        };

        // All three locals are assigned on every branch below. Only the legacy branches give
        // legacyWarning a non-null value.
        FeedNavigation navigation;
        Div packageList;
        ContentContainer legacyWarning;

        // Feeds implementing IPackageFeed get the full action menu and the general PackageList.
        // Any other feed must be one of the three legacy types handled in the else branch.
        if (this.Feed is IPackageFeed packageFeed)
        {
            var menu = new MultiButtonLink();
            // On an edge-node license no usage-instruction links are added, and the add-package
            // link further down is skipped as well.
            if (!ProGetConfig.Licensing.EdgeNode)
            {
                // Each visible usage instruction becomes one modal link, built from the feed id
                // and the instruction's id.
                foreach (var ui in FeedWebAss.GetVisibleFeedUsageInstructions(packageFeed))
                    menu.AddLink(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.Feed.FeedId, ui.Id), ui.Name));
            }

            // The import link needs the stricter AdvancedFeedUsage task, not just the FeedUsage
            // task required for the page itself.
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AdvancedFeedUsage, this.Feed.FeedId))
                menu.AddLink(new A(ImportPackagesPage.BuildUrl(this.Feed.FeedId), "Import Packages").ToModalLink());
            // Both null-conditional steps fall through to false when the feed has no config or no
            // layout config, so the tile link appears only when the flag is explicitly true.
            if (this.Feed.FeedConfig?.LayoutConfig?.ShowViewAsList == true)
                menu.AddLink(new A(ListPackagesTilePage.BuildUrl(this.Feed.FeedId), "View as Tiles"));
            var addPackageLink = FeedWebAss.GetAddPackageLink(packageFeed);
            // Visibility follows the FeedPull permission. Whether the link is added to the menu at
            // all depends only on the edge-node check that follows.
            addPackageLink.Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPull, this.Feed.FeedId);
            if (!ProGetConfig.Licensing.EdgeNode)
                menu.AddLink(addPackageLink);
            // The menu is passed to the navigation control, so its links render inside the feed
            // navigation bar.
            navigation = new FeedNavigation(this.Feed, menu);
            packageList = new PackageList(this);
            // Full package feeds show no legacy warning. The null is passed to MainContent.Add in
            // its slot between navigation and the list.
            legacyWarning = null;
        }
        else
        {
            // Legacy feed types get navigation without an action menu. Their list controls supply
            // their own per-package links instead.
            navigation = new FeedNavigation(this.Feed, null);
            // Pattern matching on the runtime feed type selects the list control and a matching
            // warning box. Every case must assign both packageList and legacyWarning.
            switch (this.Feed)
            {
                case BowerFeed:
                    packageList = new BowerPackageList(this);
                    // Warning box with a title, two paragraphs and an image. One paragraph carries
                    // a modal link to add a Bower package, so the feed still offers a way to add
                    // packages.
                    legacyWarning = new ContentContainer(
                        new Onboarding.CuteInfoBox(
                            "Bower Feeds are Deprecated and Should Not Be Used",
                            new SimplePageControl(
                                new P(
                                    "Bower was sunset in Oct 02, 2017 and should no longer be used. See ",
                                    new A("https://bower.io/blog/2017/how-to-migrate-away-from-bower/", "How to migrate away from Bower (bower.io)") { Target = "_blank" },
                                    " to learn how to migrate to Yarn."
                                ),
                                new P(
                                    "You can continue to use Bower feeds through ProGet 2027 but they will not migrate to PostgreSQL. In addition, the user experience is limited and only basic functionality will work. You can still ",
                                    new A(AddBowerPackagePage.BuildUrl(this.Feed.FeedId), "add a package to the feed").ToModalLink(true),
                                    " if needed."
                                )
                            ),
                            "tophat.svg"
                        )
                    );
                    break;

                case MavenFeed:
                    // Legacy Maven feeds list artifacts through LegacyMavenPackageList, which
                    // reads top downloads or a search from the MavenFeed itself.
                    packageList = new LegacyMavenPackageList(this);
                    legacyWarning = new ContentContainer(
                        new Onboarding.CuteInfoBox(
                            "Legacy Maven Feeds Should Not Be Used",
                            new SimplePageControl(
                                new P(
                                    "This is a Legacy Maven feed. A new, fully-compatible Maven feed type was introduced in ProGet 2024 and you can can automatically perform an in-place migration of this feed on the \"Feed Properties\" page. See the ",
                                    PrivobexDocsLink.MavenLegacyFeeds("Maven (Legacy) Feed Types"),
                                    " documentation to learn more."
                                ),
                                new P("You can continue to use Maven Legacy feeds through ProGet 2027 but they will not migrate to PostgreSQL. In addition, the user experience is limited and only basic functionality will work.")
                            ),
                            "tophat.svg"
                        )
                    );
                    break;

                case DebianFeed:
                    // Legacy Debian feeds read package versions straight from the database rather
                    // than through a feed search method.
                    packageList = new LegacyDebianPackageList(this);
                    legacyWarning = new ContentContainer(
                        new Onboarding.CuteInfoBox(
                            "Legacy Debian Feeds Should Not Be Used",
                            new SimplePageControl(
                                new P(
                                    "This is a Legacy Debian feed. A new and improved Debian feed type was introduced in ProGet 2023 and you can can automatically migrate to the new Debian feed on the \"Feed Properties\" page. See the ",
                                    PrivobexDocsLink.Debian("Debian Feed"),
                                    " documentation to learn more."
                                ),
                                new P("You can continue to use Debian Legacy feeds through ProGet 2027 but they will not migrate to PostgreSQL. In addition, the user experience is limited and only basic functionality will work.")
                            ),
                            "tophat.svg"
                        )
                    );
                    break;

                default:
                    // Reached for any feed that is neither an IPackageFeed nor one of the three
                    // legacy types. The page build fails with the feed type in the message.
                    throw new InvalidOperationException($"Unknown Legacy FeedType: {this.Feed.FeedType}");
            }
        }

        // Binds the search input and count dropdown to the package list under the names "Search"
        // and "Count", the same names as the query-string properties the lists read.
        this.HeadContent.Add(
            new SimpleFilter(packageList)
            {
                { "Search", searchTB },
                { "Count", numberOfPackagesDDL },
            }
        );

        // Order on the page is banner, navigation, optional legacy warning, then the list. The
        // list is rendered through AjaxContentRenderer, with a loading block naming the package
        // type in the plural.
        this.MainContent.Add(
            banner,
            new ContentContainer(navigation)
            {
                Classes = { "list-packages", this.Feed.FeedName }
            },
            legacyWarning,
            new ContentContainer(
                new AjaxContentRenderer(packageList)
                {
                    LoadingContent = new InfoBlock(Localization.ListPackagesPage.LoadingPackagesMessage(this.Feed.TypeInfo.PackageTypeName + "s"))
                    {
                        BlockType = InfoBlockType.Loading,
                        Solid = false,
                    }
                }
            )
            {
                // The feed name is added as a CSS class next to the fixed class, so styles can
                // target one feed's list by name.
                Classes = { "list-packages-content", this.Feed.FeedName },
            }
        );
    }

    /// <summary>
    /// The base stylesheet is always included. The dark-mode sheet is added after it, so for equal
    /// selectors its rules take precedence.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new Web.ClientResources.StylesheetResource("/pages/packages/listpackagespage.cs.css"));

        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new Web.ClientResources.StylesheetResource("/pages/packages/listpackagespage.cs.darkmode.css"));
    }

    /// <summary>
    /// Lists Bower packages: popular ones when there is no search text, otherwise search results,
    /// one card per package with links chosen by local or remote state and the user's permissions.
    /// </summary>
    private sealed class BowerPackageList : Div
    {
        private readonly ListPackagesPage page;

        public BowerPackageList(ListPackagesPage page) => this.page = page;

        /// <summary>
        /// Unlike the other lists, this one sets its CSS class here and keeps base.InitializeAsync
        /// outside the try, so the base call runs after both success and failure.
        /// </summary>
        protected override Task InitializeAsync()
        {
            this.Class = "package-list";
            try
            {
                // Any non-Bower feed throws here, and the catch below turns that into a logged
                // error box.
                var feed = this.page.Feed as BowerFeed ?? throw new InvalidOperationException("Expected Bowser feed");

                // Blank or whitespace search means popular packages. Otherwise the search text is
                // used. Both calls receive Count as the limit, and ToList runs the query once so
                // the count check and the rendering share one result.
                var packages = (string.IsNullOrWhiteSpace(this.page.Search) ? feed.GetPopularPackages(this.page.Count) : feed.Search(this.page.Search, this.page.Count)).ToList();

                if (packages.Count > 0)
                {
                    this.Controls.Add(
                        packages.Select(package =>
                        {
                            // Each package becomes an icon container plus a description, wrapped
                            // in a package-container div. The other lists build the same
                            // structure.
                            var iconContainer = new Div { Class = "icon-container" };
                            var description = new Div { Class = "description" };
                            var container = new Div
                            {
                                Class = "package-container",
                                Controls = { iconContainer, description }
                            };
                            // The feed type's name in lower case becomes a CSS class, which is
                            // what styles the icon for the feed type.
                            iconContainer.Classes.Add(feed.FeedType.ToString().ToLower());
                            // Packages that are not local get the remote-package badge over the
                            // icon.
                            if (!package.IsLocal)
                            {
                                iconContainer.Controls.Add(
                                    new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Package")
                                    {
                                        Class = "remote",
                                    }
                                );
                            }

                            // The repository URL is always the first list item. Local packages
                            // then get delete and edit links (each gated by its own permission),
                            // and remote packages get a pull link when FeedPull is allowed.
                            var links = new Ul(new Li(new Tag("code", package.RepositoryUrl)));
                            if (package.IsLocal)
                            {
                                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedDelete, feed.FeedId))
                                    links.Controls.Add(new Li(new A(DeleteBowerPackagePage.BuildUrl(feed.FeedId, package.Name), "delete").ToModalLink(true)));
                                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManagement, feed.FeedId))
                                    links.Controls.Add(new Li(new A(CreateOrEditBowerPackagePage.BuildUrl(feed.FeedId, package.Name), "edit").ToModalLink(true)));
                            }
                            else if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPull, feed.FeedId))
                            {
                                links.Controls.Add(new Li(new A(PullBowerPackagePage.BuildUrl(feed.FeedId, package.Name), "pull").ToModalLink(true)));
                            }

                            description.Controls.Add(new H3(package.Name), links);
                            return container;
                        })
                    );
                }
                else
                {
                    // A fixed message is shown when the query returns nothing, whether or not
                    // search text was given.
                    this.Controls.Add(
                        InfoBox.Info("There are no Bower packages in this feed.")
                    );
                }
            }
            catch (Exception ex)
            {
                // The error is logged through the page and then shown inline with its message, so
                // a listing failure does not break the rest of the page.
                this.page.LogError(ex);
                this.Controls.Add(
                    InfoBox.Error(Localization.ListPackagesPage.PackageList.ErrorListingPackages(ex.Message))
                );
            }

            return base.InitializeAsync();
        }
    }

    /// <summary>
    /// Lists legacy Debian packages grouped by display name, with one bullet list per matching
    /// version that shows the version and a permission-gated delete link.
    /// </summary>
    private sealed class LegacyDebianPackageList : Div
    {
        private readonly ListPackagesPage page;

        public LegacyDebianPackageList(ListPackagesPage listRepositoriesPage)
        {
            this.page = listRepositoriesPage;
            this.Class = "package-list";
        }

        /// <summary>
        /// Wraps the real work so that any exception becomes a logged error box. In that case the
        /// base initialization inside the internal method is not reached.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            try
            {
                await this.InitializeAsyncInternal();
            }
            catch (Exception ex)
            {
                this.page.LogError(ex);
                this.Controls.Add(
                    InfoBox.Error(Localization.ListPackagesPage.PackageList.ErrorListingPackages(ex.Message))
                );
            }
        }

        private async Task InitializeAsyncInternal()
        {
            using var db = new Data.DB.Context();

            var feed = this.page.Feed as DebianFeed;
            // Loads every package version of the feed (the four null arguments leave the other
            // filters unset) and keeps rows whose name contains the search text, ignoring case. It
            // then groups them by display name. Take applies to groups, so Count limits packages,
            // not versions; for example, Count 25 with "lib" yields at most 25 names, each with
            // all its matching versions.
            var packages = (
                from p in Data.DB.FeedPackageVersions_GetPackageVersions(feed.FeedId, null, null, null, null)
                where string.IsNullOrEmpty(this.page.Search) || p.Package_Name.Contains(this.page.Search, StringComparison.OrdinalIgnoreCase)
                select DebianPackage.FromTable(p) into p
                group p by p.DisplayName into grouping
                select grouping
            ).Take(this.page.Count).ToList();

            if (packages.Count > 0)
            {
                this.Controls.Add(
                    packages.Select(grouping =>
                    {
                        var iconContainer = new Div { Class = "icon-container" };
                        var description = new Div { Class = "description" };
                        var container = new Div
                        {
                            Class = "package-container",
                            Controls = { iconContainer, description }
                        };
                        iconContainer.Classes.Add(feed.FeedType.ToString().ToLower());

                        // The heading links to "#" and falls back to an empty string when a
                        // group's display name is null.
                        description.Controls.Add(new H3(new A("#", grouping.Key ?? "")));
                        foreach (DebianPackage package in grouping)
                        {
                            // Each version gets its own list: the version text, then a delete link
                            // built from component, name, version and architecture, hidden without
                            // FeedDelete permission.
                            description.Controls.Add(
                                new Ul(
                                    new Li(package.Version),
                                    new Li(new A(DeleteDebianPackagePage.BuildUrl(feed.FeedId, package.Component, package.Name, package.Version, package.Architecture, null), "delete").ToModalLink(true)) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedDelete, feed.FeedId) }
                                )
                            );
                        }

                        return container;
                    })
                );
            }
            else if (!string.IsNullOrEmpty(this.page.Search))
            {
                // With no matches, the message depends on whether search text was given: a
                // no-results message naming the search, or a no-local-packages message.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.NoSearchResults(feed.TypeInfo.PackageTypeName + "s", this.page.Search))
                );
            }
            else
            {
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.NoLocalPackages(feed.TypeInfo.PackageTypeName + "s"))
                );
            }

            await base.InitializeAsync();
        }
    }

    /// <summary>
    /// Lists legacy Maven artifacts: top downloads with no search, otherwise async search results,
    /// trimmed to Count, one card each with latest-release, delete and all-releases links.
    /// </summary>
    private sealed class LegacyMavenPackageList : Div
    {
        private readonly ListPackagesPage page;

        public LegacyMavenPackageList(ListPackagesPage page) => this.page = page;

        protected override async Task InitializeAsync()
        {
            this.Class = "package-list";

            try
            {
                var feed = this.page.Feed as MavenFeed;

                IEnumerable<MavenArtifact> query;
                if (string.IsNullOrWhiteSpace(this.page.Search))
                {
                    // Whitespace-only search counts as no search here, so it lists top downloads.
                    query = feed.EnumerateTopDownloads();
                }
                else
                {
                    var results = await feed.SearchAsync(this.page.Search);
                    query = results;
                }
                // Take is applied after either source, so both paths are limited to Count entries.
                // ToList makes the result enumerated once.
                var packages = query.Take(this.page.Count).ToList();

                if (packages.Count > 0)
                {
                    this.Controls.Add(
                        packages.Select(artifact =>
                        {
                            var iconContainer = new Div { Class = "icon-container" };
                            var description = new Div { Class = "description" };
                            var container = new Div
                            {
                                Class = "package-container",
                                Controls = { iconContainer, description }
                            };
                            iconContainer.Classes.Add(feed.FeedType.ToString().ToLower());
                            if (!artifact.IsLocal)
                            {
                                iconContainer.Controls.Add(
                                    new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Package")
                                    {
                                        Class = "remote",
                                    }
                                );
                            }

                            // Release links are built from the feed's base URL plus group and
                            // artifact id, for example base/org.example/app/1.2.3 for the latest
                            // release and base/org.example/app for all releases.
                            description.Controls.Add(
                                new H3($"{artifact.GroupId}/{artifact.ArtifactId}"),
                                new Ul(
                                    new Li("Latest Release:", new A($"{feed.ProGetBaseUrl}/{artifact.GroupId}/{artifact.ArtifactId}/{artifact.LatestVersion}", $"{artifact.LatestVersion}")),
                                    new Li(new A(DeleteLegacyMavenArtifactsPage.BuildUrl(feed.FeedId, artifact.GroupId, artifact.ArtifactId), "delete").ToModalLink()),
                                    new Li(new A($"{feed.ProGetBaseUrl}/{artifact.GroupId}/{artifact.ArtifactId}", "view all releases"))
                                ),
                                new Div(artifact.Description) { Class = "summary" }
                            );

                            return container;
                        })
                    );
                }
                else
                {
                    // One fixed message covers both an empty feed and a search with no hits.
                    this.Controls.Add(
                        InfoBox.Info("There are no Maven artifacts in this feed.")
                    );
                }
            }
            catch (Exception ex)
            {
                this.page.LogError(ex);
                this.Controls.Add(
                    InfoBox.Error(Localization.ListPackagesPage.PackageList.ErrorListingPackages(ex.Message))
                );
            }

            await base.InitializeAsync();
        }
    }

    /// <summary>
    /// Lists packages of any IPackageFeed. Before the list it shows connector warnings and a
    /// signing-key notice, and when nothing is found it shows a message chosen by feed type,
    /// connector count and search text.
    /// </summary>
    private sealed class PackageList : Div
    {
        private readonly ListPackagesPage page;

        public PackageList(ListPackagesPage listRepositoriesPage)
        {
            this.page = listRepositoriesPage;
            this.Class = "package-list";
        }

        /// <summary>
        /// Any exception from the internal build is logged and shown as a single error box instead
        /// of the list.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            try
            {
                await this.InitializeAsyncInternal();
            }
            catch (Exception ex)
            {
                this.page.LogError(ex);
                this.Controls.Add(
                    InfoBox.Error(Localization.ListPackagesPage.PackageList.ErrorListingPackages(ex.Message))
                );
            }
        }

        /// <summary>
        /// Interleaves a single space between spans, never before the first or after the last. For
        /// example, ["a", "b"] yields Span(a), " ", Span(b), and an empty source yields nothing.
        /// </summary>
        private static IEnumerable<object> GetSpans(IEnumerable<string> source)
        {
            var first = true;
            foreach (var s in source)
            {
                if (!first)
                    yield return " ";
                yield return new Span(s);
                first = false;
            }
        }

        private async Task InitializeAsyncInternal()
        {
            using var db = new Data.DB.Context();

            var feed = (IPackageFeed)this.page.Feed;
            // Sets the feed's connector filter usage to the browse-page value before the search
            // below runs on this feed instance.
            feed.ConnectorFilterUsage = ConnectorFilterUsage.BrowseFeedPage;

            var licensesRef = await db.Licenses_GetLicensesAsync();
            var licenses = licensesRef.LicenseUrls.ToDictionary(k => k.License_Url, v => licensesRef.Licenses_Extended.FirstOrDefault(l => l.License_Id == v.License_Id));

            // Each result is a list of metadata entries for one package. Take(Count) is applied
            // again on the results, so no more than Count packages are shown even if the search
            // returns more.
            var results = await feed.SearchLatestPackagesAsync(this.page.Search, this.page.Count, true, CancellationToken.None);
            var packages = results.Results.Take(this.page.Count).ToList();
            // Becomes true once a connector-updating warning is shown. It decides whether later
            // warnings get the explanatory paragraph and suppresses the generic empty-feed message
            // at the end.
            var errorAdded = false;

            // Connector errors reported by the search are listed in one warning box. The
            // index-lock check below runs only when there were no such errors.
            if (results.Errors.Count > 0)
            {
                this.Controls.Add(
                    InfoBox.Warning(
                        [
                            new P(Localization.ListPackagesPage.PackageList.ConnectorsError),
                            new Ul(from e in results.Errors select new Li(e))
                        ]
                    )
                );
            }
            else
            {
                foreach (var connector in feed.Connectors)
                {
                    if (connector is ILocalIndexFileConnector)
                    {
                        // Only connectors with a local index file are checked, and a lock held for
                        // this machine's name means that connector's index is being updated.
                        if (Data.DB.ConnectorIndexFiles_IsLockTaken(connector.ConnectorId, Environment.MachineName, null) == (YNIndicator)true)
                        {
                            var infoBox = InfoBox.Warning(
                                [
                                    new H2($"{connector.ConnectorName} is Currently Updating")
                                ]
                            );
                            // Only the first updating connector's warning gets the paragraph. Its
                            // text depends on whether any packages were found, and later
                            // connectors get just the heading.
                            if (!errorAdded)
                            {
                                infoBox.Controls.Add(
                                    new P(
                                        (packages.Count > 0 ? "The results below may not be up to date" : "There are no local packages in this feed"),
                                        "; see the ",
                                        new A(Connectors.ViewConnectorPage.BuildUrl(connector.ConnectorId, feed.FeedId), "connector overview page"),
                                        " for the latest status."
                                    )
                                );
                            }

                            this.Controls.Add(
                                infoBox
                            );
                            errorAdded = true;
                        }
                    }
                }
            }

            // Debian2 feeds that have a key ring but no signed public key get an informational box
            // about the legacy signing key.
            if (feed is Debian2Feed dfeed && dfeed.FeedConfig.FeedSigningKeyRing != null && dfeed.FeedConfig.SignedPublicKey == null)
            {
                this.Controls.Add(
                    InfoBox.Info(
                        [
                            new H2("Legacy Signing Key"),
                            new P("This feed is using a secret key generated in an earlier version of ProGet. If you experience no issues, you may continue to use it, but we \nrecommend either generating a new key or uploading your own PGP key to prevent potential issues and improve performance."),
                            new P("See our blog post at ", new A("https://blog.example/proget-2025-14-major-updates-to-debian-feeds", "ProGet 2025.14: Major Updates to Debian Feeds").With(a => a.Attributes["target"] = "_blank"), " for additional information.")
                        ]
                    )
                );
            }

            // Add packages OR a message saying why none were found
            if (packages.Count > 0)
            {
                // Each package is built through BuildPackageListAsync, so an error in one package
                // becomes its own error box and the others still render.
                foreach (var result in packages)
                {
                    this.Controls.Add(await this.BuildPackageListAsync(feed, result));
                }
            }
            else if (feed.Connectors.Count == 0 && string.IsNullOrEmpty(this.page.Search))
            {
                // If no local packages and don't have a search then show the onboarding
                this.Controls.Add(
                    new Onboarding.CuteInfoBox(
                        new H2($"Add or Import Your {feed.TypeInfo.PackageTypeName}s"),
                        new P(
                            "There are no local packages in this feed.  Before you can start using this feed, you will either need to add/publish a package or ",
                            new A(ImportPackagesPage.BuildUrl(feed.FeedId), "import packages from another server").ToModalLink(),
                            ". See our ",
                            feed.DocsUrl(),
                            " docs for more information."
                        ),
                        "migration.gif"
                    )
                );
            }
            else if (feed is Maven2Feed maven2Feed)
            {
                // Add connector specific messages if applicable
                // Maven connectors may have indexes that can be searched
                foreach (var mavenConnector in maven2Feed.Connectors)
                {
                    // Gets or creates the index-download scheduled task for this connector. A null
                    // or inactive task means the connector is not being indexed.
                    var task = FullMavenConnectorIndexScheduledTask.GetOrCreateTask(mavenConnector.Data);
                    if (task == null || !task.Active_Indicator)
                    {
                        // The message depends on IsPublicRepository: private connectors get a
                        // generic not-indexed note, and the public repository gets example search
                        // links.
                        this.Controls.Add(!mavenConnector.IsPublicRepository
                            ? InfoBox.Info($"The {mavenConnector.ConnectorName} is not currently being indexed; you can enable this on the Manage Feed page or try searching for artifacts by name such as \"my.company.com/my-app\".")
                            : InfoBox.Info("Maven Central is not currently indexed, which means you won't be able to browse remote artifacts. You can try searching for artifacts by name, such as ", new A("?Search=org.junit.jupiter/junit-jupiter-api", "org.junit.jupiter/junit-jupiter-api"), " or ", new A("?Search=org.apache.logging.log4j/log4j-core", "org.apache.logging.log4j/log4j-core"), ". Or, you can enable index downloading on the Manage Connector page.")
                            );
                        continue;
                    }

                    // See if there is a pending execution
                    var executions = Data.DB.Executions_GetExecutions(scheduledTaskId: task.ScheduledTask_Id, PageNumber_Indicator: 1);

                    // Any execution on the first page of this task's executions whose run-state
                    // code is not "C" counts as pending, and the first one found is reported.
                    var execution = executions.Where(e => e.ExecutionRunState_Code != "C").FirstOrDefault();
                    if (execution != null)
                    {
                        this.Controls.Add(InfoBox.Info(
                            $"The {mavenConnector.ConnectorName} is currently being indexed, and has been pending completion since {WUtil.FormatUtcDateTime(execution.Start_Date, DateTimeFormat.Short)}; administrators may ",
                            new A(ExecutionInProgressPage.BuildUrl(execution.Execution_Id), "see the execution progress"),
                            ", but you can still search for artifacts by name such as \"my.company.com/my-app\".")
                        );
                        continue;
                    }

                    // See if we can calculate the next time the index will be downloaded (based on the CRON)
                    try
                    {
                        // The trimmed cron text is parsed into a trigger, and at most one upcoming
                        // fire time is computed with no calendar. A bad expression or an empty
                        // result both end in the catch below.
                        var trigger = TriggerBuilder.Create().WithCronSchedule(task.CronExpression_Text.Trim()).Build();
                        var nextFiveTimes = TriggerUtils.ComputeFireTimes((IOperableTrigger)trigger, null, 1);
                        if (nextFiveTimes.Count == 0)
                            throw new InvalidOperationException("Trigger will not run.");

                        // Shows the first computed fire time in short UTC format, with example
                        // searches for artifacts by name.
                        this.Controls.Add(InfoBox.Info(
                            $"The {mavenConnector.ConnectorName} will download the Maven Index file on {WUtil.FormatUtcDateTime(nextFiveTimes[0].UtcDateTime, DateTimeFormat.Short)}. " +
                            "Until then, you will not be able to browse remote artifacts in this feed. You can try searching " +
                            "for artifacts by name, such as ", new A("?Search=org.junit.jupiter/junit-jupiter-api", "org.junit.jupiter/junit-jupiter-api"), " or ", new A("?Search=org.apache.logging.log4j/log4j-core", "org.apache.logging.log4j/log4j-core"), ". Or, you can manually download the index on the Manage Connector page.")
                        );
                    }
                    catch (Exception ex)
                    {
                        // Parse errors and the empty-schedule case are shown as a configuration
                        // error for that connector only. The loop then goes on to the next
                        // connector.
                        this.Controls.Add(InfoBox.Error($"The {mavenConnector.ConnectorName} has an invalid configuration for the scheduled index download: {ex.Message}"));
                    }
                }

                // Added after the per-connector messages whenever this Maven2 branch is taken,
                // including when the feed has no connectors but a search was given.
                this.Controls.Add(
                    new P("There are no local artifacts in this feed. Learn how to upload or deploy artifacts by reading our ", PrivobexDocsLink.Maven("Maven Feed"), " documentation.")
                );
            }
            else if (!string.IsNullOrEmpty(this.page.Search))
            {
                // A search with no hits is reported here only for feeds that are not Maven2,
                // because the Maven2 branch is checked first.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.NoSearchResults(feed.TypeInfo.PackageTypeName + "s", this.page.Search))
                );
            }
            else if (feed is PypiFeed)
            {
                // PyPI feeds get their own no-packages message once the search and Maven2 cases
                // have been ruled out.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.PyPi.NoPackagesFound)
                );
            }
            else if (feed is ConanFeed)
            {
                // Conan feeds get a message saying their connectors do not list recipes, plus a
                // documentation link.
                this.Controls.Add(
                    InfoBox.Info(
                        "There are no local recipes in this feed and Conan connectors do not support listing recipes. \nHowever, once you configure the Conan client to proxy all requests through this ProGet feed, you will start seeing cached recipes and packages.\nSee the ",
                        PrivobexDocsLink.Conan("Conan Feed Documentation"),
                        " to learn more."
                    )
                );
            }
            else if (!errorAdded)
            {
                // The generic empty-feed message is skipped when a connector-updating warning
                // already explains the empty list.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.NoPackagesWithConnectors(feed.TypeInfo.PackageTypeName + "s"))
                );
            }

            await base.InitializeAsync();
        }

        /// <summary>
        /// Wraps card building so an exception becomes an error box named after the first entry's
        /// display name, with the stack trace set as the box's Title.
        /// </summary>
        private async Task<SimplePageControl> BuildPackageListAsync(IPackageFeed feed, IReadOnlyList<IPackageMetadata> result)
        {
            try
            {
                return await this.ActuallyBuildPackageListAsync(feed, result);
            }
            catch (Exception ex)
            {
                return new InfoBox(
                    InfoBoxType.Error,
                    [
                        new H2("Error Displaying Package " + result[0].DisplayName),
                        "There was an error displaying the package: " + ex.Message
                    ]
                )
                {
                    Title = ex.StackTrace,
                };
            }
        }
        private async Task<Div> ActuallyBuildPackageListAsync(IPackageFeed feed, IReadOnlyList<IPackageMetadata> result)
        {
            // The first entry stands for the package for the name, icon, state, version and
            // summary. Only the Debian2 block below reads the other entries.
            var r = result[0];

            var iconContainer = new Div { Class = "icon-container" };
            var description = new Div { Class = "description" };
            var container = new Div
            {
                Class = "package-container",
                Controls = { iconContainer, description }
            };

            iconContainer.Classes.Add(feed.FeedType.ToString().ToLower());
            // The icon URL is placed inside a single-quoted CSS url() after percent-encoding
            // characters that could end it. Without an icon
            // URL the feed-type class alone styles the container.
            if (!string.IsNullOrEmpty(r.IconUrl))
                iconContainer.Style = $"background-image: url('{PackageHeader.EncodeCssUrl(r.IconUrl)}')";

            // Virtual packages get their own badge. Every other state except Local is marked
            // as coming from a connector.
            if (r.PackageState == FeedPackageState.Virtual)
            {
                iconContainer.Controls.Add(
                    new Img("/Resources/Images/Icons/package-virtual.30.png", "Virtual Package")
                    {
                        Class = "virtual",
                    }
                );
            }
            else if (r.PackageState != FeedPackageState.Local)
            {
                iconContainer.Controls.Add(
                    new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Package")
                    {
                        Class = "remote",
                    }
                );
            }

            // Detail items in order: the raw name when it differs from the display name, the
            // latest version, then the Debian2 distribution, component and architecture lists.
            var details = new Ul();
            if (r.DisplayName != r.Name)
                details.Controls.Add(new Li(r.Name));
            // The version link is shown only for a present, specified version, and it points to
            // the package overview for the package's PUrl.
            if (r.Version is not null && !r.Version.IsUnspecified)
                details.Controls.Add(new Li(Localization.ListPackagesPage.PackageList.Package.LatestVersion, new A(PackageOverviewPage.BuildUrl(feed.FeedId, r.PUrl), r.Version.ToString()) { Class = "version" }));

            if (feed is Debian2Feed)
            {
                // Cast is lazy, so an entry that is not IDebian2Package throws while the lists
                // below are enumerated. BuildPackageListAsync then turns that into an error box.
                var debianPackages = result.Cast<IDebian2Package>();
                // Each line shows distinct values across all entries, separated by spaces. For
                // example, distros "a", "a", "b" render as "a b".
                details.Controls.Add(
                    new Li(
                        new object[]
                        {
                            "Dist: ",
                            GetSpans(debianPackages.Select(p => p.Distro).Distinct())
                        }
                    ),
                    new Li(
                        new object[]
                        {
                            "Component: ",
                            GetSpans(debianPackages.Select(p => p.Component).Distinct())
                        }
                    ),
                    new Li(
                        new object[]
                        {
                            "Arch: ",
                            GetSpans(debianPackages.Select(p => p.Architecture).Distinct())
                        }
                    )
                );
            }

            // The heading links to the version list built from the PUrl's group and name. The
            // summary follows the details in its own div.
            description.Controls.Add(
                new H3(
                    new A(ListPackageVersionsPage.BuildUrl(feed.FeedId, r.PUrl.Name.Group, r.PUrl.Name.Name), r.DisplayName)
                ),
                details,
                new Div(r.Summary) { Class = "summary" }
            );

            return container;
        }
    }
}
