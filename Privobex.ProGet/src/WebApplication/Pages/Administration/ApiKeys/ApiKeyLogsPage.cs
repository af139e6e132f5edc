/*
 * Renders an administration page listing API key access log entries. The list can be narrowed to
 * one key, and its length comes from a count chosen in a dropdown. CreateChildControls fetches the
 * logs, builds the table through GetRows, and puts the same count select both in the banner and in
 * a filter bound to the table. GetRows finds each row's key display name in one of two ways: a
 * single lookup for the filtered key, or a sorted list of every key built before the rows are
 * produced.
 */
using System;
using System.Collections.Generic;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[CanonicalUrl("/administration/api-keys/access-logs")]
[PageTitle("API Key Access Logs")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class ApiKeyLogsPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? ApiKeyId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Count { get; set; }

    public static string BuildUrl(int? apiKeyId = null) => HttpArgumentProvider.BuildUrl<ApiKeyLogsPage>(Arg(nameof(ApiKeyId), apiKeyId));

    protected override void CreateChildControls()
    {
        // "all" passes null as the limit. Any other value is parsed as an integer and falls back
        // to 25 when missing or unparsable, so a Count of "abc" or no Count at all both give 25.
        var accessLogs = DB.ApiKeys_GetAccessLogs(this.ApiKeyId, this.Count == "all" ? null : AH.ParseInt(this.Count) ?? 25);
        var countSelect = new Select(
                new Option("25", "25"),
                new Option("50", "50"),
                new Option("100", "100"),
                new Option("1000", "1000"),
                new Option("All", "all")
            ) { SelectedValue = this.Count };

        var table = new StyledTable(
            new StyledTableHeaderRow("Date", "API Key", "Request URL", "Response Code"),
            this.GetRows(accessLogs)
        );

        this.HeadContent.Add(new SimpleFilter(table) { { "Count", countSelect } });

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title, new BannerSection("Count:", countSelect)),
            new ContentContainer(
                new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeyLogs),
                new TitledContainer("Access Logs", table)
            )
        );
    }

    private IEnumerable<StyledTableRow> GetRows(IList<ApiKeyAccessLogs25> logs)
    {
        // A single placeholder row spanning the columns stands in for an empty result, so the
        // table never renders with only a header.
        if (logs.Count <= 0)
            yield return new StyledTableRow(new StyledTableCell("There are no API request logs.") { ColumnSpan = 5 });
        else
        {
            string apiKeyName = null;
            SortedList<int, Privobex.ProGet.Data.Tables.ApiKeys> cache = null;
            // GetRows is an iterator, so this lookup and its ArgumentException for an unknown ID
            // run when the table enumerates the rows, not during CreateChildControls.
            if (this.ApiKeyId != null)
            {
                var key = DB.ApiKeys_GetApiKey(this.ApiKeyId) ?? throw new ArgumentException("Invalid API key ID.");
                apiKeyName = GetDisplayName(key);
            }
            else
                cache = DB.ApiKeys_GetApiKeys().ApiKeys.ToSortedList(k => k.ApiKey_Id);

            foreach (var key in logs)
                yield return new StyledTableRow(
                    new ModalHyperLink(ApiKeyLogDetailsPage.BuildUrl(key.ApiKeyAccessLog25_Id), WUtil.FormatUtcDateTime(key.Request_Date, DateTimeFormat.Full)),
                    apiKeyName ?? GetDisplayName(cache[key.ApiKey_Id]),
                    key.Request_Url,
                    key.Response_StatusCode
                );
        }

        // Keys without a name are shown by a label built from their ID, such as "(id=7)".
        static string GetDisplayName(Privobex.ProGet.Data.Tables.ApiKeys key) => AH.CoalesceString(key.ApiKey_Name, $"(id={key.ApiKey_Id})");
    }
}
