/*
 * Builds a modal that shows a feed's current path override in a text box and, on Save, writes the
 * trimmed text back to that feed and closes the modal. The feed row is loaded once while the
 * controls are built. The save callback captures that row and the text box, so the write targets
 * the loaded row's Feed_Id.
 */
using Privobex.ProGet.Data;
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

/// <summary>
/// Overrides where one feed stores its packages. A blank value means the default path is used.
/// Existing packages are not moved.
/// </summary>
[SandboxProhibited]
[PageTitle("Set Feed Path"), ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
[SecuredTaskRequired(ProGetSecuredTask.Feed_ManageProperties), CanonicalUrl("/administration/feeds/nuget/set-path")]
internal sealed class SetFeedPathOverridePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// The query string supplies this value, and BuildUrl produces that argument.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// The explicit interface member reports the same id through IScopedByFeed.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetFeedPathOverridePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The row is read directly, with no feed-type check, so any feed's override can be edited
        // here.
        var feed = DB.Feeds_GetFeed(this.FeedId);

        // 260 caps the override length.
        var txtFeedPath = new AhTextInput()
        {
            Value = feed.FeedPathOverride_Text,
            Placeholder = "use default path",
            MaxLength = 260
        };

        var saveButton = new PostBackButtonLink(
            "Save",
            () =>
            {
                // The trimmed value is stored as given. Whitespace-only input becomes an empty
                // string, not null.
                DB.Feeds_SetFeedProperty(
                    feedId: feed.Feed_Id,
                    FeedPathOverride_Text: txtFeedPath.Value?.Trim());

                // The modal closes only after the property write returns.
                CloseModalWindow(false);
            }
        );

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, new P("It is not recommended to override a single feed's storage location; doing so can greatly complicate administration and backup tasks. Also note that changing a feed's path will not move or copy any of the packages contained within it.")),
            new SlimFormField("Feed storage path:", txtFeedPath),
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}
