/*
 * Shows a modal form that copies packages from one or more "Debian" feeds into a chosen "Debian2"
 * feed by queuing a background execution. Target feeds are those the user is authorized to add
 * packages to, and source feeds are those the user may view. When there is no target, the page
 * shows only an error and a close button. On postback, the selected feed names are mapped back to
 * ids and a MigrateDebianFeedExecution is stored in a new execution record. The executer is then
 * signaled, and the modal closes to that execution's progress page.
 */
#nullable disable
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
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
[SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.Feeds_ManageProperties)]
internal sealed class MigrateDebianLegacyFeedsPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    /// <summary>
    /// Explicit IScopedByFeed implementation that exposes the page's feed id as a nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<MigrateDebianLegacyFeedsPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // Targets are the feeds with type name "Debian2" among those the current user is
        // authorized for under the add-package task. They are checked first, so the form is never
        // built without a destination.
        var toDebbieFeeds = FeedCache.GetAuthorizedFeeds(Privobex.Security.ProGetSecuredTask.NuGet_AddPackage, false).Where(f => f.FeedType_Name == "Debian2").ToList();

        if (toDebbieFeeds.Count == 0)
        {
            this.MainContent.Add
            (
                InfoBox.Error
                (
                    new H2("No Debian Feeds Found"),
                    new P("Before migrating packages to a new Debian feed, you'll need to first create a Debian feed. If you've already created a feed, make sure that you have Feeds_AddPackage access. See ", new PrivobexDotComLinks("https://blog.privobex.com/privobex/new-debian-feeds", "new Debian feed types"), " to learn more.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );

            return;
        }

        // Sources are "Debian" feeds the user may view. The feed the page was opened for is
        // preselected in the tag box only if it is one of them.
        var fromDebbieFeeds = FeedCache
            .GetAuthorizedFeeds(Privobex.Security.ProGetSecuredTask.NuGet_View, false)
            .Where(f => f.FeedType_Name == "Debian")
            .ToList();

        var txtFromFeeds = new TagTextBox2(fromDebbieFeeds.Select(f => f.Feed_Name), fromDebbieFeeds.Where(f => f.Feed_Id == this.FeedId).Select(f => f.Feed_Name));
        // Each option's value is the feed id as a string, and the postback turns it back into a
        // number with int.Parse.
        var ddlToFeed = new Privobex.Web.Controls.SimpleHtml.Select(toDebbieFeeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));


        this.MainContent.Add(
            new InfoBox
            (
                InfoBoxType.Warning,
                new P("Select the feed(s) that contain packages you'd like like to migrate to a new feed. " +
                "After clicking, the \"Migrate Packages\"  button ProGet willcopy packages to the selected feed. " +
                "The old feeds will still remain. See ", new PrivobexDotComLinks("https://blog.privobex.com/privobex/new-debian-feeds", "new Debian feed types"), " to learn more.")
            ),
            new SlimFormField("Migrate from feeds:", txtFromFeeds),
            new SlimFormField("New Debian feed:", ddlToFeed),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Selected tag names are matched by name against the same source list that was
                    // offered, to recover their ids. The target id is taken from the target list
                    // entry whose id equals the parsed selected value.
                    var execution = new MigrateDebianFeedExecution
                    {
                        FromFeedIds = txtFromFeeds.SelectedTags.Select(n => fromDebbieFeeds.First(f => f.Feed_Name == n)).Select(f => f.Feed_Id).ToArray(),
                        ToFeedId = toDebbieFeeds.First(f => f.Feed_Id == int.Parse(ddlToFeed.SelectedValue)).Feed_Id
                    };

                    // Creates the execution record with the serialized execution as its XML and
                    // takes the new id from the returned value. The record is written before the
                    // executer is signaled.
                    var executionId = DB.Executions_CreateExecution(
                        started: DateTime.UtcNow,
                        ExecutionMode: "O",
                        plan: null,
                        ExecutionName: "Feed Migration",
                        Execution_Xml: Persistence.SerializeToPersistedObjectXml(execution),
                        NotifyUserId: null,
                        NotifyWhen: null,
                        feedId: null,
                        RetryCount: null
                    ).Value;

                    ProGetServiceMessenger.RunExecuter("Execution Dispatch", null);
                    // Closes the modal and sends the opener to the progress page for the new
                    // execution.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                }),
                new CloseModalButtonLink()
            )
        );

    }
}
