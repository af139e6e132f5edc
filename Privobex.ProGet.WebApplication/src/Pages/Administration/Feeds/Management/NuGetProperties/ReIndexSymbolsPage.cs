/*
 * Renders a modal admin page that queues a re-index of one NuGet feed's packages. On load it looks
 * up the feed from the FeedId query argument, fails with 404 if it is missing, and keeps only its
 * name for the title and text. Two checkboxes set the options. Clicking the button serializes them
 * into a ReIndexNuGetFeedSymbolsExecution, records it as a new execution tied to the feed, and
 * closes the modal toward that execution's progress page.
 */
using System;
using System.Web;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Pages.Executions;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Re-Index Packages")]
[CanonicalUrl("/administration/feeds/nuget/re-index")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ReIndexSymbolsPage : ProGetSimplePageBase, IScopedByFeed
{
    /// <summary>
    /// Bound from the query string, so BuildUrl must pass it under the same name, "FeedId".
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Satisfies IScopedByFeed; the int always converts to a non-null value here.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ReIndexSymbolsPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        string feedName;
        // The feed is disposed at the end of this block, so its name is copied to a local for
        // later use, including inside the click handler.
        using (var feed = NuGetFeed.GetNuGetFeed(this.FeedId))
        {
            // An unknown id stops rendering with HTTP 404 before any control is built.
            if (feed == null)
                throw new HttpException(404, "Feed not found.");

            this.Title = "Re-Index Packages in " + feed.FeedName + " Feed";
            feedName = feed.FeedName;
        }

        var chkDeleteOrphanedPackages = new AhCheckboxInput() { LabelText = "Delete orphaned entries" };
        var chkLogEveryPackage = new AhCheckboxInput() { LabelText = "Log every package" };

        this.MainContent.Add(InfoBox.Warning(
            new H2("Warning: High Resource Usage"),
            new P("Re-indexing packages will load every package in the feed from the package store. Depending on the package store, this may take a long time."),
            new P($"Re-indexing packages in the ", new B(feedName), " feed can fix problems where packages are not found after a ProGet update, or the symbol server does not work correctly after a ProGet update.")
        ));

        this.MainContent.Add(
            new SlimFormField("Orphaned entries:", chkDeleteOrphanedPackages)
            {
                HelpText = "When checked, database entries with no corresponding package file will be deleted. Otherwise, they will be written to the log as errors and no further action will be taken."
            },
            new SlimFormField("Verbosity:", chkLogEveryPackage)
            {
                HelpText = "When checked, every individual package (and version) will be logged as it is checked. If the feed contains a large number of packages, this may create a very large execution log. Errors and warnings are logged regardless of this setting."
            },
            new ActionButtonContainer(
                new PostBackButtonLink()
                {
                    InnerText = "Re-Index Packages",
                    ClickAsync = async () =>
                    {
                        // The checkbox values are read when the button is clicked, not when the
                        // page is built.
                        var definition = new ReIndexNuGetFeedSymbolsExecution
                        {
                            FeedId = this.FeedId,
                            LogEveryPackage = chkLogEveryPackage.Checked,
                            DeleteOrphanedRecords = chkDeleteOrphanedPackages.Checked
                        };

                        // The definition is stored as persisted XML with mode "O". The
                        // null-forgiving .Value expects the insert to return an id and throws if
                        // it returns null.
                        var exeId = (await DB.Executions_CreateExecutionAsync(started: DateTime.UtcNow, ExecutionMode: "O", ExecutionName: $"Re-index packages in {feedName} feed", Execution_Xml: Persistence.SerializeToPersistedObjectXml(definition), feedId: this.FeedId))!.Value;
                        // Closing the modal with a URL sends the user to the progress page for the
                        // new execution.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(exeId));
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
