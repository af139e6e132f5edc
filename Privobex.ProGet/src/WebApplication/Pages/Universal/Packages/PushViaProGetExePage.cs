/*
 * Shows, in a modal, the command-line call for pushing a package to the universal feed named by
 * FeedId. The feed is opened only to read its base URL into the command text.
 */
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

using Web = Privobex.Web;

[ModalPage]
[CanonicalUrl("/universal-packages/push")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
internal sealed class PushViaProGetExePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// feedId is optional, and a null value is passed on as a null argument.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => Web.HttpArgs.HttpArgumentProvider.BuildUrl<PushViaProGetExePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Disposed when the method ends, after its base URL has been read into the command text.
        using var feed = UPackFeed.GetUniversalFeed(this.FeedId);

        this.Title = "Push Packages Using upack.exe";

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Information,
                new P("To push or upload a package from the upack.exe executable, use the following command:")
            ),
            new Element("code")
            {
                Class = "console",
                InnerText = $"upack.exe push {feed.ProGetBaseUrl.TrimEnd('/')} <filename>.upack --user=<user>:<password>"
            },
            new ActionButtonContainer(
                new CloseModalButtonLink { InnerText = "Close" }
            )
        );
    }
}
