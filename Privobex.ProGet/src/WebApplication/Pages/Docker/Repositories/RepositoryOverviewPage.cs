/*
 * Renders the overview tab of a Docker repository. The feed, repository and repository name come
 * from the inherited page state. A repository marked remote gets only a note, with a secured link
 * to create a local repository. A local repository gets tag-and-push instructions built from the
 * feed's base URL. Below them, side by side, are a table of its ten most recently published images
 * and its markdown description.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
    [DockerPageUrl("overview")]
    [SecuredTaskRequired(ProGetSecuredTask.BrowseFeeds)]
    internal sealed class RepositoryOverviewPage : DockerRepositoryPageBase
    {
        protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Overview;
        /// <summary>
        /// Keeps this tab available for remote repositories as well, which is why
        /// AddContentControlsAsync branches on IsRemote.
        /// </summary>
        protected override bool SupportsRemoteRepositories => true;

        /// <summary>
        /// Builds the link through the shared repository URL builder, with this page type as the
        /// target.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string repositoryName) =>
            DockerRepositoryPageBase.BuildRepositoryUrl<RepositoryOverviewPage>(feedId, repositoryName);

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            // A remote repository shows no instructions, image table or description, only this
            // note.
            if(this.Repository.IsRemote)
            {
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Info,
                        new P(
                            $"{RepositoryName} is a remote repository from a connector. If you push an image to this feed (i.e. {this.Feed.ProGetBaseUrl}), then a local repository will be automatically created. You can also ",
                            new ModalHyperLink(EditRepositoryPage.BuildUrl(this.FeedId, this.RepositoryName), "create a local repository").ToSecuredLink(ProGetSecuredTask.CreateRepositories, this.FeedId),
                            "."
                        )
                    )
                );
            }
            else
            {
                content.Controls.Add(
                    new TitledContainer("Usage Instructions",
                        new P("To publish a container image to this registry, you must first retag it with the repository url, and then push it as follows:"),
                        new ConsoleCode($"docker tag {RepositoryName}:«tag-name» {this.Feed.ProGetBaseUrl}{RepositoryName}:«tag-name»"),
                        new ConsoleCode($"docker push " + this.Feed.ProGetBaseUrl + RepositoryName + ":«tag-name»"),
                        new P("Note that «tag-name» must be semver2-compliant or a permitted informational tag.") { Visible = this.Feed.EnableStrictVersioning }
                    )
                );
                // Tags are loaded once, before the rows are built. They are then used as a lookup
                // for images that have no canonical tag.
                var allTags = await this.Feed.GetRepositoryTagsAsync(this.RepositoryName, false).ConfigureAwait(false);

                var recentImagesBox = new TitledContainer(
                    "Recent Images",
                    new StyledTable(
                        new StyledTableHeaderRow("Tag", "Digest", "Published"),
                        DB.DockerImages_GetImages(this.FeedId, this.RepositoryName).OrderByDescending(i => i.Published_Date).Take(10).Select(
                            image => new StyledTableRow (
                                (image.Canonical_Tag_Name ?? allTags.FirstOrDefault(t => t.DockerImage_Id == image.DockerImage_Id)?.Tag_Name) is string tag
                                    ? new A(TagOverviewPage.BuildUrl((FeedId)image.Feed_Id, image.Repository_Name, tag), tag)
                                    : new InfoBlock("untagged") { BlockType = InfoBlockType.Warning, Solid = false, Attributes = { { "title", "this may be automatically deleted" } } },
                                DockerDigest.Parse(image.Image_Digest, null).ToHashString(1000).Substring(0,12),
                                WUtil.FormatUtcDateTime(image.Published_Date, DateTimeFormat.Full)
                            )
                        )
                    )
                );

                // The edit link here addresses the repository by its id rather than by feed and
                // name. It is secured by the same CreateRepositories task.
                var descBox = new TitledContainer(
                    new TitledContainerHeading("Repository Description", new ModalHyperLink(EditRepositoryPage.BuildUrl(this.Repository.DockerRepository_Id), "edit").ToSecuredLink(ProGetSecuredTask.CreateRepositories, this.FeedId)),
                    !string.IsNullOrEmpty(this.Repository.FullDescription_Text)
                        ? new MarkdownTextElement(this.Repository.FullDescription_Text)
                        : new P(
                            new I("No description provided")
                        )
                );

                content.Controls.Add(
                    new TwoColumnContainer(recentImagesBox, descBox)
                );
            }
        }
    }
}
