/*
 * Modal page that shows one event occurrence, chosen by the id in the query string. It loads the
 * occurrence and finds the event type whose code matches it, to get a description. It resolves the
 * feed name and turns the occurrence's XML details into a name/value table. The privilege check
 * lets system-settings managers through first. Otherwise it admits users who can manage the
 * occurrence's own feed, and anyone else gets the system-settings check.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.EventLog;

[ModalPage(Width = 640)]
[PageTitle("Event Details")]
[CanonicalUrl("/administration/event-log/event")]
internal sealed class EventDetailsPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int EventOccurrenceId { get; set; }

    public static string BuildUrl(int eventOccurrenceId) =>
        HttpArgumentProvider.BuildUrl<EventDetailsPage>(Arg(nameof(EventOccurrenceId), eventOccurrenceId));

    protected override void CreateChildControls()
    {
        // An unknown id throws instead of rendering an empty form.
        var eventDetails = DB.EventOccurrences_GetOccurrence(this.EventOccurrenceId)
            ?? throw new InvalidOperationException("Invalid event occurrence ID.");

        // Codes match case-insensitively; First throws if no event type has the occurrence's code.
        var eventType = DB.EventTypes_GetEventTypes().First(t => string.Equals(eventDetails.Event_Code, t.Event_Code, StringComparison.OrdinalIgnoreCase));

        // Typed as object so the field can hold either the feed's name string or an italic
        // placeholder control.
        object feedName = eventDetails.Feed_Id.HasValue ? DB.Feeds_GetFeed(eventDetails.Feed_Id, null).Feed_Name : new I("not applicable");

        object detailsTable;
        if (eventDetails.Details_Xml != null)
        {
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Value"));
            var doc = System.Xml.Linq.XDocument.Parse(eventDetails.Details_Xml);
            // Only attributes of the root element become rows. For example, a root with two
            // attributes gives two rows, and child elements and text are not shown.
            foreach (var attr in doc.Root!.Attributes())
                table.Rows.Add(new StyledTableRow(attr.Name.LocalName, attr.Value));

            detailsTable = table;
        }
        else
        {
            detailsTable = new I("none");
        }

        this.MainContent.Add(
            new SlimFormField("Event:", eventType.Event_Description),
            new SlimFormField("Date:", eventDetails.Occurrence_Date.ToLocalTime().ToString()),
            new SlimFormField("Feed:", feedName),
            new SlimFormField("User:", eventDetails.User_Name),
            new SlimFormField("Details:", detailsTable),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageSystemSettings))
            return;

        // Only reached when the user lacks system-settings rights; the occurrence is loaded just
        // to learn its feed.
        var eo = DB.EventOccurrences_GetOccurrence(this.EventOccurrenceId)!;
        if (eo.Feed_Id is not null && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedSettings, eo.Feed_Id))
            return;

        // Reached when neither check passed, so the system-settings requirement is enforced for
        // everyone else, including events with no feed.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageSystemSettings);
    }
}
