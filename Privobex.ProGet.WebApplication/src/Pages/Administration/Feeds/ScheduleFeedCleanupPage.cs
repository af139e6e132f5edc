/*
 * Modal form where an admin picks when a feed's next cleanup runs, or starts one at once. The date
 * and time pickers are filled from the feed's stored NextCleanup_Date, converted to server local
 * time. On Save the two values are recombined, converted back to UTC and stored, and the service
 * is asked to run the cleanup executer. A time at or before now closes the modal with the status
 * page URL; a later time just closes it. An info box that links to the status page is visible only
 * while the feed's status code is CleanupInProgress.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [CanonicalUrl("/administration/feeds/schedule-cleanup")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    [ModalPage(Width = 640, Height = 300)]
    internal sealed class ScheduleFeedCleanupPage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Reports the query-string FeedId through IScopedByFeed; it is never null here.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return BuildBaseUrl<ScheduleFeedCleanupPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            Tables.Feeds feed = StoredProcs.Feeds_GetFeed(FeedId, null).Execute();
            // Feeds_GetFeed returns the row directly, with no collection or First() as on the
            // status page.
            this.Title = "Cleanup " + feed.Feed_Name + " Feed";

            var btnCleanup = new PostBackButtonLink
            {
                InnerText = "Save"
            };

            // Both pickers split the same local timestamp. On a UTC+2 server, a stored 14:30 UTC
            // shows as the local day's date here and 16:30 in the time picker.
            var ctlDate = new DatePicker
            {
                Value = feed.NextCleanup_Date.ToLocalTime().Date,
                Required = true,
                Width = 200
            };
            var ctlTime = new TimePicker
            {
                TimeFromMidnight = feed.NextCleanup_Date.ToLocalTime().TimeOfDay,
                Required = true
            };

            btnCleanup.Click += delegate
            {
                // If either value is missing, the click does nothing and the modal stays open.
                if (ctlDate.Value == null || ctlTime.TimeFromMidnight == null)
                    return;

                // A date at local midnight plus 16:30 gives local 16:30, which ToUniversalTime
                // turns into 14:30 UTC on a UTC+2 server.
                var cleanupDate = (ctlDate.Value.Value + ctlTime.TimeFromMidnight.Value).ToUniversalTime();

                StoredProcs.Feeds_SetCleanupDate(FeedId, cleanupDate).Execute();
                // The executer is signalled on every save, including saves with a future date.
                WUtil.Service.Messenger.SendMessage(new Messaging.RunExecuterMessage("FeedCleanupExecuter"));

                // The comparison uses the value just stored. A time that is already due sends the
                // user toward the status page.
                if (cleanupDate <= DateTime.UtcNow)
                {
                    this.CloseModalWindow(FeedCleanupStatusPage.BuildUrl(this.FeedId));
                }
                else
                {
                    this.CloseModalWindow();
                }
            };

            var btnCleanupNow = new PostBackButtonLink
            {
                InnerText = "Run Cleanup Now"
            };
            // Unlike Save, this handler stores the date without sending RunExecuterMessage before
            // closing with the status page URL.
            btnCleanupNow.Click += delegate
            {
                StoredProcs.Feeds_SetCleanupDate(FeedId, DateTime.UtcNow).Execute();
                this.CloseModalWindow(FeedCleanupStatusPage.BuildUrl(this.FeedId));
            };

            this.MainContent.Add(
                new InfoBox(InfoBox.InfoBoxTypes.Info,
                    new P("There is currently a cleanup in progress."),
                    new P(new A("View cleanup status.") { Href = FeedCleanupStatusPage.BuildUrl(FeedId), Target = "_parent" })
                )
                {
                    // The box is built every time but is only rendered while the feed reports a
                    // cleanup in progress.
                    Visible = (feed.FeedStatus_Code == FeedStatusTypes.CleanupInProgress)
                },
                new InfoBox(InfoBox.InfoBoxTypes.Info,
                    new P("A feed cleanup ensures that the packages stored on disk match packages indexed in ProGet's database.")
                ),
                new SlimFormField("Clean feed on:", ctlDate, " at ", ctlTime),
                new ActionButtonContainer(btnCleanupNow, btnCleanup, new CloseModalButtonLink())
            );
        }

    }
}
