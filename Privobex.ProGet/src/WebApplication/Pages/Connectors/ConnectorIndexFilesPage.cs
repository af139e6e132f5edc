/*
 * Lists the connector index files recorded in the database, with each file's status, its size on
 * this server's disk, and download and delete actions. CreateChildControls first purges unknown
 * nodes, then loads the connectors keyed by ID so each index row can show its connector's name.
 * For each row, it resolves the file path from the connector ID through CachedIndexFileMan. The
 * two Ajax methods use that same path: one streams the file, and the other deletes it along with
 * this machine's database entry.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Connector Index Files")]
[CanonicalUrl("/connectors/index-files")]
[SecuredTaskRequired(ProGetSecuredTask.ManageConnectors)]
internal sealed class ConnectorIndexFilesPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConnectorIndexFilesPage>();

    protected override void CreateChildControls()
    {
        DB.ConnectorIndexFiles_PurgeUnknownNodes();
        // Each index row looks up its connector by Connector_Id in this list to get the
        // connector's name.
        var connectors = DB.Connectors_GetConnectors().ToSortedList(c => c.Connector_Id);

        var table = new AhTable(
            new AhTableHeaderRow("Connector", "Status", "Size", ""),
            []
        );

        // The rows are enumerated only once, inside the loop, so this flag is the only record of
        // whether any row was added and the empty-state row is needed.
        bool hasAny = false;
        foreach (var row in DB.ConnectorIndexFiles_GetConnectorIndexFiles().OrderBy(c => c.Machine_Name))
        {
            hasAny = true;

            // The path depends only on the connector ID, not on Machine_Name, so Size and the
            // links reflect whatever file exists at that path on the server rendering the page.
            var path = CachedIndexFileMan.GetIndexFilePath(row.Connector_Id);
            var file = new FileInfo(path);

            table.AddRow(
                new AhTableCell(
                    new A(ViewConnectorPage.BuildUrl(row.Connector_Id), connectors[row.Connector_Id].Connector_Name),
                    " (" + row.Machine_Name + ")"
                ),
                row.LastStatus_Text + ' ' + WUtil.FormatUtcDateTime(row.Updated_Date, DateTimeFormat.Full),
                file.Exists ? WUtil.FormatSize(file.Length) : "-",
                file.Exists ? new AhTableCell(
                    new A($"{Ajax.GetUrl((Func<AhHttpContext, Task>)DownloadIndexFileAsync)}?connectorId={row.Connector_Id}", "download"),
                    " | ",
                    new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteIndexFile, row.Connector_Id), "delete") { RefreshOnClose = true }
                ) : new AhTableCell()
            );
        }

        if (!hasAny)
        {
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("No connector index files.") { ColumnSpan = 4 }
                )
            );
        }

        AhControls.Add(
            this.MainContent,
            new Banner(
                new BannerSection(
                    new H1("Connector Index Files")
                )
            ),
            new ContentContainer(
                table
            )
        );
    }

    [AjaxMethod]
    private static async Task DownloadIndexFileAsync(AhHttpContext context)
    {
        // A connectorId that is missing or not an integer gives 400 before any file access.
        if (!int.TryParse(context.Request.QueryString["connectorId"], out var connectorId))
            throw new HttpException(400, "Missing connectorId argument.");

        var path = CachedIndexFileMan.GetIndexFilePath(connectorId);
        if (!File.Exists(path))
            throw new HttpException(404, "Connector index file not found.");

        // Sharing Read and Delete lets other readers open the file and lets it be deleted while it
        // is streaming. A connector ID of 7 downloads as connector7-index.sqlite3.
        var fileStream = File.Open(path, new FileStreamOptions { Access = FileAccess.Read, Mode = FileMode.Open, Share = FileShare.Read | FileShare.Delete, Options = FileOptions.Asynchronous | FileOptions.SequentialScan });
        using (fileStream)
        {
            await context.Response.TransmitStreamAsync(fileStream, $"connector{connectorId}-index.sqlite3");
        }
    }

    [AjaxMethod]
    private static void DeleteIndexFile(int connectorId)
    {
        var path = CachedIndexFileMan.GetIndexFilePath(connectorId);
        File.Delete(path);
        // Only the entry for the current machine name is removed, so rows for other machines stay
        // listed.
        DB.ConnectorIndexFiles_DeleteEntry(connectorId, Environment.MachineName);
    }
}
