/*
 * Shows the outcome of one notifier dispatch, as a modal, for the DispatchId query argument. A
 * dispatch that cannot be found raises a 404. Otherwise the page shows the dispatch date and the
 * result name, styled as a warning when the code is "F", followed by the stored details decoded as
 * UTF-8 text.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[PageTitle("Notifier Dispatch Results"), CanonicalUrl("/administration/notifiers/dispatches/results"), SecuredTaskRequired(ProGetSecuredTask.ManageNotifiers), ModalPage]
internal sealed class ViewDispatchResultsPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int DispatchId { get; set; }

    public static string BuildUrl(int dispatchId) => HttpArgumentProvider.BuildUrl<ViewDispatchResultsPage>(Arg(nameof(DispatchId), dispatchId));

    protected override void CreateChildControls()
    {
        var dispatch = DB.Notifiers_GetDispatch(this.DispatchId)
            ?? throw new HttpException(404, "Cannot find dispatch results");

        // When the dispatch has no detail bytes this stays null, and the paragraph below gets null
        // content.
        var detailsAsString = dispatch.Details_Bytes == null ? null : PrivobexLib.UTF8Encoding.GetString(dispatch.Details_Bytes);

        AhControls.Add(
            this.MainContent,
            new SlimFormField((LiteralHtml)"Execution Date: ", WUtil.FormatUtcDateTime(dispatch.Dispatch_Date, DateTimeFormat.Full)),
            new SlimFormField((LiteralHtml)"Result: ", new InfoBlock(dispatch.Result_Code == "F" ? InfoBlockType.Warning : InfoBlockType.Information, NotifierDispatchResults.GetName(dispatch.Result_Code)) { Solid = false }),
            new P(detailsAsString)
        );
    }
}
