/*
 * Renders the list of repositories in one Docker feed, with search and count filters, a menu of
 * usage-instruction and management links, at most one tip box for feed administrators, and a
 * repository list loaded by an Ajax renderer. CreateChildControlsAsync builds the page and hands
 * the page itself to the nested RepositoriesList. That list reads FeedId, Search and Count when it
 * initializes and opens its own feed instance. Each tip box has a hide button that calls the
 * static SetTipFlag Ajax method, which checks privileges again before storing the flag on the
 * feed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Functions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [CanonicalUrl("/containers/registry")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    internal sealed class ListRepositoriesPage : ProGetSimplePage, IScopedByFeed
    {
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int Count { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Search { get; set; }

        /// <summary>
        /// Returning the typed FeedId as int? relies on an implicit conversion defined on FeedId.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Only FeedId goes into the URL, so a built link shows every repository with no search
        /// filter.
        /// </summary>
        public static string BuildUrl(FeedId feedId)
        {
            return HttpArgumentProvider.BuildUrl<ListRepositoriesPage>(Arg("FeedId", feedId));
        }

        protected override async Task CreateChildControlsAsync()
        {
            // A missing feed becomes a 404 that names the requested id. The using declaration
            // disposes the feed when this method ends, and RepositoriesList opens its own instance
            // later.
            using var feed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, $"Container registry (ID={this.FeedId.Id}) not found.");
            this.Title = feed.FeedName;

            var txtSearch = new AhTextInput();

            // The options are plain text. Count is not checked against these five values, so any
            // integer in the query string is accepted.
            var ddlCount = new Select(new[] { 25, 50, 100, 500, 1000 }.Select(n => new Option(n.ToString())));

            var divRepositoriesList = new RepositoriesList(this);

            // The filter keys match the names of the Search and Count query-string properties, so
            // changing the inputs drives the list div. The same two controls are also placed in
            // the banner below.
            this.HeadContent.Add(new SimpleFilter(divRepositoriesList) { { "Search", txtSearch }, { "Count", ddlCount } });

            var button = new MultiButtonLink();

            // A null HiddenUsageInstructionNames hides nothing: the ?. call yields null, and null
            // != true keeps the entry.
            var endpoints = await feed.GetFeedUsageInstructionsAsync()
                .Where(i => feed.FeedConfig.HiddenUsageInstructionNames?.Contains(i.Id) != true)
                .ToListAsync();
            if (endpoints.Count > 0)
            {
                foreach (var dl in endpoints)
                {
                    button.AddLink(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(FeedId, dl.Id), dl.Name));
                }
            }


            // Both links come after the usage-instruction links. Each is shown only to users who
            // hold its task for this feed: AdministerFeed for the manage link and FeedWrite for
            // the push link.
            button.AddLink(new A(Localization.ListRepositoriesPage.FeedButtons.ManageFeed) { Href = ManageFeedPropertiesPage.BuildUrl(FeedId) }.ToSecuredLink(ProGetSecuredTask.AdministerFeed,this.FeedId));
            button.AddLink(new ModalHyperLink(PushDockerImagePage.BuildUrl(FeedId), Localization.ListRepositoriesPage.FeedButtons.PushImage).ToSecuredLink(ProGetSecuredTask.FeedWrite, this.FeedId));

            // The banner shows the image prefix (ProGetBaseUrl) in a copyable box and a breadcrumb
            // back to the feed list. The container below holds the menu, the tip from
            // CreateOutOfBoxExperience, and the Ajax-rendered repository list.
            this.MainContent.Add(
                new ProGetBanner(FeedId.Name, new MarkdownTextElement(feed.FeedDescription), 
                    new BannerSection(new Label(Localization.ListRepositoriesPage.Banner.Search), txtSearch),
                    new BannerSection(new Label(Localization.ListRepositoriesPage.Banner.Count), ddlCount),
                    new BannerSection(new Label(Localization.ListRepositoriesPage.Banner.ImagePrefix), new ClipboardBox(feed.ProGetBaseUrl))
                ) { { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() } }, 
                new ContentContainer(
                new AhHiddenInput(),
                new ActionButtonContainer(button),
                await this.CreateOutOfBoxExperience(feed.FeedId, feed.ProGetBaseUrl), 
                new AjaxContentRenderer(divRepositoriesList))
            );
        }

        /// <summary>
        /// Returns an empty list or exactly one info box. The checks run in order and the first
        /// match wins: empty feed, no downloads, re-tag tip, retention-rules tip, extra-registry
        /// tip. For example, a feed with content but zero downloads shows only the no-downloads
        /// box, even if no tips are hidden.
        /// </summary>
        private async Task<List<ISimpleControl>> CreateOutOfBoxExperience(int feedId, string baseUrl)
        {
            var controls = new List<ISimpleControl>();

            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AdministerFeed, null))
            {
                return controls;
            }

            var feedCache = FeedCache.GetFeedDashboard(this.FeedId);

            // With no dashboard entry there is nothing to decide from, so no tip is shown.
            if (feedCache == null)
            {
                return controls;
            }

            var feedConfig = FeedCache.GetConfig(feedCache);

            if (feedCache.Feed_Size == 0)
            {
                controls.Add(new InfoBox(
                    new H2(Localization.ListRepositoriesPage.OOBE.EmptyFeed.Title),
                    new P(Localization.ListRepositoriesPage.OOBE.EmptyFeed.Message),
                    new ActionButtonContainer(new ButtonLinks.OpenModalButtonLink(PushDockerImagePage.BuildUrl(feedId), Localization.ListRepositoriesPage.OOBE.EmptyFeed.PushImageButtonLink))));
            }
            else if (feedCache.Package_Download_Count <= 0)
            {
                controls.Add(new InfoBox(
                    new H2(Localization.ListRepositoriesPage.OOBE.NoDownloads.Title),
                    new P(Localization.ListRepositoriesPage.OOBE.NoDownloads.Message)));
            }
            else if (!feedConfig.HideFeedTips.HasFlag(FeedTips.TagVersions) && !feedConfig.HasRepackaged)
            {
                controls.Add(new InfoBox(
                    new H2(Localization.ListRepositoriesPage.OOBE.ReTag.Title),
                    new P(Localization.ListRepositoriesPage.OOBE.ReTag.Message(new A(Localization.ListRepositoriesPage.OOBE.ReTag.ManageFeedLink) { Href = ManageFeedPropertiesPage.BuildUrl(feedId) })),
                    new ActionButtonContainer(new ButtonLinks.ActionButtonLink(ActionHandlerDirective.Create(SetTipFlag, feedId, (int)FeedTips.TagVersions), Localization.ListRepositoriesPage.OOBE.HideTip) { RefreshOnClose = true, Class = "button solid grey" }))
                 );
            }
            else if(!feedConfig.HideFeedTips.HasFlag(FeedTips.RetentionRules) && DB.FeedRetentionRules_GetRules(feedId).Count <= 0)
            {
                controls.Add(new InfoBox(
                    new H2(Localization.ListRepositoriesPage.OOBE.RetentionRules.Title),
                    new P(Localization.ListRepositoriesPage.OOBE.RetentionRules.Message),
                    new P(Localization.ListRepositoriesPage.OOBE.RetentionRules.MoreInfo(PrivobexDocsLink.RetentionRules(null, Localization.ListRepositoriesPage.OOBE.RetentionRules.RetentionRulesLink))),
                    new ActionButtonContainer(
                        new ButtonLinks.ButtonLink(ManageFeedStoragePage.BuildUrl(feedId), Localization.ListRepositoriesPage.OOBE.RetentionRules.ManageStorageLink),
                        " ", new ButtonLinks.ActionButtonLink(ActionHandlerDirective.Create(SetTipFlag, feedId, (int)FeedTips.RetentionRules), Localization.ListRepositoriesPage.OOBE.HideTip) { RefreshOnClose = true, Class = "button solid grey" })
                    )
                );
            }
            else if(!feedConfig.HideFeedTips.HasFlag(FeedTips.CreateProGetRegistry) && (await DB.Feeds_GetFeedsAsync(YNIndicator.No)).Count(f => f.FeedType_Name.Equals(feedCache.FeedType_Name, System.StringComparison.OrdinalIgnoreCase)) <= 1)
            {
                // Like the other hide buttons, this one passes the flag as an int. RefreshOnClose
                // reloads the page so the chain above runs again and the next tip can appear.
                controls.Add(new InfoBox(
                    new H2(Localization.ListRepositoriesPage.OOBE.CreateAdditionalRegistry.Title),
                    new P(Localization.ListRepositoriesPage.OOBE.CreateAdditionalRegistry.Message),
                    new ActionButtonContainer(
                        new ButtonLinks.ButtonLink(CreateNewFeedPage.BuildUrl(), Localization.ListRepositoriesPage.OOBE.CreateAdditionalRegistry.CreateRegistryLink),
                        " ", 
                        new ButtonLinks.ActionButtonLink(ActionHandlerDirective.Create(SetTipFlag, feedId, (int)FeedTips.CreateProGetRegistry), Localization.ListRepositoriesPage.OOBE.HideTip) { RefreshOnClose = true, Class = "button solid grey" })
                ));
            }

            return controls;

        }
        /// <summary>
        /// Called from the client, so the flag comes in as an int and is cast back to FeedTips.
        /// Privileges are checked against the given feed id before the feed is opened.
        /// </summary>
        [AjaxMethod]
        public static void SetTipFlag(int feedId, int feedTips)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.AdministerFeed, feedId);

            using var feed = DockerFeed.GetDockerFeed(feedId);
            feed.SetTipFlag((FeedTips)feedTips);
        }
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource(@"/pages/docker/listrepositoriespage.cs.css"));
        }

        /// <summary>
        /// Filled through AjaxContentRenderer. It reads FeedId, Search and Count from the owning
        /// page.
        /// </summary>
        private sealed class RepositoriesList : Div
        {
            private readonly ListRepositoriesPage page;
            public RepositoriesList(ListRepositoriesPage listRepositoriesPage)
            {
                this.page = listRepositoriesPage;
                this.Class = "repository-list";
            }
            protected override async Task InitializeAsync()
            {
                using (var feed = DockerFeed.GetDockerFeed(this.page.FeedId))
                {
                    var resultSet = await feed.GetRepositoriesAsync(this.page.Search);
                    // A Count of zero or less becomes int.MaxValue, so Take returns every result.
                    // With Count=50 and 120 results, only the first 50 are shown.
                    var repos = resultSet.Results.Take(this.page.Count > 0 ? this.page.Count : int.MaxValue);
                    var errors = resultSet.Errors;

                    // Errors from the result set are listed in a warning above the repositories.
                    // The repositories are still shown.
                    if (errors.Count > 0)
                    {
                        this.Controls.Add(
                            InfoBox.Warning(
                                new P(Localization.ListRepositoriesPage.Connectors.ErrorMessage),
                                new Ul(errors.Select(e => new Li(e)))
                            )
                        );
                    }
                    // The notice appears when any connector has AllowDockerRepositoryListing off
                    // or IsDockerHub set.
                    if (feed.Connectors.Any(c => !c.AllowDockerRepositoryListing || c.IsDockerHub))
                    {
                        this.Controls.Add(InfoBox.Info(
                            new B(Localization.ListRepositoriesPage.Connectors.DockerRepositoryListing.Title),
                            Localization.ListRepositoriesPage.Connectors.DockerRepositoryListing.Message
                        ));
                    }

                    // repos is a lazy Take, so Any and the Select below each enumerate it.
                    // Vulnerabilities are fetched only when there is at least one repository.
                    if (repos.Any())
                    {
                        var feedVulnerabilities = await feed.GetVulnerabilitiesAsync(1000);
                        this.Controls.Add(
                            repos.Select(repo => this.BuildContainerDivAsync(repo, feed, feedVulnerabilities))
                        );
                    }
                    else if (!string.IsNullOrEmpty(this.page.Search))
                    {
                        this.Controls.Add(InfoBox.Info(Localization.ListRepositoriesPage.RepositoryList.NoRepositoriesFoundSearchMessage(
                                feed.PackageTypeName + "s",
                                this.page.Search
                        )));
                    }
                    else
                    {
                        this.Controls.Add(InfoBox.Info(Localization.ListRepositoriesPage.RepositoryList.NoRepositoriesFound(feed.PackageTypeName + "s")));
                    }

                    // Runs after every child control has been added.
                    await base.InitializeAsync();
                }
            }

            /// <summary>
            /// Builds one repository card: an icon block, then a description block with a name
            /// link, an optional latest-tag line and a one-line description.
            /// </summary>
            private Div BuildContainerDivAsync(DockerRepositories_Extended result, DockerFeed feed, PgvdVulnerabilities_GetVulnerabilities feedVulnerabilities)
            {
                var tag = new Div { Class = "package-container" };
                var iconDiv = new Div { Class = "icon-container" };
                var descriptionDiv = new Div { Class = "description" };

                tag.Controls.Add(iconDiv, descriptionDiv);

                iconDiv.Classes.Add("docker");
                if (!string.IsNullOrEmpty(result.RepositoryIcon_Url))
                {
                    // The icon URL is placed inside a single-quoted CSS url() and replaces the
                    // default docker icon.
                    iconDiv.Style = "background-image: url('" + result.RepositoryIcon_Url + "')";
                }
                // The remote badge depends on IsLocal, while the description below depends on
                // IsRemote. The two flags are read separately.
                if (!result.IsLocal)
                {
                    iconDiv.Controls.Add(new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository") { });
                }

                Element description;
                // The first match is used: remote text, then cached text, then generic local text
                // when there is no short description, and otherwise the repository's own short
                // description.
                if (result.IsRemote)
                {
                    description = new P(new I(Localization.ListRepositoriesPage.RepositoryList.RemoteDescription));
                }
                else if (result.Cached_Indicator == YNIndicator.Yes)
                {
                    description = new P(new I(Localization.ListRepositoriesPage.RepositoryList.CachedDescription));
                }
                else if (string.IsNullOrEmpty(result.ShortDescription_Text))
                {
                    description = new P(new I(Localization.ListRepositoriesPage.RepositoryList.LocalDescription));
                }
                else
                {
                    description = new P(result.ShortDescription_Text);
                }

                var details = new Ul() { };
                // The latest-tag line is added only when the repository has a latest image id.
                if (result.Latest_DockerImage_Id != null)
                {
                    details.Controls.Add(new Li(Localization.ListRepositoriesPage.RepositoryList.LatestTag, getTagLink(result)) { Class = "version" });
                }

                // Prefers the canonical tag name over the latest tag name. If both are null, it
                // returns an "untagged" warning block with a tooltip instead of a link.
                object getTagLink(DockerRepositories_Extended image)
                {
                    var tag = image.Latest_Canonical_Tag_Name ?? image.Latest_Tag_Name;
                    if (tag == null)
                    {
                        var block = new InfoBlock("untagged") { BlockType = InfoBlockType.Warning, Solid = false };
                        block.Attributes.Add("title", "this may be automatically deleted");
                        return block;
                    }
                    else
                    {
                        return new A(Docker.Repositories.Tags.TagOverviewPage.BuildUrl(image.Feed_Id, image.Repository_Name, tag), tag);
                    }
                }

                descriptionDiv.Controls.Add(
                    new H3(
                        new A(RepositoryOverviewPage.BuildUrl(page.FeedId, result.Repository_Name), result.Repository_Name ?? "")
                    ),
                    details,
                    description
                );

                return tag;
            }
        }
    }
}
