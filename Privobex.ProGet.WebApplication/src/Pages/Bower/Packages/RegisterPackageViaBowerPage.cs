/*
 * Modal help page that tells the user to register a Bower package with the bower register command.
 * It links to the feed's usage instructions so bower can be configured first. It only renders text
 * and writes nothing.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Register Package using Bower")]
[CanonicalUrl("/bower-packages/add-package/register")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal sealed class RegisterPackageViaBowerPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Because the property is nullable, it also serves as the IScopedByFeed feed id through
    /// implicit interface implementation; when absent, no feed name is looked up.
    /// </summary>
    [QueryStringArgument]
    public int? FeedId { get; set; }

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<RegisterPackageViaBowerPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        string? feedName = null;
        if (this.FeedId.HasValue)
            feedName = DB.Feeds_GetFeed(this.FeedId, null).Feed_Name;

        // The command is shown with literal <name> and <url> placeholders for the user to replace.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Notice,
                new P("To register with Bower, use the following command (once you have ", new A("configured bower") { Href = FeedUsageInstructionsPage.BuildUrl(this.FeedId, null) }, "):")
            ),
            new Controls.ConsoleCode("bower register <name> <url>"),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
