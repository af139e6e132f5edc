/*
 * Modal confirmation page that deletes a feed, or an asset directory when the feed type is
 * "Asset", by queuing a background execution rather than deleting inline. On confirm, one
 * transaction updates a feed property and creates an execution whose serialized
 * DeleteFeedExecution carries the feed ID and the "delete files from package store" choice. After
 * the commit it clears the web user cache and sends the modal to the progress page for that
 * execution.
 */
using Privobex.Data;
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
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[CanonicalUrl("/administration/feeds/delete-feed")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeeds)]
internal sealed class DeleteFeedPage : ProGetSimplePage, IScopedByFeed
{
    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteFeedPage>(Arg("FeedId", feedId));
    }

    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    protected override async Task CreateChildControlsAsync()
    {
        var feed = await Feeds_GetFeedAsync(this.FeedId);

        var chkDeletePackages = new AhCheckboxInput
        {
            LabelText = "Also delete files from package store"
        };

        // Only the title and the button text change for asset directories; the warning, the
        // options and the queued execution are the same.
        var isAssetDirectory = feed.FeedType_Name == "Asset";
        var what = isAssetDirectory ? "Asset Directory" : "Feed";
        this.Title = "Delete " + what;

        var btnDelete = new PostBackButtonLink
        {
            InnerText = "Yes, Delete " + what,
            ClickAsync = async () =>
            {
                int executionId;
                using (var db = new Context())
                {
                    db.BeginTransaction();

                    // The third positional property is set to false and the first two are passed
                    // as null. This runs inside the same transaction as creating the execution, so
                    // both are committed by the single CommitTransaction below.
                    await db.Feeds_SetFeedPropertyAsync(this.FeedId, null, null, (YNIndicator)false);
                    // A null execution ID throws before CommitTransaction is reached, so neither
                    // change is committed in that case.
                    executionId = await db.Executions_CreateExecutionAsync(
                        DateTime.UtcNow,
                        "O",
                        null,
                        $"Delete {feed.Feed_Name} feed",
                        new DeleteFeedExecution
                        {
                            FeedId = this.FeedId,
                            DeleteFromPackageStore = chkDeletePackages.Checked
                        }.SerializeToPersistedObjectXml()
                    ) ?? throw new InvalidOperationException();

                    db.CommitTransaction();
                }

                WebUserContext.ClearCache();
                // The modal leaves this page for the progress view of the queued deletion, built
                // from the execution ID returned above.
                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
            }
        }.WithClasses("button", "solid", "red");

        this.MainContent.AhAdd(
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
    }
}
