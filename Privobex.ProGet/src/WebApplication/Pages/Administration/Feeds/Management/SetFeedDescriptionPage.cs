/*
 * Edits a feed's markdown description in a modal page, with the feed chosen by the FeedId query
 * argument. The text area is filled from the loaded feed record. The save button's postback trims
 * the text and writes it only when it differs from that record, then closes the modal in either
 * case.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Set Feed Description")]
[CanonicalUrl("/administration/feeds/set-description")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetFeedDescriptionPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetFeedDescriptionPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);

        var txtDescription = new AhTextArea()
        {
            Placeholder = "no description",
            Value = feed.Feed_Description,
            Rows = 10,
            Style = "width:98%"
        };

        var saveBtn = new PostBackButtonLink("Save", () =>
        {
            var newDescription = txtDescription.Value.Trim();
            // The comparison is exact and case-sensitive against the value loaded for this
            // request, so a stored description with surrounding spaces counts as changed even when
            // the text is left untouched.
            if (feed.Feed_Description != newDescription)
            {
                DB.Feeds_SetFeedProperty(this.FeedId, feedDescription: newDescription);
            }

            base.CloseModalWindow();
        });

        this.MainContent.Add(
            new SlimFormField("Description (markdown):", txtDescription),
            new ActionButtonContainer(saveBtn, new CloseModalButtonLink())
        );
    }
}
