/*
 * Shows one event-log entry in a modal: its event description, date, feed, user, and a name/value
 * table built from its details XML. ValidatePrivileges and CreateChildControls each load the
 * occurrence named by the EventOccurrenceId query-string argument. Operations managers may always
 * open the page. Other users may open it only if they can inspect the feed the event belongs to.
 */
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.EventLog
{
    [ModalPage(Width = 640)]
    [PageTitle("Event Details")]
    [CanonicalUrl("/administration/event-log/event")]
    internal sealed class EventDetailsPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int EventOccurrenceId { get; set; }

        /// <summary>
        /// The checks run from cheapest to most specific. The admin check avoids a database lookup,
        /// and the feed check runs only for events tied to a feed. Anyone else reaches the standard
        /// OperationsManage validation, which they have already failed.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OperationsManage))
                return;

            // The null-conditional means an unknown ID falls through to the final check instead of
            // failing here.
            var eventDetails = DB.EventOccurrences_GetOccurrence(this.EventOccurrenceId);
            if (eventDetails?.Feed_Id != null)
            {
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedInspect, eventDetails.Feed_Id))
                    return;
            }

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.OperationsManage);
        }

        protected override void CreateChildControls()
        {
            // An ID with no row in the database stops rendering with an exception.
            var eventDetails = DB.EventOccurrences_GetOccurrence(this.EventOccurrenceId) ?? throw new InvalidOperationException("Invalid event occurrence ID.");
            // Event codes are matched without regard to case. First throws if no event type
            // carries this occurrence's code.
            var status = DB.EventTypes_GetEventTypes().First(t => string.Equals(eventDetails.Event_Code, t.Event_Code, StringComparison.OrdinalIgnoreCase));
            // feedName is typed as object, so it can hold either an italic placeholder element or
            // a plain feed-name string.
            var feedName = eventDetails.Feed_Id == null ? (object)new I("not applicable") : DB.Feeds_GetFeed(eventDetails.Feed_Id)!.Feed_Name;
            object detailsXml;
            if (eventDetails.Details_Xml != null)
            {
                var table = new StyledTable(new StyledTableHeaderRow("Name", "Value"));

                // Only the root element's attributes become rows, and child elements are ignored.
                // For example, a root like <Details Name="a" Version="1.0"/> yields two rows,
                // Name/a and Version/1.0.
                var xDoc = XDocument.Parse(eventDetails.Details_Xml);
                foreach (var a in xDoc.Root!.Attributes())
                    table.Rows.Add(new StyledTableRow(a.Name.LocalName, a.Value));

                detailsXml = table;
            }
            else
            {
                detailsXml = new I("none");
            }

            this.MainContent.AddRange(
                new SlimFormField("Event:", status.Event_Description),
                new SlimFormField("Date:", eventDetails.Occurrence_Date.ToLocalTime().ToString()),
                new SlimFormField("Feed:", feedName),
                new SlimFormField("User:", eventDetails.User_Name),
                new SlimFormField("Details:", detailsXml),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        public static string BuildUrl(int eventOccurrenceId) => HttpArgumentProvider.BuildUrl<EventDetailsPage>(SimplePageBase.Arg(nameof(EventOccurrenceId), eventOccurrenceId));
    }
}
