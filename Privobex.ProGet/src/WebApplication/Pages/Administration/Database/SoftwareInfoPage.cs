/*
 * Builds a plain-text block of diagnostics for a support ticket and shows it in a read-only-style
 * text area. The block holds the connection string with its password masked, the web UI assembly
 * version, the database schema version, and SQL Server details queried from the database. Every
 * value is gathered while the page renders, and a stylesheet loaded alongside the page styles the
 * text area.
 */
using System.Reflection;
using System.Text;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Microsoft.Data.SqlClient;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[CanonicalUrl("/administration/info")]
[ModalPage]
[SandboxProhibited]
[PageTitle("System Information")]
[SecuredTaskRequired(ProGetSecuredTask.ViewAdministration)]
internal sealed class SoftwareInfoPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgs.HttpArgumentProvider.BuildUrl<SoftwareInfoPage>();
    }

    protected override void CreateChildControls()
    {
        // Clears the ProGetConfig cache before Diagnostics.DbVersion is read below, so the value
        // is not served from that cache.
        ProGetConfig.InvalidateCache();

        var connStr = SharedConfig.ConnectionString;
        // Parsing the string into a builder lets the password be replaced. When the builder is
        // interpolated later, it writes the connection string back out with the mask in place.
        var builder = new SqlConnectionStringBuilder(connStr);

        // The mask keeps the password's length: "secret" (6 characters) becomes "******". An empty
        // or whitespace-only password is left unchanged.
        if (!string.IsNullOrWhiteSpace(builder.Password))
            builder.Password = new string('*', builder.Password.Length);

        // If the attribute is missing this is null, and the version line is printed with nothing
        // after the colon.
        var uiVersion = typeof(ProGetSimplePage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var dbVersion = ProGetConfig.Diagnostics.DbVersion;
        // Compared with == true later, so a null result prints False.
        var isDbo = DB.CheckSqlServerDbo();

        // Local function that captures the values read above. It calls Database_GetInfo itself,
        // and the whole block is built once, when the text area's value is set.
        string GetText()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Connection String: {builder}");
            sb.AppendLine($"Web UI Version: {uiVersion}");
            sb.AppendLine($"Database Schema Version: {dbVersion ?? "unknown"}");

            var dbInfo = DB.Database_GetInfo();

            // dbInfo may be null. Each field then falls back to "unknown", and the recovery model
            // number falls back to -1.
            sb.AppendLine($"SQL Server Version: {dbInfo?.ServerVersion_Text ?? "unknown"}");
            sb.AppendLine($"db_owner: {(isDbo == true ? bool.TrueString : bool.FalseString)}");
            sb.AppendLine($"Database Name: {dbInfo?.Database_Name ?? "unknown"}");
            sb.AppendLine($"Database Collation: {dbInfo?.Collation_Name ?? "unknown"}");
            sb.AppendLine($"Database Recovery Model: {dbInfo?.RecoveryModelDesc_Text ?? "Unknown"} ({dbInfo?.RecoveryModel ?? -1})");
            // Three possible outcomes: a null info object or a null flag prints "unknown", 1
            // prints True, and any other value (for example 0) prints False.
            sb.AppendLine($"Database Read Committed Snapshot: {(dbInfo == null || dbInfo.IsReadCommittedSnapshotOn == null ? "unknown" : dbInfo.IsReadCommittedSnapshotOn == 1 ? true : false)}");
            sb.AppendLine($"Database Auto Update Stats: {(dbInfo == null || dbInfo.IsAutoUpdateStatsOn == null ? "unknown" : dbInfo.IsAutoUpdateStatsOn == 1 ? true : false)}");

            return sb.ToString();
        }

        this.MainContent.Add(
            InfoBox.Info("Copy the contents of this textbox and paste it into your support ticket."),
            new Div(new AhTextArea { Value = GetText(), Rows = 16 }) { Class = "database-info" },
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Supplies the stylesheet for the database-info block.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new StylesheetResource("/pages/administration/database/softwareinfopage.cs.css"));
    }
}
