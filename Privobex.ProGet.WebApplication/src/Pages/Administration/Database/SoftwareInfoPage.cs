/*
 * Shows a read-only text block of system and database details in a modal, for pasting into support
 * requests. The connection string is shown with its password masked. When the stored diagnostics
 * mark the account as SQL Server dbo, GenerateDboInfo queries the database directly and adds
 * collation and db_owner lines. Otherwise GenerateSqlInfo rebuilds the text from the DbInfo XML
 * saved in diagnostics, adding a line for each index under OutdatedStats. Both produce one "Label:
 * value" line per item, with "unknown" for missing values.
 */
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Microsoft.Data.SqlClient;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[ModalPage, CanonicalUrl("/administration/info"), PageTitle("System Information")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
internal sealed class SoftwareInfoPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SoftwareInfoPage>();

    protected override void CreateChildControls()
    {
        // Cleared first so the Diagnostics values read below are reloaded rather than taken from a
        // cached copy.
        ProGetConfig.InvalidateCache();

        var builder = new SqlConnectionStringBuilder(SharedConfig.ConnectionString);
        // Masks by length only: a password "secret" becomes "******", so its length stays visible
        // but not its characters.
        if (!string.IsNullOrWhiteSpace(builder.Password))
            builder.Password = new string('*', builder.Password.Length);

        var uiVersion = typeof(ProGetSimplePage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var dbVersion = ProGetConfig.Diagnostics.DbVersion;
        // A null result from the check is treated as not dbo.
        var isDbo = DB.CheckSqlServerDbo() ?? false;

        // The message and the text generator both switch on the stored SqlServerDbo diagnostic;
        // only true selects the live database query.
        this.MainContent.Add(
            InfoBox.Info(
                ProGetConfig.Diagnostics.SqlServerDbo == true ? "Copy the contents of this textbox and paste it into your support ticket." : "This information is gathered each time ProGet upgraded or downgraded and may be requested by an Privobex support engineer to troubleshoot an issue."
            ),
            new Div(
                new AhTextArea
                {
                    Value = ProGetConfig.Diagnostics.SqlServerDbo == true ? GenerateDboInfo(builder, uiVersion, dbVersion, isDbo) : GenerateSqlInfo(builder, uiVersion, dbVersion, isDbo),
                    Rows = 16
                }
            )
            {
                Class = "database-info"
            },
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/database/softwareinfopage.cs.css"));
    }

    private static string GenerateSqlInfo(SqlConnectionStringBuilder builder, string? uiVersion, string? dbVersion, YNIndicator isDbo)
    {
        // A missing DbInfo becomes an empty element, so every attribute lookup below yields null
        // and prints as unknown. An unparsable Date falls back to DateTime.MinValue.
        var sqlInfo = XElement.Parse(ProGetConfig.Diagnostics.DbInfo ?? "<DbInfo />");
        var databaseName = sqlInfo.Attribute("Name")?.Value;
        var sqlServerVersion = sqlInfo.Attribute("ProductVersion")?.Value;
        var dbInfoDate = DateTime.TryParse(sqlInfo.Attribute("Date")?.Value, out var date) ? date : DateTime.MinValue;
        var databaseRecoveryModelText = sqlInfo.Attribute("RecoveryModelDesc")?.Value;
        var databaseRecoveryModel = AH.ParseInt(sqlInfo.Attribute("RecoveryModel")?.Value);
        var isSnapshotIsolation = AH.ParseInt(sqlInfo.Attribute("IsReadCommittedSnapshotOn")?.Value);
        var isAutoUpdateStats = AH.ParseInt(sqlInfo.Attribute("IsAutoUpdateStatsOn")?.Value);

        var sb = new StringBuilder();
        sb.AppendLine($"Connection String: {builder}");
        sb.AppendLine($"Web UI Version: {uiVersion}");
        sb.AppendLine($"Database Schema Version: {dbVersion ?? "unknown"}");
        sb.AppendLine($"SQL Server Version: {sqlServerVersion ?? "unknown"}");
        sb.AppendLine($"Database Name: {databaseName ?? "unknown"}");
        sb.AppendLine($"Database Info Scan: {dbInfoDate.ToLocalTime()}");
        sb.AppendLine($"Database Recovery Model: {databaseRecoveryModelText ?? "Unknown"} ({databaseRecoveryModel ?? -1})");
        // Prints "unknown" when ParseInt returns null, otherwise True only for the value 1.
        sb.AppendLine($"Database Read Committed Snapshot: {(isSnapshotIsolation is null ? "unknown" : isSnapshotIsolation == 1)}");
        sb.AppendLine($"Database Auto Update Stats: {(isAutoUpdateStats is null ? "unknown" : isAutoUpdateStats == 1)}");

        var outdatedStats = sqlInfo.Element("OutdatedStats")?.Elements("Index") ?? [];
        foreach (var index in outdatedStats)
        {

            var rowCount = AH.ParseInt(index.Attribute("RowCount")?.Value) ?? -1;
            var rowModCount = AH.ParseInt(index.Attribute("RowModCount")?.Value) ?? -1;
            // Gives the share of rows modified, for example RowModCount 500 of RowCount 2000 gives
            // 25, printed as "25" by the "#.##" format. A zero percentage prints as an empty
            // string, and a RowCount of 0 yields Infinity or NaN from the double division rather
            // than throwing.
            var percent = (rowModCount * 100.0) / rowCount;
            sb.AppendLine($"{index.Attribute("Name")?.Value ?? "unknown"}: {percent.ToString("#.##")}% changed {(DateTime.TryParse(index.Attribute("StatsDate")?.Value, out var statsDate) ? "(stats updated " + statsDate.ToLocalTime() + ")" : string.Empty)}");
        }

        return sb.ToString();
    }

    private static string GenerateDboInfo(SqlConnectionStringBuilder builder, string? uiVersion, string? dbVersion, YNIndicator isDbo)
    {
        // Queried live; a null result leaves every line based on it as unknown or -1.
        var info = DB.Database_GetInfo();

        var sb = new StringBuilder();
        sb.AppendLine($"Connection String: {builder}");
        sb.AppendLine($"Web UI Version: {uiVersion}");
        sb.AppendLine($"Database Schema Version: {dbVersion ?? "unknown"}");
        sb.AppendLine($"SQL Server Version: {info?.ServerVersion_Text ?? "unknown"}");
        // Prints the live check made in CreateChildControls, not the stored diagnostic.
        sb.AppendLine($"db_owner: {(isDbo == true ? bool.TrueString : bool.FalseString)}");
        sb.AppendLine($"Database Name: {info?.Database_Name ?? "unknown"}");
        sb.AppendLine($"Database Collation: {info?.Collation_Name ?? "unknown"}");
        sb.AppendLine($"Database Recovery Model: {info?.RecoveryModelDesc_Text ?? "Unknown"} ({info?.RecoveryModel ?? -1})");
        sb.AppendLine($"Database Read Committed Snapshot: {(info is null || info.IsReadCommittedSnapshotOn is null ? "unknown" : info.IsReadCommittedSnapshotOn == 1)}");
        sb.AppendLine($"Database Auto Update Stats: {(info is null || info.IsAutoUpdateStatsOn is null ? "unknown" : info.IsAutoUpdateStatsOn == 1)}");
        return sb.ToString();
    }
}
