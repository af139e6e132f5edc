/*
 * Runs in a modal and queues a job that copies packages from one or more feeds of type "Debian"
 * into one feed of type "Debian2". Target feeds are limited to those the user may add packages to,
 * and source feeds to those the user may view. The feed the page was opened for starts out
 * selected among the sources. Save maps the chosen names back to feed IDs, stores them in a
 * serialized execution record and starts the dispatcher. It then closes the modal and points the
 * caller at the progress page. The page itself does not change the source feeds.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[ModalPage]
[PageTitle("Migrate Debian Packages")]
[CanonicalUrl("/feed/manage/migrate-debian-legacy")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class MigrateDebianLegacyFeedsPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<MigrateDebianLegacyFeedsPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var toDebbieFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.AddPackage, false).Where(f => f.FeedType_Name == "Debian2").ToList();
        // With no target feed there is nothing to migrate into, so only the error and a close
        // button are shown, and the source list is never loaded.
        if (toDebbieFeeds.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new H2("No Debian Feeds Found"),
                    new P("Before migrating packages to a new Debian feed, you'll need to first create a Debian feed. " +
                        "If you've already created a feed, make sure that you have Feeds_AddPackage access. " +
                        "See ", new PrivobexDotComLinks("https://blog.example/articles/new-debian-feeds", "new Debian feed types"), " to learn more."
                    )
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        var fromDebbieFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ViewFeed, false).Where(f => f.FeedType_Name == "Debian").ToList();
        // The first argument lists every viewable source feed as a choice. The second preselects
        // the one whose ID equals this page's FeedId converted to int?, so nothing is preselected
        // if that feed is not a viewable Debian feed.
        var txtFromFeeds = new TagTextBox2(fromDebbieFeeds.Select(f => f.Feed_Name), fromDebbieFeeds.Where(f => f.Feed_Id == (int?)this.FeedId).Select(f => f.Feed_Name));
        // Each option's value is the feed ID as text, and Save parses it back with int.Parse.
        var ddlToFeed = new Select(
            from f in toDebbieFeeds
            select new Option(f.Feed_Name, f.Feed_Id.ToString())
        );

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Informational,
                new P("Select the feed(s) that contain packages you'd like like to migrate to a new feed. " +
                "After clicking, the \"Migrate Packages\"  button ProGet willcopy packages to the selected feed. The old feeds will still remain. " +
                "See ", new PrivobexDotComLinks("https://blog.example/articles/new-debian-feeds", "new Debian feed types"), " to learn more.")
            ),
            new SlimFormField("Migrate from feeds:", txtFromFeeds),
            new SlimFormField("New Debian feed:", ddlToFeed),

            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    var executionInfo = new MigrateDebianFeedExecution
                    {
                        FromFeedIds = txtFromFeeds.SelectedTags.Select(n => fromDebbieFeeds.First(f => f.Feed_Name == n)).Select(f => f.Feed_Id).ToArray(),
                        ToFeedId = toDebbieFeeds.First(f => f.Feed_Id == int.Parse(ddlToFeed.SelectedValue)).Feed_Id
                    };

                    // Persists the execution info as XML together with the current UTC time. Value
                    // unwraps the ID that the insert returns.
                    var executionId = DB.Executions_CreateExecution(DateTime.UtcNow, "O", null, "Feed Migration", Persistence.SerializeToPersistedObjectXml(executionInfo)).Value;

                    // This runs only after the record exists, so the dispatcher run it starts can
                    // find the new execution.
                    ProGetServiceMessenger.RunExecuter("Execution Dispatcher");

                    // Sends the caller to the progress view for the execution that was just
                    // created.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
