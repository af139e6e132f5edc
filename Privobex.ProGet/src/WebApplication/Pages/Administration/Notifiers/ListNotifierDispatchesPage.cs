/*
 * Renders an administration page listing every notifier dispatch record loaded by the database
 * call in a three-column table. The notifiers are loaded once. Each dispatch is matched to its
 * notifier by id to fill the name and feed columns. Each row's date is a modal link to
 * ViewDispatchResultsPage, styled as a warning when the result code is "F". The table is placed
 * under a breadcrumb banner that leads back to the notifier list.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[PageTitle("Notifier Dispatches"), CanonicalUrl("/administration/notifiers/dispatches"), SecuredTaskRequired(ProGetSecuredTask.ManageNotifiers)]
internal sealed class ListNotifierDispatchesPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListNotifierDispatchesPage>();

    protected override void CreateChildControls()
    {
        var notifiers = NotifierMan.GetNotifiers(null, true).ToList();
        var rawDispatches = DB.Notifiers_GetDispatches(null);
        var container = new ContentContainer();
        var table = new AhTable(
            new AhTableHeaderRow("Dispatch Date", "Name", "Feed"),
            []
        );
        foreach (var dispatch in rawDispatches)
        {
            // This is a linear search per dispatch. A dispatch whose notifier is not in the list
            // gets a null name, and because `notifier?.Feed_Id` is then null it shows "(all)" as
            // its feed.
            var notifier = notifiers.FirstOrDefault(n => n.Notifier_Id == dispatch.Notifier_Id);
            // The name is left null, giving an empty cell, both when the notifier is missing and
            // when its configuration failed to parse.
            var notifierName = notifier?.Notifier_Configuration.IsValid == true ? notifier.Notifier_Configuration.Value.Description : null;
            var dispatchDateDisplay = new A(new InfoBlock(dispatch.Result_Code == "F" ? InfoBlockType.Warning : InfoBlockType.Information, WUtil.FormatUtcDateTime(dispatch.Dispatch_Date, DateTimeFormat.Full))
            {
                Solid = false
            })
            {
                Href = ViewDispatchResultsPage.BuildUrl(dispatch.NotifierDispatch_Id)
            }.ToModalLink();

            table.AddRow(
                dispatchDateDisplay,
                notifierName,
                notifier?.Feed_Id == null ? "(all)" : new FeedLink(notifier.Feed_Id.Value)
            );
        }

        if (rawDispatches.Count == 0)
        {
            // ColumnSpan 3 matches the three header columns, so the message spans the whole table.
            table.AddRow(new AhTableRow(new AhTableCell("There are no notifier dispatches.") { ColumnSpan = 3 }));
        }

        container.Controls.Add(
            new Div(table) { Class = "border-box" }
        );

        AhControls.Add(
            MainContent,
            new Banner(
                new BannerSection([
                    new Breadcrumb()
                        .Add("Administration", AdministrationOverviewPage.BuildUrl())
                        .Add("Notifiers", ListNotifiersPage.BuildUrl()),
                    new H1("Notifier Dispatches")
                ])
            ),
            container
        );
    }
}
