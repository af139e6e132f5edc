/*
 * Shows one API key access log entry as a modal table, with the AccessLogId query argument naming
 * the entry and CreateChildControls loading the entry and its key.
 */
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[CanonicalUrl("/administration/api-keys/access-logs/details")]
[ModalPage(MinimumWidth = 720, MinimumHeight = 550)]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
[PageTitle("API Key Log Details")]
internal sealed class ApiKeyLogDetailsPage : ProGetSimplePage
{
    /// <summary>
    /// Required, unlike the optional arguments on the list page; it arrives from the URL that
    /// BuildUrl produces.
    /// </summary>
    [QueryStringArgument]
    public int AccessLogId { get; set; }

    /// <summary>
    /// The access log list uses this to link each row's date to this modal.
    /// </summary>
    public static string BuildUrl(int accessLogId) => HttpArgumentProvider.BuildUrl<ApiKeyLogDetailsPage>(Arg(nameof(AccessLogId), accessLogId));

    protected override void CreateChildControls()
    {
        // An unknown id gives a 404 rather than an empty table.
        var log = DB.ApiKeys_GetAccessLog(this.AccessLogId) ?? throw new HttpException(404, "Log entry not found.");
        // The key is used without a null check, so an access log row is expected to always
        // reference an existing key.
        var key = DB.ApiKeys_GetApiKey(log.ApiKey_Id);
        // An empty or null key name shows as the id, so key 7 reads "(id=7)"; a missing user agent
        // reads "none".
        this.MainContent.Add(
            new StyledTable(
                new StyledTableRow("API key:", AH.CoalesceString(key.ApiKey_Name, $"(id={key.ApiKey_Id})")),
                new StyledTableRow("URL:", log.Request_Method + " " + log.Request_Url),
                new StyledTableRow("IP address:", log.Request_Address),
                new StyledTableRow("Response code:", log.Response_StatusCode),
                new StyledTableRow("Date:", WUtil.FormatUtcDateTime(log.Request_Date, DateTimeFormat.Full)),
                new StyledTableRow("User agent:", AH.CoalesceString(log.Request_UserAgent, "none"))
            )
        );
    }
}
