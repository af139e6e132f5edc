/*
 * Sets the drop path of one feed from a modal page, with the feed chosen by the FeedId query
 * argument. The text input starts with the feed's stored path. The save button's postback writes
 * the trimmed input back through Feeds_SetFeedProperty and then closes the modal. The page is
 * marked SandboxProhibited in addition to requiring the ManageFeeds task.
 */
using Privobex.ProGet.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[SandboxProhibited]
[PageTitle("Set Feed Drop Path")]
[CanonicalUrl("/administration/feeds/set-drop-path")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetDropPathPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetDropPathPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);

        var txtDropPath = new AhTextInput()
        {
            Value = feed.DropPath_Text,
            Placeholder = "disabled",
            MaxLength = 260
        };

        var saveBtn = new PostBackButtonLink("Save", () =>
        {
            // The id comes from the loaded feed record rather than the query value, and an input
            // that is cleared or holds only spaces is saved as an empty string.
            DB.Feeds_SetFeedProperty(feed.Feed_Id, dropPath: txtDropPath.Value.Trim());
            base.CloseModalWindow();
        });

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Information,
                new P("When specified, ProGet will periodically scan the feed's drop path for files to import. Once successfully imported, each file is then deleted from the drop path. To use this feature, the ProGet service must have permission to read and write from the directory specified here. See the ", PrivobexDocsLink.DropPath("Drop Path & Bulk Package Importing"), " documentation for more information.")),
            new SlimFormField("Feed drop path:", txtDropPath),
            new ActionButtonContainer(saveBtn, new CloseModalButtonLink())
        );
    }
}
