/*
 * Renders a modal help page for one Helm feed: the id arrives in the query string, and
 * CreateChildControls loads that feed to show an info line naming it, a console-styled helm repo
 * add command built from its base URL, and a close button; BuildUrl makes the link carrying that
 * id.
 */
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Helm.Feeds;

/// <summary>
/// Modal page that shows the single helm command for registering this feed; viewing it needs only
/// feed view rights.
/// </summary>
[PageTitle("Helm Setup Help")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/helm-feeds/setup-help")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed class HelmSetupHelpPage : ProGetSimplePageBase, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Explicit implementation hands the same id to IScopedByFeed as a nullable int, which here
    /// always has a value.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<HelmSetupHelpPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed when rendering ends.
        using var feed = HelmFeed.GetHelmFeed(this.FeedId);

        // The command always registers the repository under the local name proget; the feed's own
        // name appears only in the info text.
        this.MainContent.Add(
            InfoBox.Info(new P("To add the ", feed.FeedName, " repository to your local list of chart repositories:")),
            new Element("code")
            {
                Class = "console",
                Controls = { new LiteralHtml("helm repo add proget " + feed.ProGetBaseUrl, true) }
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
