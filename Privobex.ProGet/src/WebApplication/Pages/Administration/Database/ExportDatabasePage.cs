/*
 * Shows a modal warning that an export file is not a backup, with a button whose link points at an
 * Ajax handler. The handler exports the whole database into a temporary stream, rewinds it and
 * sends it to the browser as a download named after the UTC time captured when the request
 * started.
 */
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
using Element = Privobex.Web.Controls.Element;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[SecuredTaskRequired(ProGetSecuredTask.ManageDatabase)]
[ModalPage]
[PageTitle("Export Database")]
[CanonicalUrl("/administration/database/export")]
internal sealed class ExportDatabasePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExportDatabasePage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Warning(
                new H2("A Database Export File is Not a Backup"),
                new P("A database export file is only intended to migrate this ProGet instance to another server that's running the exact same version of ProGet. See our ", PrivobexDocsLink.BackupAndRestore("Backup & Restore"), " documentation to learn how to properly back up your instance."),
                new P("Note that exporting may take a substantial amount of time (at least several minutes), and the web UI does not provide any feedback on the \n", "progress of the export. The file will simply be downloaded to the browser once the export has finished. If you have a large database, \n", "you may wish to use ", new Element("code", "proget database export --file={export file}"), " from the command line instead.")
            ),
            new ActionButtonContainer(
                new ButtonLink(Privobex.Web.Handlers.Ajax.GetUrl(ExportDatabaseAsync), "Export Database"),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Runs as an Ajax handler; the request's cancellation token is handed to the exporter.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod]
    private static async Task ExportDatabaseAsync(AhHttpContext context)
    {
        // Captured once before exporting, so both name parts come from the same instant, e.g.
        // ProGetDatabaseExport_ then eight date digits, an underscore and six time digits.
        var now = DateTime.UtcNow;
        using var tempStream = new IO.TemporaryStream();
        await DatabaseExporter.ExportDatabaseAsync(tempStream, context.CancellationToken);
        // Writing leaves the position at the end of the data; rewinding makes the transmission
        // start from the first byte.
        tempStream.Position = 0;
        await context.Response.TransmitStreamAsync(tempStream, fileName: $"ProGetDatabaseExport_{now:yyyyMMdd}_{now:HHmmss}.ahdbexp");
    }
}
