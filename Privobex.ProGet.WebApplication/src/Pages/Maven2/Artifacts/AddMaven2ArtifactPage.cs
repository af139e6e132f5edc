/*
 * Shows a modal offering two ways to add a Maven artifact to one feed, with FeedId taken from the
 * query string and also exposed through IScopedByFeed. Each pick-list entry links to another modal
 * page built with the same FeedId. One page uploads a POM file, and the other pulls an artifact
 * from an external repository.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
#nullable enable
namespace Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts;

[PageTitle("Add Maven Artifact")]
[CanonicalUrl("/maven2-artifacts/add")]
[SecuredTaskRequired(ProGetSecuredTask.EditFeeds)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddMaven2ArtifactPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds the link that opens this modal. FeedId is the only query argument, matching the
    /// single QueryStringArgument property the page reads back.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddMaven2ArtifactPage>(
        SimplePageBase.Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add an artifact to the local repository."),
            new PickList(
                new PickListItem(
                    UploadMaven2PomFilePage.BuildUrl(this.FeedId),
                    "Upload Maven Artifacts",
                    "Upload pom.xml and then additional artifacts using artifacts"
                ),
                new PickListItem(
                    PullMaven2ArtifactsPage.BuildUrl(this.FeedId),
                    "Pull from External Repository",
                    "Pulls an artifact from another Maven repository (such as the central repository)."
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
