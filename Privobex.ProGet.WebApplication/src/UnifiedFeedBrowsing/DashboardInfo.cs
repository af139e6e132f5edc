/*
 * Loads the dashboard figures for one feed: the total and cache sizes as formatted strings, plus a
 * readable time for the latest start of the feed's first scheduled task. Everything is read once
 * in the constructor inside a single database context, and the properties are read-only
 * afterwards.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Security;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class DashboardInfo
    {
        public DashboardInfo(Feed feed)
        {
            using (var context = new Context())
            {
                // Only the dashboard entry whose Feed_Id matches this feed is used, and with no
                // match every property stays null.
                var dashboard = context.Dashboards_GetDashboardInfo(0, null).DashboardFeeds.FirstOrDefault(f => f.Feed_Id == feed.FeedId);
                if (dashboard == null)
                    return;

                // Only the first scheduled task returned is used. Without a task or a recorded
                // start, LastFeedCheckTime stays null.
                var scheduledTask = context.ScheduledTasks_GetScheduledTasks(feed.FeedId).FirstOrDefault();
                if (scheduledTask != null && scheduledTask.LastExecution_Start_Date != null)
                {
                    DateTime scheduledDate = scheduledTask.LastExecution_Start_Date.Value.ToLocalTime();
                    string time = scheduledDate.ToShortTimeString();

                    // A start that falls on the current local day reads, for example, "today at
                    // 3:15 PM". Any other day gives the short date followed by " at " and the
                    // time.
                    if (scheduledDate.Date == DateTime.Now.Date)
                    {
                        this.LastFeedCheckTime = "today at " + time;
                    }
                    else
                    {
                        this.LastFeedCheckTime = scheduledDate.ToShortDateString() + " at " + time;
                    }
                }
                // Missing sizes are treated as zero before formatting.
                this.TotalFeedSize = WUtil.FormatSize(dashboard.Feed_Size ?? 0);
                this.FeedCacheSize = WUtil.FormatSize(dashboard.Cache_Size ?? 0);
            }
        }

        public string LastFeedCheckTime { get; }

        public string LastFeedCheckUrl { get; }

        public string TotalFeedSize { get; }

        public string FeedCacheSize { get; }
    }
}
