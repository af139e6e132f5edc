/*
 * Shows a modal page, scoped to one feed, that offers ways to add a Maven artifact. Its single
 * choice links to the POM upload page for the same feed.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts;

[PageTitle("Add Maven Artifact")]
[CanonicalUrl("/maven2-artifacts/add")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddMaven2ArtifactPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Explicit implementation, so the feed ID is reachable as a nullable int only through
    /// IScopedByFeed.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The argument is named after FeedId so that it binds back to that property when the page is
    /// opened.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddMaven2ArtifactPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add an artifact to the local repository."),
            new PickList(
                new PickListItem(UploadMaven2PomFilePage.BuildUrl(FeedId), "Upload Maven Artifacts", "Upload pom.xml and then additional artifacts using artifacts")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
