/*
 * Shows a modal that promotes one tag of a local Docker repository into another Docker feed. The
 * repository is loaded lazily from RepositoryId, and the same value supplies the feed scope and
 * the page content. When the page is built, it looks up the requested tag, builds the list of
 * target feeds the user may pull from and promote to, and renders a form. The Promote button's
 * handler reuses the captured repository, tag, target dropdown and comments box. It reports
 * failures in the shared error box instead of closing the modal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [ModalPage, PageTitle("Promote Image"), SecuredTaskRequired(ProGetSecuredTask.PullPackages), CanonicalUrl("/docker-pages/tags/promote")]
    internal sealed class PromoteTagPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Lazy so the lookup reads RepositoryId when Value is first used, after the query string
        /// has been bound, rather than in the constructor while it is still 0. It also gives a
        /// single database call per page instance.
        /// </summary>
        private readonly Lazy<DockerRepositories_Extended> repository;

        [QueryStringArgument]
        public int RepositoryId { get; set; }

        [QueryStringArgument]
        public string Tag { get; set; }

        int? IScopedByFeed.FeedId
        {
            // A missing repository yields a null feed scope rather than an exception.
            get => this.repository.Value?.Feed_Id;
        }

        public PromoteTagPage()
        {
            this.repository = new Lazy<DockerRepositories_Extended>(() => DB.DockerImages_GetRepository(this.RepositoryId));
        }

        public static string BuildUrl(int repositoryId, string tag)
        {
            return HttpArgumentProvider.BuildUrl<PromoteTagPage>(
                Arg("RepositoryId", repositoryId),
                Arg("Tag", tag)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            var repository = this.repository.Value;

            // Unknown repositories and repositories that are not local both close the modal
            // without rendering anything.
            if (repository == null || !repository.IsLocal)
            {
                this.CloseModalWindow();
                return;
            }

            using (DockerFeed feed = DockerFeed.GetDockerFeed(this.repository.Value.Feed_Id))
            {
                // Tag_Name is matched case-insensitively, and the first match wins, so a query
                // string of "LATEST" finds a stored "latest".
                var tags = await feed.GetRepositoryTagsAsync(this.repository.Value.Repository_Name, false);
                var srcTag = tags.FirstOrDefault(t => string.Equals(t.Tag_Name, this.Tag, StringComparison.OrdinalIgnoreCase));

                // A tag that no longer exists closes the modal, as an unknown repository does.
                if (srcTag == null)
                {
                    this.CloseModalWindow();
                    return;
                }

                this.Title = $"Promote {repository.Repository_Name} from {feed.FeedName}";

                // A target feed must be a different feed, be of type "Docker", and grant the user
                // both PullPackages and PromotePackages. For example, with Docker feeds A (the
                // source), B and C, and promote rights only on C, the list is just C.
                var feeds = DB.Feeds_GetFeeds(false)
                    .Where(f => f.Feed_Id != feed.FeedId)
                    .Where(f => f.FeedType_Name == "Docker")
                    .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, f.Feed_Id))
                    .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackages, f.Feed_Id))
                    .OrderBy(f => f.Feed_Name)
                    .ToList();

                var ctlError = new InfoBox
                {
                    BoxType = InfoBoxType.Error,
                    Visible = false
                };

                // With no targets, anonymous users are sent to the login page instead. Signed-in
                // users see only the error box and a Close button.
                if (feeds.Count == 0)
                {
                    if (WebUserContext.IsAnonymous)
                    {
                        this.CloseModalWindow(LogInPage.BuildUrl(true));
                        return;
                    }

                    ctlError.Controls.Add(new P($"There are no available feeds to promote the {repository.Repository_Name}:{this.Tag} image to."));
                    ctlError.Visible = true;
                    this.MainContent.Add(ctlError, new ActionButtonContainer(new CloseModalButtonLink()));
                    return;
                }

                var ddlToFeed = new SelectList(feeds.Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString())));

                var txtComments = new AhTextArea
                {
                    Placeholder = "No comments",
                    Rows = 3
                };

                var btnPromote = new PostBackButtonLink
                {
                    InnerText = "Promote",
                    ClickAsync = async () =>
                    {
                        try
                        {
                            // A missing or non-numeric selection becomes feed id 0.
                            var feedId = AH.ParseInt(ddlToFeed.SelectedValue) ?? 0;

                            // Privileges are checked again for the feed actually posted, because
                            // the value comes from the request rather than from the filtered list
                            // built above.
                            WebUserContext.ValidatePrivileges(ProGetSecuredTask.PromotePackages, feedId);
                            // The handler opens its own source and target feeds instead of using
                            // `feed`, which the enclosing using block disposes when this method
                            // returns.
                            using (DockerFeed fromFeed = DockerFeed.GetDockerFeed(repository.Feed_Id))
                            using (DockerFeed toFeed = DockerFeed.GetDockerFeed(feedId))
                            {
                                // Passes the stored tag name from srcTag rather than the
                                // query-string casing, together with the entered comments and the
                                // request's cancellation token.
                                await fromFeed.PromoteImageAsync(repository.Repository_Name, srcTag.Tag_Name, toFeed, txtComments.Value, null, this.Context.CancellationToken);
                                // Reached only if promotion completes without throwing; the modal
                                // then closes.
                                this.CloseModalWindow(true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception, including a failed privilege check, is shown as a
                            // message in the existing error box, and the modal stays open.
                            ctlError.Controls.Add(new P("An error occurred promoting the image: " + ex.Message));
                            ctlError.Visible = true;
                        }
                    }
                };

                // ctlError is added first and stays hidden until the handler reports an error.
                this.MainContent.Add(
                    ctlError,
                    new SlimFormField("To feed:", ddlToFeed),
                    new SlimFormField("Comments:", txtComments),
                    new ActionButtonContainer(
                        btnPromote,
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
