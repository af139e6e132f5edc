/*
 * Builds an administration page that lists notifier dispatch records in a three-column table. It
 * loads the notifiers and the dispatches once, then looks up each dispatch's notifier by id to
 * show its description and feed. Each dispatch date links to the dispatch results modal. If there
 * are no dispatches, the table gets a single placeholder row that spans all columns.
 */
using System.Linq;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[PageTitle("Notifier Dispatches")]
[CanonicalUrl("/administration/notifiers/dispatches")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
internal sealed class ListNotifierDispatchesPage : ProGetSimplePage
{
    public static string BuildUrl() => BuildUrl<ListNotifierDispatchesPage>();

    protected override void CreateChildControls()
    {
        var notifiers = Privobex.ProGet.Notifiers.NotifierMan.GetNotifiers().ToList();
        var dispatches = Data.DB.Notifiers_GetDispatches();

        var cc = new ContentContainer();

        var dispatchTable = new AhTable(new AhTableHeaderRow("Dispatch Date", "Name", "Feed"));

        foreach (var dispatch in dispatches)
        {
            // This is a linear search over the notifier list for each dispatch. If a dispatch's
            // notifier is not in the list, the name cell is null and the feed cell shows "(all)".
            var notifier = notifiers.FirstOrDefault(n => n.Notifier_Id == dispatch.Notifier_Id);

            // The description is used only when the stored configuration parses as valid;
            // otherwise the name cell stays empty.
            var notifierName = notifier?.Notifier_Configuration.IsValid == true
                ? notifier.Notifier_Configuration.Value.Description
                : null;

            // A result code of "F" renders as an error badge, and every other code renders as
            // success.
            var dispatchLink = new A(new InfoBlock(dispatch.Result_Code == "F" ? InfoBlockType.Error : InfoBlockType.Success, WUtil.FormatUtcDateTime(dispatch.Dispatch_Date, DateTimeFormat.Full)) { Solid = false })
            {
                Href = ViewDispatchResultsPage.BuildUrl(dispatch.NotifierDispatch_Id),
            }.ToModalLink();

            dispatchTable.AddRow(
                dispatchLink,
                notifierName,
                notifier?.Feed_Id == null ? (object)"(all)" : new FeedLink(notifier.Feed_Id.Value)
            );
        }

        if (dispatches.Count == 0)
        {
            // A ColumnSpan of 3 matches the three header columns, so the message fills the row.
            dispatchTable.AddRow(new AhTableRow(
                new AhTableCell("There are no notifier dispatches.") { ColumnSpan = 3 }
            ));
        }

        cc.Controls.Add(dispatchTable);

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Notifiers", ListNotifiersPage.BuildUrl() }
                    },
                    new H1("Notifier Dispatches")
                )
            ),
            cc
        );
    }
}
