/*
 * Starts a verification run for one feed. The page opens the feed only to read its name and, for
 * Docker feeds, whether layer scanning is enabled, then disposes it. These values choose the
 * wording, the checkbox label, and whether a Rescan Layers button linking to RescanLayersPage is
 * shown. Verify Feed records a VerifyFeedExecution with the chosen DeleteMissing flag and asks the
 * service to run the execution dispatcher. It then moves the modal to the progress page for the
 * new execution.
 */
using System;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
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

[ModalPage(Height = 470, Width = 650)]
[CanonicalUrl("/administration/feeds/verify-feed")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class VerifyFeedPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<VerifyFeedPage>(new("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // The feed is disposed at the end of the using block, so everything the page and the click
        // handler need is copied into these locals first.
        string feedName;
        bool showRescanLayers;
        bool rescanLayers;
        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId))
        {
            // An unknown id ends the request with a 404 rather than closing the modal.
            if (feed == null)
                throw new HttpException(404, "Feed not found.");

            // Docker feeds verify images and layers instead of package files. For example, a
            // Docker feed with EnableLayerScanning false gets the image wording but no Rescan
            // Layers button.
            if (feed is DockerFeed dockerFeed)
            {
                showRescanLayers = true;
                rescanLayers = dockerFeed.FeedConfig.EnableLayerScanning;
            }
            else
            {
                showRescanLayers = false;
                rescanLayers = false;
            }

            this.Title = "Verify " + feed.FeedName + " Feed";
            feedName = feed.FeedName;
        }

        // Unchecked by default, so a run only reports missing items unless the user chooses to
        // delete them.
        var chkRemoveMissing = new AhCheckboxInput
        {
            LabelText = showRescanLayers ? "Delete images with missing layers" : "Remove database entries for missing package files",
            Checked = false
        };

        AhControls.Add(this.MainContent,
            new InfoBox(new P(showRescanLayers
                ? "This operation will verify layer metadata for all local images in the feed, and verify that every\nlayer referenced by an image exists. Optionally, images with missing layers can be deleted."
                : "This operation will verify all local packages in the feed exist in the file system, optionally \nremove any packages that are missing, and verify/recreate all hashes of each package."
            )),
            new SlimFormField("Action:", chkRemoveMissing)
            {
                HelpText = (LiteralHtml)(showRescanLayers
                    ? "When checked, images that have missing layers are deleted; otherwise they are only reported."
                    : "When checked, packages that are missing from the underlying file system are removed from the database; otherwise they are only reported."
                )
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(RescanLayersPage.BuildUrl(this.FeedId), "Rescan Layers")
                ) { Visible = rescanLayers },
                new PostBackButtonLink
                {
                    InnerText = "Verify Feed",
                    ClickAsync = async () =>
                    {
                        // The checkbox is read when the button is clicked after postback, not when
                        // the controls are built, so it reflects the user's final choice.
                        var exec = new VerifyFeedExecution { FeedId = this.FeedId, DeleteMissing = chkRemoveMissing.Checked };

                        // feed_Id ties the execution record to this feed, and the name uses the
                        // feed name copied before disposal.
                        var id = (await DB.Executions_CreateExecutionAsync(
                            startTime_Date: DateTime.UtcNow,
                            status_Code: "O",
                            job_Name: null,
                            execution_Name: $"Verify {feedName} feed",
                            execution_Text: Persistence.SerializeToPersistedObjectXml(exec),
                            feed_Id: this.FeedId
                        )).Value;

                        // The dispatcher is started only after the execution record has been
                        // created.
                        ProGetServiceMessenger.RunExecuter("Execution Dispatcher");

                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(id));
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
