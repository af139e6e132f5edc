/*
 * Edits one feed's storage path override in a modal. The text box starts with the stored override.
 * Save writes the trimmed text back through Feeds_SetFeedProperty and closes the modal. The
 * warning shown states that changing the path does not move existing packages.
 */
using System;
using Privobex.ProGet.Data.DB;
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

[PageTitle("Set Feed Path")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/nuget/set-path")]
internal sealed class SetFeedPathOverridePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<SetFeedPathOverridePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);
        // The placeholder tells the user that a blank box means the default path is used.
        // MaxLength limits how much can be typed into the input.
        var txtFeedPath = new AhTextInput
        {
            Value = feed.FeedPathOverride_Text,
            Placeholder = "use default path",
            MaxLength = 260,
        };

        var btnSave = new PostBackButtonLink("Save", () =>
        {
            // Trimming means a box that holds only spaces is saved as an empty string rather than
            // as whitespace, and stray spaces around a real path are dropped.
            var path = txtFeedPath.Value.Trim();
            DB.Feeds_SetFeedProperty(
                feed_Id: feed.Feed_Id,
                feedPathOverride_Text: path
            );

            this.CloseModalWindow();
        });

        AhControls.Add(this.MainContent,
            new InfoBox(InfoBoxType.Warning,
                new P("It is not recommended to override a single feed's storage location; doing so can greatly complicate administration and backup tasks. Also note that changing a feed's path will not move or copy any of the packages contained within it.")
            ),
            new SlimFormField("Feed storage path:", txtFeedPath),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}
