/*
 * Shows the cleanup progress of one feed and lets an admin start a cleanup right away.
 * CreateChildControls loads the feed by FeedId and builds four parts: a knockout view whose script
 * polls GetStatus through a generated data URL, a log viewer for this feed's cleanup log, and a
 * postback button guarded by a client-side confirm. The button stores the current UTC time as the
 * feed's cleanup date, asks the service to run the cleanup executer, and redirects back to this
 * page. GetStatus checks authorization again for the feed it is given, then turns the service's
 * status reply into a plain object, or a placeholder when no status exists.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    [PageTitle("Feed Cleanup Status")]
    [CanonicalUrl("/administration/feeds/cleanup-status")]
    internal sealed class FeedCleanupStatusPage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Reports the query-string FeedId through IScopedByFeed; it is never null because FeedId
        /// is a plain int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            // Both the redirect below and ScheduleFeedCleanupPage use this URL to land on the
            // status page for a feed.
            return BuildBaseUrl<FeedCleanupStatusPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            // First() throws InvalidOperationException when no extended row comes back for FeedId.
            Tables.NuGetFeeds_Extended feed = StoredProcs.Feeds_GetNuGetFeed(FeedId, null).Execute().NuGetFeeds_Extended.First();
            var btnCleanup = new PostBackButtonLink
            {
                InnerText = "Cleanup Now",
                ID = "btnCleanup"
            };
            btnCleanup.Click += delegate
            {
                // The date is stored before the executer is signalled. The redirect then reloads
                // the page with a GET, which rebuilds the controls from fresh data.
                StoredProcs.Feeds_SetCleanupDate(FeedId, DateTime.UtcNow).Execute();
                WUtil.Service.Messenger.SendMessage(new RunExecuterMessage("FeedCleanupExecuter"));
                RedirectAndCompleteRequest(BuildUrl(this.FeedId));
            };

            this.MainContent.Add(
                new PageHeading
                {
                    Title = feed.Feed_Name + " Cleanup Status"
                },
                new KnockoutContainer<FeedCleanupStatusPage>
                {
                    EntryPoint = "PgFeedCleanupStatusPage",
                    InputArguments = new
                    {
                        url = DynamicHttpHandling.GetJavascriptDataUrl<int, object>(GetStatus),
                        feedId = this.FeedId
                    }
                },
                new SubscribedLogViewer
                {
                    LogName = "FeedCleanup" + this.FeedId,
                    Title = "Cleanup Log"
                },
                new ActionButtonContainer(btnCleanup),
                new RenderJQueryDocReadyDelegator(w => w.Write("$('#{0}').click(function(){{return confirm('Are you sure you want to clean and reindex this feed now?');}});", btnCleanup.ClientID))
            );

            // Loads the jQuery UI progress bar resource for the client-side status view.
            this.IncludeClientResource(PrivobexLibCR.jqui.jquery_ui_progressbar);
        }

        [AjaxMethod]
        private static object GetStatus(int feedId)
        {
            // The check runs against the feedId argument the client sends, which need not match
            // the page's query string. A failed check throws SecurityException.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds, feedId))
                throw new System.Security.SecurityException();

            // A null reply means no status is known. A non-null reply of another type makes the
            // cast throw InvalidCastException.
            var result = (GenericStatus)WUtil.Service.Messenger.SendMessageWithResponse(new GetFeedCleanupStatusMessage(feedId));
            if (result != null)
            {
                var isCompleted = result.EndTime != null;
                // While EndTime is null the span runs up to now. For example, a start of 10:00:00
                // UTC with no end, read at 10:05:30, gives "00:05:30" and isCompleted false. "hh"
                // prints only the hours part (0–23) and drops whole days.
                var elapsedTime = (result.EndTime ?? DateTime.UtcNow) - result.StartTime;

                return new
                {
                    percentComplete = result.PercentComplete,
                    startTime = result.StartTime.ToLocalTime().ToString(),
                    elapsedTime = elapsedTime.ToString(@"hh':'mm':'ss"),
                    statusMessage = result.StatusMessage,
                    isCompleted = isCompleted
                };
            }
            else
            {
                // The property names match the branch above but hold nulls, so the client always
                // gets the same shape.
                return new
                {
                    percentComplete = (int?)null,
                    startTime = (string)null,
                    elapsedTime = (string)null,
                    statusMessage = "No information available.",
                    isCompleted = false
                };
            }
        }
    }
}
