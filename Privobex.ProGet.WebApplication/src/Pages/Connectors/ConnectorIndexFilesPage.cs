/*
 * Lists every connector index file entry from the database, sorted by machine name, with its
 * connector's name, last status and update time, and the size of the matching index file on this
 * server's disk. Stale entries are purged before the list is read. Each row whose file exists gets
 * a download link, streamed by an Ajax method, and a delete link that removes the local file and
 * this machine's entry, then refreshes the page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Connector Index Files")]
    [CanonicalUrl("/connectors/index-files")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageConnectors)]
    internal sealed class ConnectorIndexFilesPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConnectorIndexFilesPage>();

        protected override void CreateChildControls()
        {
            // The purge runs before the listing query so its removals are already reflected in the
            // rows built below.
            DB.ConnectorIndexFiles_PurgeUnknownNodes();

            // Keyed by Connector_Id so that each index entry's connector name can be looked up
            // inside the row loop.
            var connectors = DB.Connectors_GetConnectors().ToSortedList(c => c.Connector_Id);

            var table = new AhTable(
                new AhTableHeaderRow("Connector", "Status", "Size", ""),
                Array.Empty<AhTableRow>()
            );

            // Records whether the loop produced any row, so the placeholder row is added only when
            // there are no entries.
            var any = false;
            foreach (var entry in DB.ConnectorIndexFiles_GetConnectorIndexFiles().OrderBy(c => c.Machine_Name))
            {
                any = true;
                // The path depends only on the connector ID, not on Machine_Name, so Exists and
                // Length describe the file on the server rendering the page.
                var file = new FileInfo(CachedIndexFileMan.GetIndexFilePath(entry.Connector_Id));

                table.AddRow(
                    new AhTableCell(
                        new A(ViewConnectorPage.BuildUrl(entry.Connector_Id, null), connectors[entry.Connector_Id].Connector_Name),
                        $" ({entry.Machine_Name})"
                    ),
                    entry.LastStatus_Text + " " + WUtil.FormatUtcDateTime(entry.Updated_Date, DateTimeFormat.Full),
                    file.Exists ? WUtil.FormatSize(file.Length) : "-",
                    !file.Exists ? new AhTableCell() : new AhTableCell(
                        new A($"{Ajax.GetUrl(DownloadIndexFileAsync)}?connectorId={entry.Connector_Id}", "download"),
                        " | ",
                        new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteIndexFile, entry.Connector_Id), "delete")
                        {
                            RefreshOnClose = true
                        }
                    )
                );
            }

            if (!any)
            {
                // A span of 4 matches the header's four columns.
                table.AddRow(
                    new AhTableRow(
                        new AhTableCell("No connector index files.")
                        {
                            ColumnSpan = 4
                        }
                    )
                );
            }

            AhControls.Add(base.MainContent,
                new Banner(new BannerSection(new H1("Connector Index Files"))),
                new ContentContainer(table)
            );
        }

        [AjaxMethod]
        private static async Task DownloadIndexFileAsync(AhHttpContext context)
        {
            // TryParse fails on a missing or non-numeric value, which gives a 400 response.
            if (!Int32.TryParse(context.Request.QueryString["connectorId"], out var connectorId))
                throw new HttpException(400, "Missing connectorId argument.");

            var path = CachedIndexFileMan.GetIndexFilePath(connectorId);

            if (!File.Exists(path))
                throw new HttpException(404, "Connector index file not found.");

            // Sharing Read and Delete lets other readers, and a concurrent delete, proceed while
            // the file streams. The file is read once from start to end asynchronously.
            using var stream = File.Open(path, new FileStreamOptions
            {
                Access = FileAccess.Read,
                Mode = FileMode.Open,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                Share = FileShare.Read | FileShare.Delete
            });

            // The download name embeds the ID; for example, connectorId 7 gives
            // connector7-index.sqlite3.
            await context.Response.TransmitStreamAsync(stream, $"connector{connectorId}-index.sqlite3");
        }

        [AjaxMethod]
        private static void DeleteIndexFile(int connectorId)
        {
            var path = CachedIndexFileMan.GetIndexFilePath(connectorId);
            // In .NET, File.Delete does not throw when the file is already gone. Only this
            // machine's database entry is removed, so entries for other machine names remain.
            File.Delete(path);

            DB.ConnectorIndexFiles_DeleteEntry(connectorId, Environment.MachineName);
        }
    }
}
