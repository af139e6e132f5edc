/*
 * Renders a tile-style package browsing page for one feed. CreateChildControlsAsync checks the
 * Feed property, sends Docker and asset feeds to their own pages, and builds a banner and an
 * action-button menu. It then adds the package list, wrapped in an AJAX renderer that shows a
 * loading message. The nested PackageList reads the same Feed from its owning page when it
 * initializes, searches the feed, filters and orders the results by the layout configuration, and
 * groups them into titled link-box collections. Failures while listing, or while building a single
 * tile, are shown inline in the list area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Localization;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    /// <summary>
    /// Access requires the feed-browse task. The explicit IScopedByFeed member below exposes the
    /// feed id, or null when Feed is unset.
    /// </summary>
    [SecuredTaskRequired(ProGetSecuredTask.Feed_Browse)]
    internal sealed class ListPackagesTilePage : ProGetSimplePage, IScopedByFeed
    {
        public Feed? Feed { get; set; }

        int? IScopedByFeed.FeedId => Feed?.FeedId;

        /// <summary>
        /// Escapes the feed name so it stays in one path segment. For example, a feed named "my
        /// feed" gives "/feeds/my%20feed".
        /// </summary>
        public static string BuildUrl(FeedId feedId)
        {
            return "/feeds/" + Uri.EscapeDataString(feedId.Name);
        }

        /// <summary>
        /// Adds the LinkBox script and stylesheet used by the package tiles. The dark-mode
        /// stylesheet is added only when dark mode is on.
        /// </summary>
        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResource(new JavascriptResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.js"));

            this.IncludeClientResource(new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.css"));

            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.DarkMode.css"));
            }
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The feed stays open when this method returns, since the package list renders it later
            // through AJAX from the same Feed property.
            var feed = this.Feed;

            // A missing feed ends the request with 404 before any control is created.
            if (feed == null)
                throw new HttpException(404, "Feed not found.");

            // Docker and asset feeds are redirected to their own browsing pages, and nothing is
            // added to this page.
            if (feed.FeedType == FeedType.Docker)
            {
                Context.Response.Redirect(ListRepositoriesPage.BuildUrl(this.Feed.FeedId));
                return;
            }

            if (feed.FeedType == FeedType.Assets)
            {
                Context.Response.Redirect(BrowseAssetsPage.BuildUrl(feed.FeedName, null, false));
                return;
            }

            // Every other feed must implement IBrowsablePackageFeed. It supplies both the API
            // endpoint shown in the banner and the search that PackageList runs. A feed without it
            // fails with 400.
            var feedBrowser = feed as IBrowsablePackageFeed;
            if (feedBrowser == null)
                throw new HttpException(400, "Feed does not support browsing.");

            this.Title = feed.FeedName;
            // The banner shows the feed name, the description rendered as Markdown, and a copyable
            // API endpoint. It also has a breadcrumb back to the feed list.
            var banner = new ProGetBanner(this.Feed.FeedName, new MarkdownTextElement(this.Feed.FeedDescription), new BannerSection(feedBrowser.ApiEndpointTitle + ":", new ClipboardBox(feedBrowser.ApiEndpointUrl) { Style = "font-size:75%; width:300px;" }))
            {
                { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() }
            };

            var button = new MultiButtonLink();
            // Edge nodes get no usage instructions. An instruction is dropped only when its id is
            // in the hidden list. A null hidden list keeps every instruction, because the
            // comparison with true then fails.
            if (!ProGetConfig.Licensing.EdgeNode)
            {
                var usageInstructions = await FeedUrlProvider.GetFeedUsageInstructionsAsync(this.Feed)
                    .Where(i => feed.FeedConfig.HiddenUsageInstructionNames?.Contains(i.Id) != true)
                    .ToListAsync();
                if (usageInstructions.Count > 0)
                {
                    foreach (var instruction in usageInstructions)
                        button.AddLink(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.Feed.FeedId, instruction.Id), instruction.Name));
                }
            }

            // The manage link goes through ToSecuredLink, using the feed-manage task for this
            // feed.
            button.AddLink(
                new A(Localization.ListPackagesPage.FeedButtons.ManageFeed)
                {
                    Href = ManageFeedPropertiesPage.BuildUrl(this.Feed.FeedId)
                }.ToSecuredLink(ProGetSecuredTask.Feed_Manage, feed.FeedId)
            );
            
            // The list-view link reuses this page's own URL with viewlist=true added.
            if (feed.FeedConfig?.LayoutConfig?.ShowViewAsList == true)
                button.AddLink(new A(BuildUrl(feed.FeedId) + "?viewlist=true", "View as List"));


            // The add-package link is always built, but it is hidden from users without upload
            // rights for this feed. It is added to the menu only when this is not an edge node.
            var addPackageLink = FeedUrlProvider.GetAddPackageLink(feed);
            addPackageLink.Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Package_Upload, feed.FeedId);
            if (!ProGetConfig.Licensing.EdgeNode)
                button.AddLink(addPackageLink);

            // The feed name is added as an extra CSS class on the button container.
            this.MainContent.Add(
                banner,
                new ContentContainer(new ActionButtonContainer(button)) { Classes = { "list-tile-packages", this.Feed.FeedName } }
            );
            
            // PackageList keeps a reference to this page and reads Feed only when it initializes.
            // The listing therefore happens inside the AJAX renderer, and the loading block shows
            // until then. The loading message appends "s" to the package type name.
            var packageList = new PackageList(this);
            var content = new ContentContainer();
            content.Controls.Add 
            (
                new AjaxContentRenderer(packageList) 
                { 
                    LoadingContent = new InfoBlock(Localization.ListPackagesPage.LoadingPackagesMessage(feed.PackageTypeName + "s")) 
                    {
                        BlockType = InfoBlockType.Progress,
                        Solid = false
                    }
                }
            );
            this.MainContent.Add(content);
        }

        /// <summary>
        /// Adds the stylesheet for this page.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/packages/listpackagestilepage.cs.css"));
        }

        /// <summary>
        /// Div that holds the package tiles, or the message shown when there are none.
        /// </summary>
        private sealed class PackageList : Div
        {
            private readonly ListPackagesTilePage page;
            public PackageList(ListPackagesTilePage listRepositoriesPage)
            {
                this.page = listRepositoriesPage;
                this.Class = "package-list";
            }

            /// <summary>
            /// Any exception from the listing is logged against the page. An error box with the
            /// exception message then takes the place of the list.
            /// </summary>
            protected override async Task InitializeAsync()
            {
                try
                {
                    await this.InitializeAsyncInternal();
                }
                catch (Exception ex)
                {
                    LogSink.LogError(page, ex);
                    this.Controls.Add(InfoBox.Error(Localization.ListPackagesPage.PackageList.ErrorListingPackages(ex.Message)));
                }
            }

            private async Task InitializeAsyncInternal()
            {
                using var db = new Context();
                
                var feed = this.page.Feed;
                // Sets ConnectorFilterUsage to Never on the page's feed object before the search
                // runs.
                feed.ConnectorFilterUsage = ConnectorFilterUsage.Never;
                var feedBrowser = (IBrowsablePackageFeed)feed;

                // Requests 1000 results or PackageCount, whichever is larger; PackageCount
                // defaults to 50. For example, PackageCount 20 requests 1000, and PackageCount
                // 1500 requests 1500. The group and name filters below then work on this set.
                var results = await feedBrowser.SearchPackagesAsync(null, Math.Max(1000, feed.FeedConfig?.LayoutConfig?.PackageCount ?? 50), false);
                // Connector errors appear as a warning list, but the results returned are still
                // displayed.
                if (results.Errors.Count > 0)
                {
                    this.Controls.Add(InfoBox.Warning(
                      new P(Localization.ListPackagesPage.PackageList.ConnectorsError),
                      new Ul(results.Errors.Select(e => new Li(e)))
                     ));
                }

                // A missing package filter becomes an empty array, which lets every name through.
                var packageFilter = feed.FeedConfig?.LayoutConfig?.PackageFilter ?? new string[0];
                // A result passes when there is no group filter or its group matches one entry. It
                // must also pass the package filter the same way, by name. Both comparisons ignore
                // case. Take keeps the first PackageCount matches (default 50) in search order.
                // Only those are then sorted, first by position in the package filter and then by
                // name. Without a package filter, FindIndex returns -1 for every result, so only
                // name order applies.
                var displayableResults = results.Results
                    .Where(p =>
                                (
                                    (feed.FeedConfig?.LayoutConfig?.GroupFilter?.Length ?? 0) <= 0
                                    || feed.FeedConfig.LayoutConfig.GroupFilter.Any(g => g.Equals(p.Group, StringComparison.OrdinalIgnoreCase))
                                )
                                && (
                                    packageFilter.Length == 0
                                    || packageFilter.Any(name => name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
                                )
                    )
                    .Take(feed.FeedConfig?.LayoutConfig?.PackageCount ?? 50)
                    .OrderBy(p => Array.FindIndex(packageFilter, name => name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
                    .ThenBy(p => p.Name)
                    .ToList();

                if (displayableResults.Count > 0)
                {
                    // Without a group filter, results are grouped by Group. Each group is titled
                    // with its key, or "Default" when the group is null.
                    if ((feed.FeedConfig.LayoutConfig?.GroupFilter?.Length ?? 0) <= 0)
                    {
                        this.Controls.Add(
                            from r in displayableResults
                            group r by r.Group into g
                            select new TitledContainer(
                                g.Key ?? "Default",
                                new LinkBoxCollection(g.Select(result => GetLinkBox(feed, result)).ToArray())
                            )
                        );
                    }
                    else
                    {
                        // With exactly one group filter, the matching tiles are added flat, with
                        // no group title.
                        if (feed.FeedConfig.LayoutConfig.GroupFilter.Length == 1)
                        {
                            var packages = displayableResults
                                .Where(p => p.Group?.Equals(feed.FeedConfig.LayoutConfig.GroupFilter.Single(), StringComparison.OrdinalIgnoreCase) ?? false)
                                .Select(result => GetLinkBox(feed, result))
                                .ToArray();

                            this.Controls.Add(new LinkBoxCollection(packages));
                        }
                        else
                        {
                            // With several group filters, groups appear in the order of the filter
                            // list, not in result order. A filter entry with no matching results
                            // adds nothing.
                            var groups = displayableResults.GroupBy(p => p.Group, p => p);

                            foreach (var groupFilter in feed.FeedConfig.LayoutConfig.GroupFilter)
                            {
                                var group = groups.FirstOrDefault(g => g.Key.Equals(groupFilter, StringComparison.OrdinalIgnoreCase));

                                if (group?.Count() > 0)
                                {
                                    var packages = group
                                    .Select(result => GetLinkBox(feed, result))
                                    .ToArray();

                                    this.Controls.Add(new TitledContainer(group.Key ?? "Default", new LinkBoxCollection(packages)));
                                }

                            }
                        }
                    }
                }
                else
                {
                    // The empty-list message depends on the feed. A feed with no connectors
                    // reports no local packages. A Maven feed gets its own message. Any other feed
                    // with connectors gets a generic message.
                    if (feed.Connectors.Count == 0)
                        this.Controls.Add(InfoBox.Info(Localization.ListPackagesPage.PackageList.NoLocalPackages(feed.PackageTypeName + "s")));
                    else if (feed is MavenFeed)
                        this.Controls.Add(InfoBox.Info(Localization.ListPackagesPage.PackageList.Maven.NoMavenListing));
                    else
                        this.Controls.Add(InfoBox.Info(Localization.ListPackagesPage.PackageList.NoPackagesWithConnectors(feed.PackageTypeName + "s")));
                }

                // Base initialization is called at the end, after the child controls have been
                // added.
                await base.InitializeAsync();
            }

            /// <summary>
            /// If building one tile fails, an error tile is returned in its place, so the other
            /// packages still render. The tile name falls back to "unknown" if the id cannot be
            /// turned into text. The stack trace becomes the error box title.
            /// </summary>
            private static LinkBox GetLinkBox(Feed feed, BrowsablePackageInfo result)
            {
                try
                {
                    return GetLinkBoxInternal(feed, result);
                }
                catch (Exception ex)
                {
                    string name = null;
                    try
                    {
                        name = result.Id.ToString();
                    }
                    catch
                    {
                        name = "unknown";
                    }
                    return new LinkBox(
                        LinkBoxIconType.Class,
                        feed.FeedType.ToString().ToLower(),
                        "#",
                        name,
                        new InfoBox(InfoBoxType.Error, new H2("Error Displaying Package " + name), "There was an error displaying the package: " + ex.Message)
                        {
                            Title = ex.StackTrace
                        }
                    );
                }
            }

            private static LinkBox GetLinkBoxInternal(Feed feed, BrowsablePackageInfo result)
            {
                // Markdown summaries are rendered as Markdown. Plain text and any other format are
                // HTML-encoded.
                object summaryText = string.Empty;
                if (result.Summary.Format == TextFormat.Markdown)
                {
                    summaryText = new MarkdownTextElement(result.Summary.Text);
                }
                else if (result.Summary.Format == TextFormat.PlainText)
                {
                    summaryText = new LiteralHtml(result.Summary.Text, htmlEncode: true);
                }
                else
                {
                    summaryText = new LiteralHtml(result.Summary.Text, htmlEncode: true);
                }

                // When ShowTitleInsteadOfName is false, a non-blank PackageTitle wins. Otherwise
                // the flag chooses Title when true and Name when false. For example, flag false
                // with PackageTitle "Json Tools" and Name "json.tools" gives "Json Tools". Flag
                // false with a blank PackageTitle gives "json.tools".
                var displayName = result.ShowTitleInsteadOfName == false && string.IsNullOrWhiteSpace(result.PackageTitle) == false
                    ? result.PackageTitle
                    : result.ShowTitleInsteadOfName ? result.Title : result.Name;

                // The icon defaults to a CSS class named after the lower-cased feed type. It is
                // replaced by the package's icon image when IconUrl is set.
                var iconType = LinkBoxIconType.Class;
                var iconValue = feed.FeedType.ToString().ToLower();

                if (!string.IsNullOrEmpty(result.IconUrl))
                {
                    iconType = LinkBoxIconType.Image;
                    iconValue = result.IconUrl;
                }


                // The tile links to the package overview for the result id. Its caption is the
                // display name followed by the display version.
                var item = new LinkBox(
                    iconType,
                    iconValue,
                    PackageOverviewPage.BuildUrl(feed.FeedId, result.Id),
                    displayName + " " + result.DisplayVersion,
                    new Div(summaryText) { Class = "summary" }
                );

                // Adds a second link to the version list, built from the package's group and name.
                item.Controls.Add(new A(ListPackageVersionsPage.BuildUrl(feed.FeedId, result.Group, result.Name), "all versions") { Class = "all-versions" });

                return item;
            }
        }
    }
}
