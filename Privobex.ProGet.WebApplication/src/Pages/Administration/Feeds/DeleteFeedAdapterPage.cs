/*
 * Shows a modal confirmation for deleting one feed adapter, named by a feed id and an adapter
 * sequence taken from the query string. While building its controls the page loads the feed's
 * adapters and looks for the one whose sequence matches. If there is no match it shows only an
 * error box. Otherwise it shows a warning that names the adapter and a delete button; the button's
 * postback handler runs the delete procedure and then closes the modal.
 */
#pragma warning disable 1591

using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [CanonicalUrl("/administration/feeds/delete-feed-adapter")]
    [PageTitle("Delete Feed Adapter")]
    [ModalPage]
    [Privobex.ProGet.WebApplication.Security.SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    internal sealed class DeleteFeedAdapterPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// The interface wants a nullable id, but this page always returns the bound query-string
        /// value, so it is never null here.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public override ResourceVersion TargetClientResourceVersion => Web.ClientResources.PrivobexLibCR.Versions.jq171;

        /// <summary>
        /// The two argument names match the properties marked QueryStringArgument below; that is
        /// how the opened page receives both values.
        /// </summary>
        public static string BuildUrl(int feedId, int feedAdapterSequence)
        {
            return ProGetPageBase.BuildBaseUrl<DeleteFeedAdapterPage>(Arg("FeedId", feedId), Arg("FeedAdapterSequence", feedAdapterSequence));
        }

        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int FeedAdapterSequence { get; set; }

        protected override void CreateChildControls()
        {
            // The whole adapter list for the feed is filtered in memory. FirstOrDefault gives null
            // when no adapter has the requested sequence, for example one already removed from
            // another window.
            var feedAdapter = StoredProcs.FeedAdapters_GetFeedAdapters(this.FeedId).Execute().Where(fa => fa.FeedAdapter_Sequence == this.FeedAdapterSequence).FirstOrDefault();
            if (feedAdapter == null)
            {
                this.MainContent.Add(new InfoBox { BoxType = InfoBox.InfoBoxTypes.Error, Controls = { new P("The specified feed adapter does not exist. Perhaps it was already deleted.") } });
                // Returning here means no delete button is built, so a missing adapter never gets
                // a delete control.
                return;
            }

            this.AdditionalHeadContent.Add(new StyleBlock("#BodyContainer .main-content { padding-top: 10px; } .info-box { margin-bottom: 20px; } a.button { margin-right: 20px; }"));

            var deleteButton = new PostBackButtonLink { InnerText = "Yes, delete feed adapter" };
            // The handler deletes by the query-string feed id and sequence, not through the loaded
            // adapter object, and closes the modal only after the procedure returns.
            deleteButton.Click += delegate
            {
                StoredProcs.FeedAdapters_DeleteFeedAdapter(this.FeedId, this.FeedAdapterSequence).ExecuteNonQuery();
                CloseModalWindow();
            };

            // The adapter name is HTML-encoded because InnerHtml writes raw markup; the bold tags
            // and line breaks around it are fixed text.
            this.MainContent.Add(
                new InfoBox { BoxType = InfoBox.InfoBoxTypes.Warning, Controls = { new HtmlGenericControl("p") { InnerHtml = "Are you sure you want to delete the <b>" + HttpUtility.HtmlEncode(feedAdapter.FeedAdapter_Name) + "</b> Feed Adapter? <br /><br /> This cannot be undone." } } },
                new ActionButtonContainer(deleteButton, new CloseModalButtonLink())
            );
        }
    }
}
