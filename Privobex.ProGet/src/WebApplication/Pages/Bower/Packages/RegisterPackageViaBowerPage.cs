/*
 * Help-only modal for a Bower feed that shows the `bower register` command and links to the feed's
 * usage instructions for configuring Bower.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

/// <summary>
/// Help-only modal: it shows the command line for registering and saves nothing.
/// </summary>
[ModalPage(Height = 480, Width = 640)]
[PageTitle("Register Package using Bower")]
[CanonicalUrl("/bower-packages/add-package/register")]
[SecuredTaskRequired(ProGetSecuredTask.RegisterPackage)]
internal sealed class RegisterPackageViaBowerPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Being a public `int?`, this property also satisfies `IScopedByFeed.FeedId` directly, so no
    /// explicit interface member is needed as on the other feed pages.
    /// </summary>
    [QueryStringArgument]
    public int? FeedId { get; set; }

    /// <summary>
    /// Takes a non-nullable feed ID, so URLs built here always carry a feed.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<RegisterPackageViaBowerPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        string? feedName = null;
        // FeedId is optional here, so the feed name is looked up only when one is given.
        if (this.FeedId != null)
        {
            feedName = DB.Feeds_GetFeed(this.FeedId, null).Feed_Name;
        }

        // The info box links to the feed's usage instructions for configuring Bower, and only a
        // close button is offered.
        this.MainContent.Add(
            new InfoBox(default(InfoBoxType), new P("To register with Bower, use the following command (once you have ", new A("configured bower") { Href = FeedUsageInstructionsPage.BuildUrl((FeedId)this.FeedId) }, "):")),
            new ConsoleCode("bower register <name> <url>"),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
