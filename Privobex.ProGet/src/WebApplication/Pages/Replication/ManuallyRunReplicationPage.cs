/*
 * Shows a modal listing the feeds of one replication and lets the user either start that
 * replication at once or open its state export. Before anything is shown, each feed in the
 * replication is checked for feed-management permission, and a single denied feed stops the page
 * with an access exception. Running posts back, asks the service to run the feed replication
 * executer for this id, and closes the modal toward the service monitor page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

[ModalPage]
[CanonicalUrl("/replication/manual")]
[PageTitle("Manually Run Replication")]
[SecuredTaskRequired(ProGetSecuredTask.ManageOutgoingReplication)]
internal sealed class ManuallyRunReplicationPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedReplicationId { get; set; }

    public static string BuildUrl(int? feedReplicationId = null) => BuildUrl<ManuallyRunReplicationPage>(Arg(nameof(FeedReplicationId), feedReplicationId));

    protected override void CreateChildControls()
    {
        var feedReplication = DB.FeedReplications_GetReplication(FeedReplicationId);

        var feeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ManageFeed).ToList();

        // The capacity matches the feed count; names are added in configuration order, which is
        // the order they are listed in.
        var feedNames = new List<string>(feedReplication.Configuration!.FeedIds.Length);
        foreach (var feedId in feedReplication.Configuration!.FeedIds)
        {
            // The permission check comes before the lookup, so an unknown feed id throws only
            // after access to that id has passed.
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, feedId))
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageFeed, WebSecurity.UserInfo.Name);

            var feed = FeedCache.GetFeed(feedId) ?? throw new InvalidOperationException($"Feed {feedId} is unknown");
            feedNames.Add(feed.Feed_Name);
        }

        this.MainContent.Add(
            InfoBox.Warning(
                new P("All feed replications run automatically every 60 seconds.")
            ),
            new SlimFormField((LiteralHtml)"Feeds to replicate:", feedNames.Select(f => new Div(f)))
        );


        this.MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(ExportReplicationStatePage.BuildUrl(FeedReplicationId), "Export State")
                    {
                        Color = ButtonColor.Green,
                        Solid = true
                    }
                ),
                new CloseModalButtonLink(),
                new PostBackButtonLink("Run Replication Now", () =>
                {
                    // The executer is named and given this replication's id, then the modal is
                    // closed with the service monitor page's URL.
                    ProGetServiceMessenger.RunExecuter("Feed Replication", this.FeedReplicationId);
                    this.CloseModalWindow(ServiceMonitorPage.BuildUrl());
                })
            )
        );
    }
}
