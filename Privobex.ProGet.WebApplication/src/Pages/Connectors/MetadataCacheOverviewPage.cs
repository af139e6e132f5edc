/*
 * Shows a connector's metadata cache in two tables. The first lists cached responses from the
 * database, ordered by request count and then by last use. For Debian connectors, a second table
 * lists the entries of a per-connector directory under the Debian packages library, matched
 * against the release index hashes. Each row has an Ajax delete action. Those handlers repeat the
 * ManageConnectors check themselves, globally or through a feed of the connector, before removing
 * a database entry or a file or directory.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using System.Text;
using I = Privobex.Web.Controls.SimpleHtml.I;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [CanonicalUrl("/connectors/metadata-cache")]
    internal sealed class MetadataCacheOverviewPage : ManageConnectorPageBase
    {
        public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<MetadataCacheOverviewPage>(Arg("ConnectorId", connectorId));

        protected override void CreateChildControls()
        {
            var connector = DB.Connectors_GetConnector(this.ConnectorId) ?? throw new HttpException(404, "Invalid connector ID.");
            var cachedResponses = DB.Connectors_GetCachedResponses(this.ConnectorId);

            this.Title = $"{connector.Connector_Name} Metadata Cache";

            // The six header cells here set the ColumnSpan of 6 used for the empty-table row.
            var standardTable = new StyledTable(
                new StyledTableHeaderRow("URL", "Size", "Updated", "Requested", "Usage", new StyledTableHeaderCell())
            )
            {
                ID = "tblResponses"
            };

            var debianTable = new StyledTable(
                new StyledTableHeaderRow("Relative Path", "Hash", "Size", "Updated", new StyledTableHeaderCell())
            )
            {
                ID = "tblDebianResponses",
                Visible = connector.FeedType_Name == "Debian"
            };

            foreach (var r in cachedResponses.OrderByDescending(r => r.Request_Count).ThenByDescending(r => r.LastUsed_Date))
            {
                // Request_Url is stored as bytes and decoded as UTF-8. The cell below truncates it
                // with an ellipsis at 500px and puts the full URL in the title tooltip.
                var url = Encoding.UTF8.GetString(r.Request_Url);

                standardTable.Rows.Add(
                    new StyledTableRow(
                        new Div(url) { Style = "white-space: nowrap; overflow: hidden; text-overflow: ellipsis; width: 500px;", Attributes = { ["title"] = url } },
                        WUtil.FormatSize(r.Content_Length),
                        WUtil.FormatUtcDateTime(r.Populated_Date, DateTimeFormat.Relative),
                        WUtil.FormatUtcDateTime(r.LastUsed_Date, DateTimeFormat.Relative),
                        WUtil.FormatCount(r.Request_Count),
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteCachedResponse, r.ConnectorResponse_Id))
                            {
                                UpdateOnClose = standardTable
                            }
                        )
                    )
                );
            }

            if (cachedResponses.Count == 0)
                standardTable.Rows.Add(new StyledTableRow(new StyledTableCell("There are no cached queries for this connector.") { ColumnSpan = 6 }));

            if (connector.FeedType_Name == "Debian")
            {
                // The directory name is "C" followed by the connector id, so connector 7 uses
                // "C7". Debian rows are added only when this directory exists.
                var debianTempPath = Path.Combine(ProGetConfig.Storage.DebianPackagesLibrary, "C" + connector.Connector_Id);
                if (Directory.Exists(debianTempPath))
                {
                    var connectorInstance = (DebianConnector)Privobex.ProGet.Feeds.Connector.GetConnector(connector);
                    var index = connectorInstance.ReleaseIndex.Value;
                    // SHA512 hashes from the release index are preferred, with SHA256 used when
                    // they are absent. If both are null, every parsed file falls through to
                    // "obsolete file".
                    var hashes = index.SHA512 ?? index.SHA256;

                    foreach (var entry in Directory.GetFileSystemEntries(debianTempPath))
                    {
                        var entryInfo = new FileInfo(entry);
                        // Entries ending in .tmp are skipped and are neither listed nor deletable
                        // here.
                        if (entryInfo.Name.EndsWith(".tmp"))
                            continue;

                        HexString? hash;

                        var notFound = false;

                        // Directories get no hash. A name like "<hex>.notfound" gives the hex
                        // prefix with the notFound flag set, and any other name is parsed whole as
                        // hex. A parse failure also leaves hash null, so the entry is listed as
                        // unrecognized instead of breaking the page.
                        try
                        {
                            if (entryInfo.Attributes.HasFlag(FileAttributes.Directory))
                            {
                                hash = null;
                            }
                            else if (entryInfo.Name.EndsWith(".notfound"))
                            {
                                notFound = true;
                                // The range strips the ".notfound" suffix, so "abc.notfound" is
                                // parsed as "abc".
                                hash = HexString.Parse(entryInfo.Name[..^(".notfound".Length)]);
                            }
                            else
                            {
                                hash = HexString.Parse(entryInfo.Name);
                            }
                        }
                        catch
                        {
                            hash = null;
                        }

                        if (hash == null)
                        {
                            // The isDirectory flag is passed to the delete action so that
                            // DeleteDebianResponse chooses between deleting a directory and
                            // deleting a file.
                            var isDirectory = entryInfo.Attributes.HasFlag(FileAttributes.Directory);

                            debianTable.Rows.Add(
                                new StyledTableRow(
                                    new I($"unrecognized {(isDirectory ? "directory" : "file")}"),
                                    new Div(new I(entryInfo.Name)) { Style = "white-space: nowrap; overflow: hidden; text-overflow: ellipsis; width: 300px;", Attributes = { ["title"] = entryInfo.Name } },
                                    isDirectory ? new I("directory") : WUtil.FormatSize(entryInfo.Length),
                                    WUtil.FormatUtcDateTime(entryInfo.LastWriteTimeUtc, DateTimeFormat.Relative),
                                    new ActionButtonContainer(
                                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string, bool>(DeleteDebianResponse, connector.Connector_Id, entryInfo.Name, isDirectory))
                                        {
                                            UpdateOnClose = debianTable
                                        }
                                    )
                                )
                            );
                        }
                        else
                        {
                            // Keys are index paths and Item2 holds their hash bytes. Several paths
                            // can share one hash and are joined with commas. A hash with no
                            // matching path is shown as "obsolete file".
                            var dir = hashes?.Where(h => new HexString(h.Value.Item2) == hash).Select(h => h.Key) ?? Enumerable.Empty<string>();
                            var dirStr = dir.Any() ? string.Join(", ", dir) : null;

                            // The hash cell's tooltip shows the file name, which includes any
                            // .notfound suffix. Recognized entries are always deleted as files.
                            debianTable.Rows.Add(
                                new StyledTableRow(
                                    dirStr != null
                                    ? new Div(dirStr) { Style = "white-space: nowrap; overflow: hidden; text-overflow: ellipsis; width: 300px;", Attributes = { ["title"] = dirStr } }
                                    : new I("obsolete file"),
                                    new Div(hash.ToString()) { Style = "white-space: nowrap; overflow: hidden; text-overflow: ellipsis; width: 300px;", Attributes = { ["title"] = entryInfo.Name } },
                                    notFound ? new I("not found") : WUtil.FormatSize(entryInfo.Length),
                                    WUtil.FormatUtcDateTime(entryInfo.LastWriteTimeUtc, DateTimeFormat.Relative),
                                    new ActionButtonContainer(
                                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string, bool>(DeleteDebianResponse, connector.Connector_Id, entryInfo.Name, false))
                                        {
                                            UpdateOnClose = debianTable
                                        }
                                    )
                                )
                            );
                        }
                    }
                }
            }

            // The breadcrumb links back through Feeds, Connectors and the connector's own page.
            // The Debian heading follows the visibility of the Debian table.
            AhControls.Add(
                this.MainContent,
                new Banner(
                    new BannerSection(
                        new Breadcrumb()
                        {
                            { "Feeds", Feeds.ListFeedsPage.BuildUrl() },
                            { "Connectors", ListConnectorsPage.BuildUrl() },
                            { connector.Connector_Name, ViewConnectorPage.BuildUrl(connector.Connector_Id) }
                        },
                        new H1(this.Title!)
                    )
                ),
                new ContentContainer(
                    standardTable,
                    new H2("Debian") { Visible = debianTable.Visible },
                    debianTable
                )
            );
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteCachedResponse(int id)
        {
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors))
            {
                var connectorId = DB.Connectors_GetConnectors(null)
                    .Where(c => DB.Connectors_GetCachedResponses(c.Connector_Id).Any(r => r.ConnectorResponse_Id == id))
                    .Where(c => DB.Connectors_GetFeeds(c.Connector_Id).Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id)))
                    .Select(c => (int?)c.Connector_Id)
                    .FirstOrDefault();
                if (connectorId == null)
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo.Name);
            }

            DB.Connectors_DeleteCachedResponse(id, null, null);
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteDebianResponse(int connectorId, string name, bool directory)
        {
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors))
            {
                if (!DB.Connectors_GetFeeds(connectorId).Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id)))
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo.Name);
            }

            // The name must be a bare file name other than "." or "..", so the combined path stays
            // inside the connector's directory. For example, "../x" reduces to "x", which differs
            // from the name, so the call returns without deleting anything or raising an error.
            if (name != Path.GetFileName(name) || name is "." or "..")
                return;

            var debianTempPath = Path.Combine(ProGetConfig.Storage.DebianPackagesLibrary, "C" + connectorId);
            // The directory flag comes from the row's delete action and decides whether
            // DirectoryEx or FileEx is used.
            if (directory)
                Privobex.IO.DirectoryEx.Delete(Path.Combine(debianTempPath, name));
            else
                Privobex.IO.FileEx.Delete(Path.Combine(debianTempPath, name));
        }
    }
}
