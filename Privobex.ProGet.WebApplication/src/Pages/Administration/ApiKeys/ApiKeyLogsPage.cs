/*
 * Shows an administration page listing API key access log entries, either for all keys or for one
 * key when an ApiKeyId is given in the query string. It loads the log rows and, if filtered, the
 * key record itself. It then builds a table whose date cells open a details modal, and places that
 * table under the shared API key tabs.
 */
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[CanonicalUrl("/administration/api-keys/access-logs")]
[PageTitle("API Key Access Logs")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class ApiKeyLogsPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)] public int? ApiKeyId { get; set; }
    [QueryStringArgument(IsOptional = true)] public string? Count { get; set; }

    public static string BuildUrl(int? apiKeyId = null) => BuildUrl<ApiKeyLogsPage>(Arg("ApiKeyId", apiKeyId));

    protected override void CreateChildControls()
    {
        int? apiKeyId = this.ApiKeyId;

        // Passing "all" as Count sends a null count. Any other value goes through AH.ParseInt, and
        // 25 is used whenever that returns null. For example, "100" requests 100 rows.
        var logs = DB.ApiKeys_GetAccessLogs(
            apiKeyId: apiKeyId,
            count: this.Count == "all" ? null : AH.ParseInt(this.Count) ?? 25
        );

        Tables.ApiKeys? parentKey = null;
        // The key is looked up only when the page is filtered, so that every row can show the
        // key's name instead of each log's own ApiKey_Text.
        if (this.ApiKeyId is not null)
        {
            parentKey = DB.ApiKeys_GetApiKey(this.ApiKeyId);
        }

        var logsTable = new StyledTable(
            new StyledTableHeaderRow("Date", "API Key", "Request URL", "Response Code"),
            logs.Select(log => new StyledTableRow(
                new ModalHyperLink(ApiKeyLogDetailsPage.BuildUrl(log.ApiKeyAccessLog_Id), WUtil.FormatUtcDateTime(log.Request_Date, DateTimeFormat.Full)),
                parentKey is not null ? AH.CoalesceString(parentKey.ApiKey_Name, $"(id={parentKey.ApiKey_Id})") : log.ApiKey_Text,
                log.Request_Url,
                log.Response_StatusCode
            )),
            new StyledTableRow(new StyledTableCell("There are no API request logs.") { ColumnSpan = 5 }) { Visible = logs.Count == 0 }
        );

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeyLogs),
                logsTable
            )
        );
    }
}
