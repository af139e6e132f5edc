/*
 * Edits a feed's markdown description in a text area filled from the feed. Save stores the trimmed
 * text only when it differs from the value loaded when the page was built, then closes the modal.
 */
using System.ComponentModel;
using Privobex.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    [PageTitle("Set Feed Description")]
    [CanonicalUrl("/administration/feeds/set-description")]
    [ModalPage(MinimumHeight = 250, MinimumWidth = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
    internal sealed class SetFeedDescriptionPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<SetFeedDescriptionPage>(Arg("FeedId", feedId));
        }
        protected override void CreateChildControls()
        {
            var feed = DB.Feeds_GetFeed(this.FeedId);
            var txtDescription = new AhTextArea
            {
                Placeholder = "no description",
                Value = feed.Feed_Description,
                Rows = 10,
                Style = "width:98%"
            };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    var newDescription = txtDescription.Value.Trim();
                    // The check is ordinal and case-sensitive against the loaded value. Example:
                    // typing "Docs " when "Docs" is stored trims to "Docs", so nothing is written.
                    if (feed.Feed_Description != newDescription)
                    {
                        DB.Feeds_SetFeedProperty(
                            Feed_Id: this.FeedId,
                            Feed_Description: newDescription
                        );
                    }
                    // The modal closes whether or not a write happened.
                    this.CloseModalWindow(false);
                }
            );

            this.MainContent.Add(
                new SlimFormField("Description (markdown):", txtDescription),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

    }
}
