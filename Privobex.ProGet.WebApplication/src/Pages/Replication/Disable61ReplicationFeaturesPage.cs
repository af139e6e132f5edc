/*
 * Shows a modal warning admins about reverting the replication configuration. On postback it
 * deletes every centrally stored replication record in one transaction. Per the page text,
 * feed-level data is ignored while any central record exists, so clearing them all is how the
 * revert works. After the commit, the modal closes and refreshes the page that opened it.
 */
using System.Linq;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Replication
{
    [PageTitle("Disable Preview Replication Features")]
    [CanonicalUrl("/replication/disable-preview")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAdminSettings)]
    [ModalPage]
    internal sealed class Disable61ReplicationFeaturesPage : ProGetSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<Disable61ReplicationFeaturesPage>();
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("You should only revert if you are having major issues with new 6.1 preview features."),
                    new P("While the replication logic is unchanged, the current and new configuration is stored in different places (feed-level vs centrally). If there is any centrally-stored data (i.e. on this page), then ProGet will ignore the feed-level data. To revert, simply delete all of the configuration on this page.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Delete New Replication Configuration",
                        delete),
                    new CloseModalButtonLink()
                )
            );

            // Runs only when the delete button posts back; it is a local function so the button
            // can take it as its handler.
            void delete()
            {
                using (var context = new Context())
                {
                    // Groups the deletes so that CommitTransaction is reached only if every delete
                    // in the loop succeeded.
                    context.BeginTransaction();
                    // ToList reads all records before the first delete runs, so the deletes do not
                    // change the sequence being enumerated.
                    foreach (var replication in context.FeedReplications_GetReplications().ToList())
                    {
                        context.FeedReplications_DeleteReplication(replication.FeedReplication_Id);
                    }
                    context.CommitTransaction();

                    // Called after the commit, so the refreshed parent shows the state with no
                    // central records.
                    this.CloseModalWindow(refreshParent: true);
                }
            }
        }
    }
}
