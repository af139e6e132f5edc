/*
 * Shows a modal where a feed manager picks one of two ways to add a Maven artifact to a feed, each
 * leading to its own page for the same feed id. The page changes nothing itself; it only links
 * onward.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Artifacts
{
    [CanonicalUrl("/maven-artifacts/add")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [PageTitle("Add Maven Artifact")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    internal sealed class AddMavenArtifactPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Explicit interface implementation that hands the non-nullable query-string feed id to
        /// IScopedByFeed as a nullable value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<AddMavenArtifactPage>(
                Arg("FeedId", feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // Both pick-list targets are built from this.FeedId, so a page opened for feed 7 links
            // to upload and pull pages for feed 7.
            AhControls.Add(
                this.MainContent,
                new P("Select how you'd like to add an artifact to the local repository."),
                new PickList(
                    new PickListItem(UploadMavenArtifactPage.BuildUrl(this.FeedId), "Upload Maven Artifact", "Uploads an artifact and POM using your browser."),
                    new PickListItem(PullMavenArtifactPage.BuildUrl(this.FeedId), "Pull from External Repository", "Pulls an artifact from another Maven repository (such as the central repository).")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
