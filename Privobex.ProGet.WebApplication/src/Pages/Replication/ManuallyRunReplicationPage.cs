/*
 * Modal page that starts one feed replication immediately instead of waiting for the scheduled
 * run. It loads the replication record named by the query string and checks that the user may
 * perform feed operations on every feed it covers. It then lists those feed names, and on postback
 * asks the service to run the "Feed Replication" executer for that id before closing the modal and
 * sending the user to the service monitor page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

[ModalPage]
[CanonicalUrl("/replication/manual")]
[PageTitle("Manually Run Replication")]
[SecuredTaskRequired(ProGetSecuredTask.ReplicateIn)]
internal sealed class ManuallyRunReplicationPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedReplicationId { get; set; }

    /// <summary>
    /// Puts the replication id into the FeedReplicationId query argument that the page reads back
    /// when it renders.
    /// </summary>
    public static string BuildUrl(int? feedReplicationId = null)
    {
        return HttpArgumentProvider.BuildUrl<ManuallyRunReplicationPage>(Arg(nameof(FeedReplicationId), feedReplicationId));
    }

    protected override void CreateChildControls()
    {
        var feedRepl = DB.FeedReplications_GetReplication(this.FeedReplicationId);
        var allowedFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.FeedOperations, false).ToList();
        var feedNames = new List<string>(feedRepl.Configuration.FeedIds.Length);
        foreach (int customFeedId in feedRepl.Configuration.FeedIds)
        {
            // One denied feed aborts the whole page with an exception, so the user never sees a
            // partial list or the run button.
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedOperations, customFeedId))
                throw new SecuredTaskDeniedException(ProGetSecuredTask.FeedOperations, WebSecurity.UserInfo.Name);

            // A configured feed id that the cache cannot resolve is treated as an error, not
            // skipped.
            var feed = FeedCache.GetFeed(customFeedId) ?? throw new InvalidOperationException($"Feed {customFeedId} is unknown");
            feedNames.Add(feed.Feed_Name);
        }

        this.MainContent.Add(
            InfoBox.Warning(new P($"All feed replications run automatically every {ProGetConfig.Service.FeedReplicationExecuterThrottle} seconds.")),
            new SlimFormField("Feeds to replicate:", feedNames.Select(f => new Div(f))),
            new ActionButtonContainer(
                new CloseModalButtonLink(),
                new PostBackButtonLink("Run Replication Now", () =>
                {
                    // The id comes from the query string, so the run targets the same record whose
                    // feeds were checked above.
                    ProGetServiceMessenger.RunExecuter("Feed Replication", this.FeedReplicationId);
                    this.CloseModalWindow(ServiceMonitorPage.BuildUrl());
                })
            )
        );
    }
}
