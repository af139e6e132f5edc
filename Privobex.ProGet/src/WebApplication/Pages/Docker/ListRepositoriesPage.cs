/*
 * Renders the repository list for one container registry feed, chosen by the FeedId query
 * argument. CreateChildControls loads the feed and builds the search box, the page-size select, a
 * button strip and a banner. It then passes the listing to RepositoriesList, which an
 * AjaxContentRenderer displays. SimpleFilter receives that list and both inputs, keyed by the
 * Search and Count property names. RepositoriesList reads the same page properties and fetches
 * repositories asynchronously. It adds warning and info boxes, then builds one card per repository
 * through BuildContainerDivAsync.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Documentation;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Packages.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Loc = Privobex.ProGet.WebApplication.Localization.ListRepositoriesPage;

namespace Privobex.ProGet.WebApplication.Pages.Docker;

[CanonicalUrl("/containers/registry")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeeds)]
internal sealed class ListRepositoriesPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    /// <summary>
    /// Optional. A value of zero or less, which is the default when the argument is absent, means
    /// no limit, because InitializeAsync applies Take only when Count is greater than 0.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Search { get; set; }

    /// <summary>
    /// Exposes the feed ID as a nullable int for IScopedByFeed. This relies on FeedId converting to
    /// int?.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<ListRepositoriesPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // An unknown feed ID throws a 404 before any control is built. The feed is disposed when
        // this method returns, so RepositoriesList opens its own instance.
        using var feed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, $"Container registry (ID={FeedId.Id}) not found.");
        this.Title = feed.FeedName;

        var searchInput = new AhTextInput();
        // These are the page sizes offered. For example, choosing 50 limits the list to the first
        // 50 repositories returned.
        var countSelect = new Select(new int[] { 25, 50, 100, 500, 1000 }.Select(n => new Option(n.ToString())));
        var repositoriesList = new RepositoriesList(this);

        // The keys must match the query-argument property names Search and Count so that each
        // input lines up with the argument it filters.
        this.HeadContent.Add(new SimpleFilter(repositoriesList)
        {
            { nameof(Search), searchInput },
            { nameof(Count), countSelect }
        });

        var buttons = new MultiButtonLink();
        foreach (var feedInstruction in FeedWebAss.GetVisibleFeedUsageInstructions(feed))
        {
            buttons.AddLink(new A(FeedUsageInstructionsPage.BuildUrl(this.FeedId, feedInstruction.Id), feedInstruction.Name).ToModalLink());
        }

        // The push and import buttons are wrapped with ToSecuredLink for ManagePackages on this
        // feed. The instruction links above are left unsecured beyond the page's own ViewFeeds
        // requirement.
        buttons.AddLink(new A(Loc.FeedButtons.PushImage)
        {
            Href = PushDockerImagePage.BuildUrl(this.FeedId)
        }.ToModalLink().ToSecuredLink(ProGetSecuredTask.ManagePackages, this.FeedId));

        buttons.AddLink(new A("Import Images")
        {
            Href = ImportWithImporterPage.BuildUrl(this.FeedId.Id)
        }.ToModalLink().ToSecuredLink(ProGetSecuredTask.ManagePackages, this.FeedId));

        (this.MainContent).Add(
            new ProGetBanner(
                this.FeedId.Name,
                new MarkdownTextElement(feed.Data.Feed_Description),
                new BannerSection(new Label(Loc.Banner.Search), searchInput),
                new BannerSection(new Label(Loc.Banner.Count), countSelect),
                new BannerSection(new Label(Loc.Banner.ImagePrefix), new ClipboardBox(feed.ProGetBaseUrl))
            )
            {
                { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() }
            },
            new ContentContainer(
                new FeedNavigation(feed, buttons)
            ),
            new ContentContainer(
                new AhHiddenInput(),
                new AjaxContentRenderer(repositoriesList)
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("~/Pages/Docker/ListRepositoriesPage.css"));
    }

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
            // Opens a separate feed instance by the page's ID rather than reusing the one from
            // CreateChildControls, which that method disposes.
            using var feed = DockerFeed.GetDockerFeed(this.page.FeedId);
            var resultSet = await feed.GetRepositoriesAsync(this.page.Search);
            var resultItors = resultSet.Results;
            var errors = resultSet.Errors;

            // Connector errors do not stop the listing. They appear as a warning box with one list
            // item per error, and any results still render below it.
            if (errors.Count > 0)
                Controls.Add(InfoBox.Warning(
                    new P(Loc.Connectors.ErrorMessage),
                    new Ul(errors.Select(e => new Li(e)))
                ));


            // This notice is shown when any connector disallows Docker repository listing or is
            // Docker Hub. It appears whether or not results exist.
            if (feed.Connectors.Any(c => !c.AllowDockerRepositoryListing || c.IsDockerHub))
            {
                this.Controls.Add(InfoBox.Info(
                    new B(Loc.Connectors.DockerRepositoryListing.Title),
                    Loc.Connectors.DockerRepositoryListing.Message
                ));
            }

            // There are three outcomes: results, limited by a positive Count (for example, Count
            // 25 with 40 results shows 25); an empty search, whose message includes the search
            // text; or an empty registry. Both empty messages form the plural by appending "s" to
            // the package type name.
            if (resultItors.Any())
            {
                this.Controls.Add((this.page.Count > 0 ? resultItors.Take(this.page.Count) : resultItors).Select(BuildContainerDivAsync));
            }
            else if (!string.IsNullOrEmpty(this.page.Search))
            {
                this.Controls.Add(InfoBox.Info(Loc.RepositoryList.NoRepositoriesFoundSearchMessage(feed.TypeInfo.PackageTypeName + "s", this.page.Search)));
            }
            else
            {
                this.Controls.Add(InfoBox.Info(Loc.RepositoryList.NoRepositoriesFound(feed.TypeInfo.PackageTypeName + "s")));
            }
            // The base initialization runs only after all child controls for this list have been
            // added.
            await base.InitializeAsync();
        }



        /// <summary>
        /// Builds one repository card: an icon container, plus a description block holding the
        /// linked name heading, the latest-tag list and a description paragraph. It runs
        /// synchronously.
        /// </summary>
        private Div BuildContainerDivAsync(Data.Tables.DockerRepositories_Extended result)
        {
            // Prefers the canonical tag name over the latest tag name. When both are null it
            // returns an "untagged" block with a tooltip instead of a link.
            object getTagLink(Data.Tables.DockerRepositories_Extended image)
            {
                var targetTagName = image.Latest_Canonical_Tag_Name ?? image.Latest_Tag_Name;

                if (targetTagName == null)
                {
                    var untaggedBlock = new InfoBlock("untagged")
                    {
                        BlockType = InfoBlockType.Normal,
                        Solid = false,
                    };
                    untaggedBlock.Attributes.Add("title", "this may be automatically deleted");
                    return untaggedBlock;
                }

                return new A(TagOverviewPage.BuildUrl(image.Feed_Id, image.Repository_Name, targetTagName), targetTagName);
            }

            var outerDiv = new Div
            {
                Class = "package-container"
            };

            var iconDiv = new Div { Class = "icon-container" };
            var descriptionDiv = new Div { Class = "description" };
            outerDiv.Controls.Add(iconDiv, descriptionDiv);

            iconDiv.Classes.Add("docker");

            // A non-empty icon URL becomes an inline background image. The "docker" class is added
            // either way.
            if (!string.IsNullOrEmpty(result.RepositoryIcon_Url))
            {
                iconDiv.Style = "background-image: url('" + result.RepositoryIcon_Url + "')";
            }

            // Any repository that is not local gets the remote overlay icon.
            if (!result.IsLocal)
            {
                iconDiv.Controls.Add(new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository"));
            }

            P descriptionParagraph;
            // The description is chosen in priority order: remote text first, then cached text (a
            // null Cached_Indicator counts as false), then the local placeholder when there is no
            // short description, and otherwise the short description itself.
            if (result.IsRemote)
                descriptionParagraph = new P(new I(Loc.RepositoryList.RemoteDescription));
            else if (result.Cached_Indicator ?? false)
                descriptionParagraph = new P(new I(Loc.RepositoryList.CachedDescription));
            else if (string.IsNullOrEmpty(result.ShortDescription_Text))
                descriptionParagraph = new P(new I(Loc.RepositoryList.LocalDescription));
            else
                descriptionParagraph = new P(result.ShortDescription_Text);

            var versionList = new Ul();
            // A latest-tag entry appears only when a latest image ID exists. Even then, getTagLink
            // can return the untagged block if both tag names are null.
            if (result.Latest_DockerImage_Id.HasValue)
            {
                versionList.Controls.Add(
                    new Li(Loc.RepositoryList.LatestTag, getTagLink(result))
                    {
                        Class = "version"
                    }
                );
            }

            // A null repository name renders as empty link text.
            descriptionDiv.Controls.Add(
                new H3(new A(RepositoryOverviewPage.BuildUrl(this.page.FeedId, result.Repository_Name), result.Repository_Name ?? "")),
                versionList,
                descriptionParagraph
            );

            return outerDiv;
        }
    }
}
