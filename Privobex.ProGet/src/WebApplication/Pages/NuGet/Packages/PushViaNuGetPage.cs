/*
 * Shows push instructions for one feed and picks a NuGet.exe variant or a Chocolatey variant by
 * the feed's type. The feed is loaded once. Its type picks the title and text, and its
 * ProGetBaseUrl is put into each displayed command as the source. Both branches end with only a
 * close button, so the page performs no action itself.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages;

[ModalPage]
[CanonicalUrl("/packages/add-package/push")]
[SecuredTaskRequired(ProGetSecuredTask.PushPackages)]
internal sealed class PushViaNuGetPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => FeedId;

    /// <summary>
    /// Unlike the other builders, this one takes a nullable feed id that defaults to null.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaNuGetPage>(SimplePageBase.Arg(nameof(PushViaNuGetPage.FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed object is disposable. The using declaration releases it when the method ends,
        // after all controls have been built from it.
        using var nugetFeed = NuGetFeed.GetNuGetFeed(this.FeedId);

        // Every feed type other than Chocolatey, including plain NuGet, gets the NuGet.exe
        // instructions.
        if (nugetFeed.FeedType != FeedType.Chocolatey)
        {
            this.Title = "Push Packages Using NuGet.exe";
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info,
                    new P("ProGet implements NuGet's protocols, so you can use any NuGet tool (nuget.exe, NuGet Package Explorer, etc) to publish packages to the feed."),
                    new P("To upload from the NuGet.exe executable, use the following command:")
                ),
                new ConsoleCode("NuGet.exe push <package path> [API key] -Source " + nugetFeed.ProGetBaseUrl),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        else
        {
            this.Title = "Push Packages Using Chocolatey";
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info,
                    new P("ProGet  implements NuGet's protocols, so you can use Chocolatey to publish packages to the feed."),
                    new P("To upload from Chocolatey, use the following command:")
                ),
                new ConsoleCode("cpush <package path> -source " + nugetFeed.ProGetBaseUrl),
                new B("Note: To use this command, you must have your API key saved for chocolatey.org or the source you want to push to."),
                new P("In order to save your API key, copy the access key from your chocolatey.org account into the following command: "),
                new ConsoleCode("NuGet SetApiKey <api key> -source " + nugetFeed.ProGetBaseUrl),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
