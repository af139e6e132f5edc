/*
 * Modal page that shows one notifier dispatch, found by the required DispatchId query argument. It
 * displays the dispatch's execution date, its result and the stored details text. An unknown id
 * results in a 404 response.
 */
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[PageTitle("Notifier Dispatch Results")]
[CanonicalUrl("/administration/notifiers/dispatches/results")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
[ModalPage]
internal sealed class ViewDispatchResultsPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int DispatchId { get; set; }

    public static string BuildUrl(int dispatchId) => BuildUrl<ViewDispatchResultsPage>(Arg("DispatchId", dispatchId));

    protected override void CreateChildControls()
    {
        var dispatch = Data.DB.Notifiers_GetDispatch(this.DispatchId) ?? throw new HttpException(404, "Cannot find dispatch results");

        // Details are stored as UTF-8 bytes; when none are stored, the paragraph is given null
        // content.
        var detailsContent = dispatch.Details_Bytes != null
            ? UTF8Encoding.GetString(dispatch.Details_Bytes)
            : null;

        this.MainContent.Add(
            new SlimFormField("Execution Date: ", WUtil.FormatUtcDateTime(dispatch.Dispatch_Date, DateTimeFormat.Full)),
            new SlimFormField("Result: ", new InfoBlock(dispatch.Result_Code == "F" ? InfoBlockType.Error : InfoBlockType.Success, Data.Domains.NotifierDispatchResults.GetName(dispatch.Result_Code)) { Solid = false }),
            new P(detailsContent)
        );
    }
}
