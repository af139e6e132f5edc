/*
 * Shows and saves the directory that a feed's files are periodically imported from. The current
 * value fills a single input, and Save writes it back trimmed before closing the modal.
 */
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
    [PageTitle("Set Feed Drop Path")]
    [CanonicalUrl("/administration/feeds/set-drop-path")]
    [ModalPage(MinimumHeight = 350, MinimumWidth = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
    internal sealed class SetDropPathPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<SetDropPathPage>(Arg("FeedId", feedId));
        }
        protected override void CreateChildControls()
        {
            var feed = DB.Feeds_GetFeed(this.FeedId);
            // The input shows "disabled" as its placeholder when empty, and it limits entries to
            // 260 characters.
            var txtDropPath = new AhTextInput { Value = feed.DropPath_Text, Placeholder = "disabled", MaxLength = 260 };
            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // feed.Feed_Id is the id loaded from this.FeedId, so both refer to the same
                    // feed. Because the value is trimmed, an entry of only spaces is stored as an
                    // empty string and shows the "disabled" placeholder when the page is next
                    // opened.
                    DB.Feeds_SetFeedProperty(
                        Feed_Id: feed.Feed_Id,
                        DropPath_Text: txtDropPath.Value.Trim()
                    );
                    this.CloseModalWindow(false);
                }
            );

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P(
                        "When specified, ProGet will periodically scan the feed's drop path for files to import. Once successfully " +
                        "imported, each file is then deleted from the drop path. To use this feature, the ProGet service must have " +
                        "permission to read and write from the directory specified here. See the ",
                        PrivobexDocsLink.DropPath("Drop Path & Bulk Package Importing"),
                        " documentation for more information."
                    )
                ),
                new SlimFormField("Feed drop path:", txtDropPath),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
