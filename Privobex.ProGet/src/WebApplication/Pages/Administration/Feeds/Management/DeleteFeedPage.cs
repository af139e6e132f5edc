/*
 * Modal that confirms deletion of a feed or asset directory and queues the work rather than
 * removing anything itself. The feed is loaded asynchronously to label the title and button. The
 * local DeleteAsync, bound as the button's click handler, runs one transaction: it disables the
 * feed and creates an execution holding a serialized DeleteFeedExecution. It then clears the
 * user-context cache and closes the modal onto that execution's progress page.
 */
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/feeds/delete-feed")]
[SecuredTaskRequired(ProGetSecuredTask.FeedsManage)]
internal sealed class DeleteFeedPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<DeleteFeedPage>(Arg("FeedId", feedId));

    protected override async Task CreateChildControlsAsync()
    {
        var feed = await DB.Feeds_GetFeedAsync(this.FeedId);
        // Asset feeds are labelled as asset directories. For example, an "Asset" feed gets the
        // title "Delete Asset Directory" and the button text "Yes, Delete Asset Directory".
        var isAssetDirectory = feed.FeedType_Name == "Asset";
        var type = isAssetDirectory ? "Asset Directory" : "Feed";
        this.Title = "Delete " + type;

        var chkDeletePackages = new AhCheckboxInput { LabelText = "Also delete files from package store" };

        // DeleteAsync is the local function declared below. It captures feed and
        // chkDeletePackages, so the checkbox is read when the button is clicked.
        var btnDelete = new PostBackButtonLink { InnerText = "Yes, Delete " + type, ClickAsync = DeleteAsync };
        btnDelete.Classes.Add("button");
        btnDelete.Classes.Add("solid");
        btnDelete.Classes.Add("red");

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P("Are you sure you want to delete ", new B(feed.Feed_Name), "?"),
                new P("This cannot be undone.")
            ),

            new SlimFormField("Options:", chkDeletePackages),

            new ActionButtonContainer(
                btnDelete,
                new CloseModalButtonLink()
            )
        );

        async Task DeleteAsync()
        {
            int executionId;
            using (var db = new DB.Context())
            {
                // Disabling the feed and inserting the execution share one transaction. If either
                // step throws, CommitTransaction is never reached.
                db.BeginTransaction();
                await db.Feeds_SetFeedPropertyAsync(this.FeedId, null, enabled_Indicator: (YNIndicator)false);

                // The create call's result is unwrapped with .Value to get the new execution id.
                // The DeleteFromPackageStore flag inside the serialized execution reflects the
                // checkbox at click time.
                executionId = (await db.Executions_CreateExecutionAsync(
                    DateTime.UtcNow,
                    "O",
                    ExecutionName: "Delete " + feed.Feed_Name + " feed",
                    Execution_Xml: Persistence.SerializeToPersistedObjectXml(
                        new DeleteFeedExecution
                        {
                            FeedId = this.FeedId,
                            DeleteFromPackageStore = chkDeletePackages.Checked
                        }
                    )
                )).Value;

                db.CommitTransaction();
            }

            // Runs only after the commit, outside the using block, so the cached user context is
            // dropped once the feed is already disabled.
            WebUserContext.ClearCache();

            // The modal closes onto the progress page for the execution just created, using the id
            // captured inside the transaction.
            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
        }
    }
}
