/*
 * Lists the current user's notifications in a filterable table, with per-row links to open, toggle
 * read state or delete each one, and a link that marks every notification as read. The Count and
 * HideRead query-string values seed the two filter dropdowns and also drive the single database
 * query that fills the table. The row links call the static AJAX handlers and refresh the table
 * when they close. The mark-all action opens its own database context and then redirects to the
 * unfiltered URL.
 */
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.Controls.SimpleHtml.A;

namespace Privobex.ProGet.WebApplication.Pages.Notifications;


/// <summary>
/// Viewing the page requires the FeedView task.
/// </summary>
[CanonicalUrl("/notifications")]
[PageTitle("ProGet Notifications")]
[SecuredTaskRequired(ProGetSecuredTask.FeedView)]
internal sealed class NotificationsOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// A missing or null Count is read as 50 everywhere through GetValueOrDefault(50), so the table
    /// and the dropdown agree on the default.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; } = 50;
    [QueryStringArgument(IsOptional = true)]
    public bool? HideRead { get; set; }

    /// <summary>
    /// With no arguments this builds the plain page URL, which the mark-all action uses so the page
    /// reloads with default filters.
    /// </summary>
    public static string BuildUrl(int? count = null, bool? hideRead = null) => HttpArgumentProvider.BuildUrl<NotificationsOverviewPage>(Arg(nameof(Count), count), Arg(nameof(HideRead), hideRead));

    protected override void CreateChildControls()
    {
        // The selected option is the Count value as text. A count outside 25/50/100/1000 has no
        // matching option, but the query still uses the requested number.
        var ctlCount = new Select(
            new Option("25"),
            new Option("50"),
            new Option("100"),
            new Option("1000")
        )
        {
            SelectedValue = this.Count.GetValueOrDefault(50).ToString()
        };
        // Option text is what the user sees and the value is the query-string form. A null
        // HideRead selects "false" (show).
        var ctlHideRead = new Select(
            new Option("show", "false"),
            new Option("hide", "true")
        )
        {
            SelectedValue = this.HideRead == true ? "true" : "false"
        };

        // The second argument is the negation of HideRead. For example, HideRead=true passes
        // false, while an absent HideRead becomes false and passes true.
        var notifications = DB.Notifications_GetNotifications(this.Count.GetValueOrDefault(50), (YNIndicator)!this.HideRead.GetValueOrDefault());

        var tableNotifications = new AhTable(
            new AhTableHeaderRow("Notification", "Time", string.Empty)
        );

        foreach (var n in notifications)
        {
            // The subject is cut to 100 characters and opens in a modal; unread rows get the
            // "unread" CSS class. The toggle link always sends the opposite of the current read
            // state, and every action link refreshes the table when it closes.
            tableNotifications.AddRow(
                new AhTableCell(new A(ViewNotificationPage.BuildUrl(n.Notification_Id), n.Subject_Text.Truncate(100)).ToModalLink(tableNotifications)) { Classes = { n.Read_Indicator ? string.Empty : "unread" } },
                n.Created_Date.FormatUtcDateTime(DateTimeFormat.Relative),
                new AhTableCell
                {
                    n.Read_Indicator
                    ? new ActionHyperLink(ActionHandlerDirective.Create<int, bool>(SetReadIndicator, n.Notification_Id, false), "mark unread") { UpdateOnClose = tableNotifications }
                    : new ActionHyperLink(ActionHandlerDirective.Create<int, bool>(SetReadIndicator, n.Notification_Id, true), "mark read") { UpdateOnClose = tableNotifications },
                    " | ",
                    new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteNotification, n.Notification_Id), "delete") { UpdateOnClose = tableNotifications }
                }
            );
        }

        // With no rows, a single cell spanning all three header columns keeps the table from
        // rendering empty.
        if (notifications.Count == 0)
        {
            tableNotifications.AddRow(
                new AhTableCell("No notifications to display.")
                {
                    ColumnSpan = 3
                }
            );
        }

        // The filter pairs each dropdown with the query-string property of the same name and ties
        // them to the notifications table.
        this.HeadContent.Add(
            new SimpleFilter(tableNotifications)
            {
                { nameof(this.Count), ctlCount },
                { nameof(this.HideRead), ctlHideRead },
            }
        );

        // The mark-all link is visible only when at least one listed notification is unread.
        this.MainContent.Add(
            new Banner(
                new BannerSection(new H1(this.Title)),
                new BannerSection("Count:", ctlCount),
                new BannerSection("Read items:", ctlHideRead)
            ),
            new ContentContainer(
                new ActionButtonContainer(
                    new PostBackHyperLink("mark all as read", () =>
                    {
                        // Mark-all runs in its own context rather than through the static DB calls
                        // used elsewhere on this page.
                        using var context = new DB.Context();

                        // A null count with true as the second argument matches the shape of the
                        // unfiltered query above, but without a row limit.
                        var notificationIds = context.Notifications_GetNotifications(null, (YNIndicator)true).Select(n => n.Notification_Id).ToList();
                        foreach(var id in notificationIds)
                        {
                            context.Notifications_SetReadIndicator(id, (YNIndicator)true);
                        }

                        this.Context.Response.Redirect(BuildUrl());
                    }) { Visible = notifications.Any(n => !n.Read_Indicator) }
                ),
                tableNotifications
            )
        );
    }

    /// <summary>
    /// These static handlers are the targets of the ActionHyperLink directives built for each row.
    /// </summary>
    [AjaxMethod]
    private static void SetReadIndicator(int notificationId, bool read)
    {
        DB.Notifications_SetReadIndicator(notificationId, (YNIndicator)read);
    }

    [AjaxMethod]
    private static void DeleteNotification(int notificationId)
    {
        DB.Notifications_DeleteNotification(notificationId);
    }

    protected override void AddSideBySideResources()
    {
        IncludeClientResource(new StylesheetResource("/pages/notifications/notificationsoverviewpage.cs.css"));
    }
}
