/*
 * A modal showing the npm command for publishing a package to the given feed. It links to that
 * feed's usage instructions for setting up npm first, and offers only a close button.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.Controls.SimpleHtml.A;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages;

using Web = Privobex.Web;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Publish Package using npm")]
[CanonicalUrl("/npm-packages/add-package/publish")]
[SecuredTaskRequired(ProGetSecuredTask.FeedManage)]
internal sealed class PushPackageViaNpmPage : ProGetSimplePage, Security.IScopedByFeed
{
    /// <summary>
    /// FeedId is nullable here, and this property itself satisfies the interface's nullable FeedId.
    /// </summary>
    [QueryStringArgument]
    public int? FeedId { get; set; }

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PushPackageViaNpmPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        string? feedName = null;
        if (this.FeedId != null)
            feedName = Data.DB.Feeds_GetFeed(this.FeedId, null).Feed_Name;

        // The "configured npm" link points at the feed's usage instructions page, built from
        // FeedId cast to the FeedId type.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Information,
                new P(
                    "To publish with npm, use the following command (once you have ",
                    new A("configured npm")
                    {
                        Href = FeedUsageInstructionsPage.BuildUrl((FeedId)this.FeedId)
                    },
                    "):"
                )
            ),
            new ConsoleCode("npm publish <package path>"),
            new ActionButtonContainer(
                new Web.Controls.ButtonLinks.CloseModalButtonLink()
            )
        );
    }
}
