/*
 * Shows one API key access log entry in a modal. The entry is chosen by the AccessLogId
 * query-string argument, which BuildUrl sets. CreateChildControls loads that entry and lists its
 * key, method and URL, IP address, status code and full UTC date in a table. The request and
 * response bodies follow as UTF-8 text blocks.
 */
using System.Text;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage(MinimumWidth = 720, MinimumHeight = 550)]
[CanonicalUrl("/administration/api-keys/access-logs/details")]
[PageTitle("API Key Log Details")]
[SecuredTaskRequired(ProGetSecuredTask.ManageApiKeys)]
internal sealed class ApiKeyLogDetailsPage : ProGetSimplePage
{
    /// <summary>
    /// This link is the only input the page reads, so the id passed here decides which log entry is
    /// loaded.
    /// </summary>
    public static string BuildUrl(int accessLogId) => HttpArgumentProvider.BuildUrl<ApiKeyLogDetailsPage>(Arg("AccessLogId", accessLogId));

    [QueryStringArgument]
    public int AccessLogId { get; set; }

    protected override void CreateChildControls()
    {
        var log = DB.ApiKeys_GetAccessLog(this.AccessLogId);

        // A null body is decoded as an empty byte array, so that section shows an empty block and
        // does not fail.
        this.MainContent.Add(
            new StyledTable(
                new StyledTableRow("API key:", log.ApiKey_Text),
                new StyledTableRow("URL:", log.Request_Method + " " + log.Request_Url),
                new StyledTableRow("IP address:", log.Request_Ip_Address),
                new StyledTableRow("Response code:", log.Response_StatusCode),
                new StyledTableRow("Date:", WUtil.FormatUtcDateTime(log.Request_Date, DateTimeFormat.Full))
            ),
            new H3("Request body:"),
            new Pre(PrivobexLib.UTF8Encoding.GetString(log.Request_Body ?? [])),
            new H3("Response body:"),
            new Pre(PrivobexLib.UTF8Encoding.GetString(log.Response_Body ?? []))
        );
    }
}
