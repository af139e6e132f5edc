/*
 * Explains a storage self-test for one feed's configured file system. When the user confirms, it
 * records a FileSystemTestExecution for that feed, asks the service to dispatch executions and
 * sends the user to the new execution's progress page.
 */
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
[CanonicalUrl("/administration/feeds/test-package-store")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class TestPackageStorePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<TestPackageStorePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // A null feed ends the page with an ArgumentException, and the feed is disposed when this
        // method returns.
        using var feed = Feed.GetFeed(this.FeedId) ?? throw new ArgumentException("Feed not found.");
        // The name is copied out so the Test Storage handler needs only this string and FeedId,
        // not the feed object that is disposed at method exit.
        var feedName = feed.FeedName;

        // The heading uses the runtime type name of the raw file system. The disk-storage note
        // shows only when that object is a DirectoryFileSystem.
        this.MainContent.Add(
            new CuteInfoBox
            (
                "Let's Test your Feed's " + feed.RawFileSystem.GetType().Name + " Configuration",
                new SimplePageControl(
                    new P("This test will perform common file operations against the configured storage, such as read, write, and delete. It should be quick (minutes) and involves working with temporary files and small amounts of data."),
                    new P("Note that this test is intended for Cloud storage providers and most likely will not uncover any issues with disk-based storage.") { Visible = feed.RawFileSystem is DirectoryFileSystem }
                   ),
                "tophat.svg"
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Test Storage", () =>
                {
                    int execId = DB.Executions_CreateExecution(
                        started: DateTime.UtcNow,
                        ExecutionMode: "O",
                        ExecutionName: "Test " + feedName + " storage",
                        Execution_Xml: Persistence.SerializeToPersistedObjectXml(new FileSystemTestExecution
                        {
                            FeedId = this.FeedId
                        })
                    ).Value;

                    // Dispatch is requested only after the execution row has been created, so the
                    // run it triggers can find the new record.
                    ProGetServiceMessenger.RunExecuter("Execution Dispatch");

                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
