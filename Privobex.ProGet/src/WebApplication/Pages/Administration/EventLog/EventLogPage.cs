/*
 * Lists recent event occurrences in a table, filtered by row count, feed and user taken from the
 * query string. The three select lists appear in the banner and are also wired through a
 * SimpleFilter in the head content. The feed list is loaded once per request and shared by the
 * privilege check and the rows. Non-admins can open the page if they can inspect any feed, but
 * they see only events tied to feeds they may inspect.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.EventLog
{
    [PageTitle("ProGet Event Log")]
    [CanonicalUrl("/administration/event-log")]
    internal sealed class EventLogPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Lazy defers the feed query until first use. The list is keyed by Feed_Id so that rows
        /// can look up names by ID.
        /// </summary>
        private readonly Lazy<SortedList<int, Data.Tables.Feeds>> feeds = new(() => DB.Feeds_GetFeeds(false).ToSortedList(f => f.Feed_Id));

        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; } = 25;
        [QueryStringArgument(IsOptional = true)]
        public string? UserName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OperationsManage))
                return;

            // Passing this gate only lets the user into the page. CreateTable later drops the rows
            // the user may not see.
            if (this.feeds.Value.Keys.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedInspect, f)))
                return;

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.OperationsManage);
        }

        protected override void CreateChildControls()
        {
            // The first option in each list is labelled with the default it stands for: 25 rows,
            // all feeds, any user.
            var events = new Select([new Option("25", ""), new Option("50"), new Option("100"), new Option("1000")]);
            var feedSelect = new Select([new Option("all feeds", ""), this.feeds.Value.Values.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))]);
            var userSelect = new Select([new Option("any user", ""), DB.EventOccurrences_GetUsers().Select(u => new Option(u.User_Name))]);

            var table = this.CreateTable();

            // nameof keeps each filter key identical to the query-string property it drives.
            this.HeadContent.Add(new SimpleFilter(table)
            {
                { nameof(this.Count), events },
                { nameof(this.FeedId), feedSelect },
                { nameof(this.UserName), userSelect },
            });

            this.MainContent.AddRange(
                new Banner(
                    new BannerSection(new Breadcrumb { { "Administration", AdministrationOverviewPage.BuildUrl() } }, new H1(this.Title)),
                    new BannerSection("Count:", events),
                    new BannerSection("Feed:", feedSelect),
                    new BannerSection("User:", userSelect)
                ),
                new ContentContainer(table)
            );
        }

        private Element CreateTable()
        {
            var admin = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OperationsManage);
            // Inspectable feeds come from FeedCache rather than the lazily loaded list, and are
            // put into a sorted set for the Contains checks below.
            var availableFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.FeedInspect).Select(f => f.Feed_Id).ToSortedSet();

            var eventTypes = DB.EventTypes_GetEventTypes().ToDictionary(f => f.Event_Code, f => f.Event_Description, StringComparer.OrdinalIgnoreCase);

            // Rows are trimmed after the database returns Count rows. With Count 25 and ten rows
            // on feeds the user cannot inspect, only 15 appear. Events with no feed are hidden
            // from non-admins. The eventTypes indexer throws if an event code has no registered
            // type.
            var events = DB.EventOccurrences_GetOccurrences(this.FeedId, this.UserName, this.Count ?? 25)
                .Where(e => admin || (e.Feed_Id != null && availableFeeds.Contains(e.Feed_Id.GetValueOrDefault())))
                .Select(e => new StyledTableRow(
                    new ModalHyperLink(EventDetailsPage.BuildUrl(e.EventOccurrence_Id), eventTypes[e.Event_Code]),
                    e.Feed_Id == null ? "-" : feeds.Value.GetValueOrDefault(e.Feed_Id.Value)?.Feed_Name ?? "{unknown}",
                    e.User_Name,
                    e.Occurrence_Date.ToLocalTime().ToString()
                ))
                .ToList();

            // One row spanning all four columns replaces an empty body, so the table still renders
            // with a message.
            if (events.Count == 0)
                events.Add(new StyledTableRow(new StyledTableCell("There are no events to display.") { ColumnSpan = 4 }));

            return new StyledTable(new StyledTableHeaderRow("Event", "Feed", "User", "Date"), events) { ID = "tblEvents" };
        }

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<EventLogPage>();
    }
}
