/*
 * Shows a modal form that promotes one tagged image from a local Docker repository to another
 * Docker feed. The repository is looked up lazily from RepositoryId, and that one lookup serves
 * both the feed scoping (IScopedByFeed.FeedId) and the page building. The page lists the active
 * Docker feeds where the user has both the promote and the access permission. If there are none,
 * it shows an error, or sends an anonymous user to the login page. If the source feed's config
 * names a PromoteToFeedId, that feed is the fixed target and the dropdown is hidden. On postback,
 * the handler checks permissions again, promotes the image and closes the modal; any failure shows
 * its message in a hidden error box.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [ModalPage]
    [PageTitle("Promote Image")]
    [CanonicalUrl("/docker-pages/tags/promote")]
    [SecuredTaskRequired(ProGetSecuredTask.PromoteBuilds)]
    internal sealed class PromoteTagPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Lazy, so the lookup runs at most once and only on first access, after query-string
        /// binding; in the constructor RepositoryId would still be 0.
        /// </summary>
        private readonly Lazy<Data.Tables.DockerRepositories_Extended?> repositoryLazy;

        public PromoteTagPage() => this.repositoryLazy = new Lazy<Data.Tables.DockerRepositories_Extended?>(() => Data.DB.DockerImages_GetRepository(this.RepositoryId));

        [QueryStringArgument]
        public int RepositoryId { get; set; }
        [QueryStringArgument]
        public string? Tag { get; set; }

        /// <summary>
        /// Null when the repository is not found, which leaves the page without a feed scope.
        /// </summary>
        int? IScopedByFeed.FeedId => this.repositoryLazy.Value?.Feed_Id;

        public static string BuildUrl(int repositoryId, string tag) => HttpArgumentProvider.BuildUrl<PromoteTagPage>(
            Arg(nameof(RepositoryId), repositoryId),
            Arg(nameof(Tag), tag)
        );

        protected override async Task CreateChildControlsAsync()
        {
            // Missing and non-local repositories both stop rendering with an exception, so
            // everything below deals with a local repository.
            var repository = this.repositoryLazy.Value ?? throw new Exception($"Repository ID={this.RepositoryId} Not Found");
            if (!repository.IsLocal) throw new Exception($"Repository {repository.Repository_Name} is not Local.");

            var feed = (DockerFeed)Feed.GetFeed(this.repositoryLazy.Value.Feed_Id);
            // Tag is passed as it came from the query string; a null result means no such image
            // and throws.
            var image = await feed.GetImageAsync(repository.Repository_Name, this.Tag) ?? throw new Exception($"Image {this.Tag} not found.");

            this.Title = $"Promote {repository.Repository_Name} from {feed.FeedName}";

            // A null manifest counts as not fat, so no warning is shown.
            if (image.Manifest?.IsFatManifest ?? false)
                this.MainContent.Add(InfoBox.Warning(new H2("Limitations for \"Fat Manifest\" Promotion"), "This is a \"Fat Manifest\" Image, and the sub-images will only be promoted if this feed and the target feed use Common Blob Storage.You will otherwise need to promote each sub-image independently."));

            // The candidates leave out the source feed, inactive feeds, non-Docker feeds and any
            // feed lacking either PromoteBuilds or AccessFeeds for this user, and are sorted by
            // name.
            var dockerFeeds = Data.DB.Feeds_GetFeeds(IncludeInactive_Indicator: false)
                .Where(f => f.Feed_Id != feed.FeedId)
                .Where(f => f.FeedType_Name == "Docker")
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromoteBuilds, f.Feed_Id, null))
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AccessFeeds, f.Feed_Id, null))
                .OrderBy(f => f.Feed_Name)
                .ToList();

            // Added to the page even when hidden, so the postback handler can fill it and make it
            // visible above the form.
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            if (dockerFeeds.Count == 0)
            {
                // With no usable targets, an anonymous user is more likely missing a login than
                // permissions, so the modal is closed toward the login page.
                if (WebUserContext.IsAnonymous)
                {
                    this.CloseModalWindow(LogInPage.BuildUrl(true));
                    return;
                }

                this.MainContent.AddRange(
                    InfoBox.Error($"There are no available feeds to promote the {repository.Repository_Name}:{this.Tag} image to."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );

                return;
            }

            var ddlToFeed = new Select(dockerFeeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));
            var txtComments = new AhTextArea { Placeholder = "No comments", Rows = 3 };

            var btnPromote = new PostBackButtonLink("Promote", async () =>
            {
                try
                {
                    using var fromFeed = (DockerFeed)Feed.GetFeed(repository.Feed_Id);
                    // A configured PromoteToFeedId takes precedence over the dropdown; with no
                    // config and a selection of "7", toFeedId is 7, and an unparseable selection
                    // gives 0.
                    var toFeedId = fromFeed.FeedConfig?.PromoteToFeedId ?? AH.ParseInt(ddlToFeed.SelectedValue) ?? 0;
                    // The configured target never went through the dropdown's permission filter,
                    // and the posted selection comes from the request, so both privileges are
                    // checked here again.
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.AccessFeeds, toFeedId);
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.PromoteBuilds, toFeedId);
                    using var targetFeed = (DockerFeed)Feed.GetFeed(toFeedId);

                    // On success, the parent page is refreshed so it shows the promoted tag; any
                    // exception lands in the catch and is shown in ctlError.
                    await fromFeed.PromoteImageAsync(repository.Repository_Name, this.Tag, targetFeed, txtComments.Value, cancellationToken: this.Context.CancellationToken);
                    this.CloseModalWindow(refreshParent: true);
                }
                catch (Exception ex)
                {
                    ctlError.Controls.Add(new P("An error occurred promoting the image: " + ex.Message));
                    ctlError.Visible = true;
                }
            });

            // Resolved only to show the fixed target's name.
            var toFeed = feed.FeedConfig?.PromoteToFeedId != null ? FeedCache.GetFeed((FeedId)feed.FeedConfig.PromoteToFeedId) : null;

            this.MainContent.AddRange(
                ctlError,
                new SlimFormField("From feed:", feed.FeedName),
                new SlimFormField("Tag:", this.Tag),
                new SlimFormField("To feed:", ddlToFeed) { Visible = feed.FeedConfig?.PromoteToFeedId == null },
                new SlimFormField("To feed:", toFeed?.Feed_Name) { Visible = feed.FeedConfig?.PromoteToFeedId != null },
                new SlimFormField("Comments:", txtComments),
                new ActionButtonContainer(btnPromote, new CloseModalButtonLink())
            );
        }
    }
}
