/*
 * Query-string properties identify the artifact by group, artifact ID and version, and BuildUrl
 * produces a link that fills them. CreateChildControls lists those coordinates under a warning,
 * next to a confirm button and a close button. On postback the confirm handler looks up the Maven
 * feed, deletes that single version, and closes the modal to the feed's package list.
 */
using Privobex.ProGet.Feeds.Maven;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Artifacts
{
    /// <summary>
    /// Modal confirmation that permanently deletes one Maven artifact version, gated by the
    /// manage-packages task and scoped to the feed in the query string.
    /// </summary>
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [PageTitle("Delete Artifact")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    [CanonicalUrl("/maven-artifacts/delete")]
    internal sealed class DeleteMavenArtifactPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string GroupId { get; set; }
        [QueryStringArgument]
        public string ArtifactId { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }

        /// <summary>
        /// Explicit interface member that exposes the feed ID as nullable to feed-scoped code; here
        /// it always has a value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Each Arg name matches one of the query-string properties above, so a link built here
        /// fills all four when the page loads.
        /// </summary>
        public static string BuildUrl(int feedId, string groupId, string artifactId, string version)
        {
            return HttpArgumentProvider.BuildUrl<DeleteMavenArtifactPage>(
                Arg("FeedId", feedId),
                Arg("GroupId", groupId),
                Arg("ArtifactId", artifactId),
                Arg("Version", version)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = "Delete " + this.ArtifactId + " " + this.Version;

            // The button is created before the layout so it can be passed into the
            // ActionButtonContainer below.
            var delete = new PostBackButtonLink()
            {
                InnerText = "Yes, Delete Artifact",
                ClickAsync = async () =>
                {
                    var feed = MavenFeed.GetMavenFeed(this.FeedId);

                    // The version is passed as the raw query-string text, without being parsed
                    // first.
                    await feed.DeleteArtifactVersionAsync(this.GroupId, this.ArtifactId, this.Version);
                    // Runs only if the delete completes without throwing; after a failure the
                    // modal stays open.
                    this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                }
            };

            this.MainContent.Add(
                new P("Are you sure you want to ", new B("permanently delete"), " this artifact?"),
                new Ul
                {
                    new Li("Group ID: ", new B(GroupId)),
                    new Li("Artifact ID: ", new B(ArtifactId)),
                    new Li("Version: ", new B(Version))
                },
                new ActionButtonContainer(delete, new CloseModalButtonLink())
            );
        }
    }
}
