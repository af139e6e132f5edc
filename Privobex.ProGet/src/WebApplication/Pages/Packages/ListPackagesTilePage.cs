/*
 * Renders a feed's landing page as a grid of package tiles. CreateChildControls builds a banner
 * with the feed description and API endpoint, then a button row of usage instructions, feed
 * management, an optional list view and upload. The package grid itself is a nested PackageList
 * that AjaxContentRenderer loads after the page: it searches the feed's latest packages and
 * filters, orders and groups them from the feed's layout configuration. Each package becomes a
 * LinkBox through CreateResult, which turns a failing package into a warning tile so one bad entry
 * does not break the rest.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed class ListPackagesTilePage : ProGetSimplePage, IScopedByFeed
{
    public IPackageFeed PackageFeed { [return: NotNull] get; set; }
    /// <summary>
    /// Explicit interface member; it yields null rather than throwing when PackageFeed has not been
    /// set.
    /// </summary>
    int? IScopedByFeed.FeedId => this.PackageFeed?.FeedId;

    /// <summary>
    /// The feed name is URL-escaped, so a feed named "my feed" maps to "/feeds/my%20feed".
    /// </summary>
    public static string BuildUrl(FeedId feedId) => "/feeds/" + Uri.EscapeDataString(feedId.Name);

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(new JavascriptResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.js"));
        this.IncludeClientResource(new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.css"));

        // The dark-mode stylesheet is added after the base LinkBox stylesheet, so its rules come
        // later in the page.
        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.DarkMode.css"));
    }

    protected override void CreateChildControls()
    {
        this.Title = this.PackageFeed.FeedName;

        var banner = new ProGetBanner(
            this.PackageFeed.FeedName,
            new MarkdownTextElement(this.PackageFeed.Data.Feed_Description),
            new BannerSection($"{this.PackageFeed.TypeInfo.ApiEndpointTitle}:", new ClipboardBox(this.PackageFeed.ApiEndpointUrl) { Style = "font-size:75%; width:300px;" })
        )
        {
            { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() }
        };

        var multibutton = new MultiButtonLink();

        // On an edge node the usage-instruction links are left out; the upload link is also
        // withheld further down.
        if (!ProGetConfig.Licensing.EdgeNode)
        {
            foreach (var viewInstruction in FeedWebAss.GetVisibleFeedUsageInstructions(this.PackageFeed))
            {
                multibutton.AddLink(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(feedId: PackageFeed.FeedId, instructionId: viewInstruction.Id), viewInstruction.Name));
            }
        }

        // The manage link goes through ToSecuredLink with the ManageFeed task scoped to this
        // feed's id.
        multibutton.AddLink(new A(Localization.ListPackagesPage.FeedButtons.ManageFeed) { Href = ManageFeedPropertiesPage.BuildUrl(PackageFeed.FeedId) }.ToSecuredLink(ProGetSecuredTask.ManageFeed, PackageFeed.FeedId));
        // A missing FeedConfig or LayoutConfig counts as false, so the list-view link appears only
        // when it is explicitly enabled.
        if (PackageFeed.FeedConfig?.LayoutConfig?.ShowViewAsList == true)
        {
            multibutton.AddLink(new A(BuildUrl(PackageFeed.FeedId) + "?viewlist=true", "View as List"));
        }

        var upload = FeedWebAss.GetAddPackageLink(this.PackageFeed);
        // Visibility depends on the current user's UploadPackages right for this feed, but the
        // link is still only added on non-edge nodes.
        upload.Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.UploadPackages, this.PackageFeed.FeedId);

        if (!ProGetConfig.Licensing.EdgeNode)
            multibutton.AddLink(upload);

        this.MainContent.Add(
            banner,
            new ContentContainer(new ActionButtonContainer(multibutton))
            {
                Classes = { "list-tile-packages", this.PackageFeed.FeedName }
            }
        );
        // The package list is wrapped in AjaxContentRenderer, which shows the progress block until
        // the list has loaded; the type name is pluralized by appending "s".
        var list = new PackageList(this);
        var container = new ContentContainer();
        container.Controls.Add(
            new AjaxContentRenderer(list)
            {
                LoadingContent = new InfoBlock(Localization.ListPackagesPage.LoadingPackagesMessage(this.PackageFeed.TypeInfo.PackageTypeName + "s"))
                {
                    BlockType = InfoBlockType.Progress,
                    Solid = false
                }
            }
        );

        this.MainContent.Add(container);
    }

    protected override void AddSideBySideResources() => IncludeClientResource(new StylesheetResource("/pages/packages/listpackagestilepage.cs.css"));

    private sealed class PackageList : Div
    {
        /// <summary>
        /// The owning page gives access to the feed and to CreateResult, which builds each tile.
        /// </summary>
        private readonly ListPackagesTilePage page;

        public PackageList(ListPackagesTilePage listRepositoriesPage)
        {
            this.page = listRepositoriesPage;
            this.Class = "package-list";
        }

        /// <summary>
        /// Any failure while listing is logged against the page and shown as an error box holding
        /// the exception message, instead of propagating.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            try
            {
                await InitializeAsyncInternal();
            }
            catch (Exception ex)
            {
                Privobex.Diagnostics.LogSink.LogError(page, ex);

                Controls.Add(InfoBox.Error(Localization.ListPackagesPage.PackageList.ErrorListingPackages(ex.Message)));
            }
        }
        private async Task InitializeAsyncInternal()
        {
            var feed = this.page.PackageFeed;
            // Set before the search so the feed's connectors run in browse-page mode.
            feed.ConnectorFilterUsage = ConnectorFilterUsage.BrowseFeedPage;
            using var db = new Data.DB.Context();
            // The search fetches at least 1000 packages, or PackageCount if that is larger, so
            // filtering has enough input; PackageCount 20 gives maxCount 1000, and 2000 gives
            // 2000.
            var result = await feed.SearchLatestPackagesAsync(query: string.Empty, maxCount: Math.Max(1000, feed.FeedConfig?.LayoutConfig?.PackageCount ?? 50), includePrerelease: false);
            // Connector errors are shown as a warning list, but the packages that were found are
            // still displayed.
            if (result.Errors.Count > 0)
            {
                this.Controls.Add(InfoBox.Warning(new P(Localization.ListPackagesPage.PackageList.ConnectorsError), new Ul(result.Errors.Select(e => new Li(e)))));
            }
            var packageFilter = feed.FeedConfig?.LayoutConfig?.PackageFilter ?? [];
            // An empty or missing group filter accepts every group and an empty package filter
            // accepts every name; otherwise the package's group or name must match an entry,
            // ignoring case.
            bool Filter(IPackageMetadata p) => ((feed.FeedConfig?.LayoutConfig?.GroupFilter?.Length ?? 0) <= 0 || feed.FeedConfig.LayoutConfig.GroupFilter.Any(g => g.Equals(p.PUrl.Name.Group, StringComparison.OrdinalIgnoreCase))) && (packageFilter.Length == 0 || packageFilter.Any(name => name.Equals(p.PUrl.Name.Name, StringComparison.OrdinalIgnoreCase)));
            // Packages that are named in packageFilter sort by their position in it, and all
            // others get -1; with filter ["b","a"], b sorts before a.
            int OrderByName(IPackageMetadata p) => Array.FindIndex(packageFilter, name => name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));

            var allPackages = result.Results.Select(r => r[0]).Where(Filter);
            // The first PackageCount matches (default 50) are taken in search order and only then
            // sorted by filter position and name.
            var packagesToDisplay = allPackages.Take(feed.FeedConfig?.LayoutConfig?.PackageCount ?? 50).OrderBy(OrderByName).ThenBy(p => p.Name).ToList();

            // A group with a null key is titled "Default".
            TitledContainer CreateContainer(IGrouping<string, IPackageMetadata> g) => new(g.Key ?? "Default", new LinkBoxCollection(g.Select(this.page.CreateResult).ToArray<ILinkBoxItem>()));
            if (packagesToDisplay.Count > 0)
            {
                // With no group filter, every group becomes its own titled section.
                if ((feed.FeedConfig?.LayoutConfig?.GroupFilter?.Length ?? 0) <= 0)
                    this.Controls.Add(packagesToDisplay.GroupBy(p => p.PUrl.Name.Group, p => p).Select(g => CreateContainer(g)));
                else if (feed.FeedConfig.LayoutConfig.GroupFilter.Length == 1)
                {
                    // With exactly one group filter, the tiles are shown flat without a section
                    // title.
                    this.Controls.Add(new LinkBoxCollection(packagesToDisplay.Where(p => p.PUrl.Name.Group?.Equals(feed.FeedConfig.LayoutConfig.GroupFilter.Single(), StringComparison.OrdinalIgnoreCase) ?? false).Select(this.page.CreateResult).ToArray()));
                }
                else
                {
                    var groups = packagesToDisplay.GroupBy(p => p.PUrl.Name.Group, p => p);
                    // With several group filters, sections follow the filter's order, and filter
                    // entries that match no displayed package are skipped.
                    foreach (var groupFilter in feed.FeedConfig.LayoutConfig.GroupFilter)
                    {
                        var group = groups.FirstOrDefault(g => g.Key.Equals(groupFilter, StringComparison.OrdinalIgnoreCase));
                        if ((group?.Count() ?? 0) > 0)
                            this.Controls.Add(new TitledContainer(group.Key ?? "Default", new LinkBoxCollection(group.Select(this.page.CreateResult).ToArray())));
                    }
                }
            }
            else if (feed.Connectors.Count == 0)
                this.Controls.Add(InfoBox.Info(Localization.ListPackagesPage.PackageList.NoLocalPackages(feed.TypeInfo.PackageTypeName + "s")));
            else
                this.Controls.Add(InfoBox.Info(Localization.ListPackagesPage.PackageList.NoPackagesWithConnectors(feed.TypeInfo.PackageTypeName + "s")));

            // The base initialization runs only after all child controls have been added.
            await base.InitializeAsync();
        }
    }
    private LinkBox CreateResult(IPackageMetadata result)
    {
        try
        {
            return this.CreateResultInternal(result);
        }
        catch (Exception ex)
        {
            // Reading DisplayName or Version may itself throw, so the caption falls back to
            // "unknown".
            string text = null;
            try
            {
                text = $"{result.DisplayName} {result.Version}";
            }
            catch
            {
                text = "unknown";
            }
            // The fallback tile uses the feed-type icon and a "#" link, and carries the exception
            // message, with the stack trace in its Title.
            return new(LinkBoxIconType.Class, this.PackageFeed.FeedType.ToString().ToLower(), "#", text, new InfoBox(InfoBoxType.Warning, new H2($"Error Displaying Package {text}"), "There was an error displaying the package: " + ex.Message) { Title = ex.StackTrace });
        }
    }

    private LinkBox CreateResultInternal(IPackageMetadata result)
    {
        var iconType = LinkBoxIconType.Class;
        // By default the lower-cased feed type serves as a CSS icon class; a non-empty IconUrl
        // switches the tile to that image.
        var icon = this.PackageFeed.FeedType.ToString().ToLower();

        if (!string.IsNullOrEmpty(result.IconUrl))
        {
            iconType = LinkBoxIconType.Image;
            icon = result.IconUrl;
        }
        var box = new LinkBox(iconType, icon, PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, result.PUrl), $"{result.DisplayName} {result.Version}", new Div(result.Summary) { Class = "summary" });

        // Besides the overview link, each tile links to the version list for the package's group
        // and name.
        box.Controls.Add(new A(Packages.Versions.ListPackageVersionsPage.BuildUrl(this.PackageFeed.FeedId, result.PUrl.Name.Group, result.PUrl.Name.Name), "all versions") { Class = "all-versions" });

        return box;
    }
}
