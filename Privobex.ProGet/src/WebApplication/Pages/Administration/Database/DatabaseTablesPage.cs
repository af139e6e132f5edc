/*
 * Renders an administration page that lists every database table with its row count and size, and
 * shows warning boxes that link to cleanup modals. Table statistics come from a disposable cleanup
 * object on every request. Only on a first (non-postback) load does the page gather the extra
 * counts that decide which warnings appear: download table size, old download rows, orphaned IDs
 * and, on SQL Server, names containing null characters. The sortable table reuses the same
 * in-memory table list and reorders it by the requested column each time rows are fetched.
 */
using System.Runtime.CompilerServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Database.Cleanup;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [CanonicalUrl("/administration/database/tables"), PageTitle("Database Tables Page")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
    internal sealed class DatabaseTablesPage : ProGetSimplePage
    {
        /// <summary>
        /// Threshold in bytes compared against the PackageDownloads table size, both for the
        /// downloads warning box and for flagging that table's Size cell.
        /// </summary>
        private const long ExcessiveDownloadSize = 800000000; // 800MB
        /// <summary>
        /// Minimum count of old download rows that must be present, alongside the size threshold,
        /// before the downloads warning is shown.
        /// </summary>
        private const long OldDownloadRowCount = 100000;

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DatabaseTablesPage>();

        protected override async Task CreateChildControlsAsync()
        {
            // Disposed when this method returns; the row callback below only reads the already
            // loaded allTables list, so it does not depend on this object staying alive.
            using var rubbishMan = DbCleanupMan.Create();

            var allTables = await rubbishMan.GetAllTableRowsAsync(this.Context.CancellationToken);
            // The legacy subset supplies both the table count and the summed size shown in the
            // legacy warning.
            var myLegacyTables = allTables.Where(t => t.Legacy).ToList();

            // These stay zero on a postback, so every warning that depends on them is hidden then;
            // the legacy warning and the table still render because they rely only on allTables.
            long packageDownloadsSize = 0;
            long downloadRowCount = 0;

            int versions = 0;
            int names = 0;
            int nullsCount = 0;


            if (!this.IsPostBack)
            {
                // Falls back to -1 when no PackageDownloads table is listed, which keeps the value
                // below the threshold so the downloads warning stays hidden.
                packageDownloadsSize = allTables.FirstOrDefault(t => t.Name == "PackageDownloads")?.Size ?? -1;
                downloadRowCount = await rubbishMan.GetOldDownloadRowCountAsync(this.Context.CancellationToken);

                (versions, names) = await rubbishMan.GetOrphanedRowCountAsync(this.Context.CancellationToken);

                // The null-character check runs only against SQL Server; with PostgreSQL
                // nullsCount remains 0 and its warning is never shown.
                if (!SharedConfig.PostgresEnabled)
                {
                    // Opens a separate connection from the shared connection string instead of
                    // going through the cleanup object; both the connection and the command are
                    // disposed when this block ends.
                    await using var conn = new Microsoft.Data.SqlClient.SqlConnection(SharedConfig.ConnectionString);
                    await conn.OpenAsync();

                    // Views PublishedBy_User_Name as raw bytes and counts the rows where a pair of
                    // zero bytes occurs, since CHARINDEX returns a 1-based position when found and
                    // 0 when not.
                    await using var cmd = new Microsoft.Data.SqlClient.SqlCommand("""
                        SELECT COUNT(*) FROM [FeedPackageVersions]
                        WHERE CHARINDEX(0x0000, CAST([PublishedBy_User_Name] AS VARBINARY(MAX))) > 0
                        """, conn);

                    // ExecuteScalarAsync returns the COUNT(*) value as an object, which is
                    // converted to the int that drives the warning.
                    nullsCount = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                }
            }

            AhControls.Add(
                this.MainContent,
                new SimpleAdministrationBanner(this.Title)
                {
                    { "Overview", DatabaseOverviewPage.BuildUrl() }
                },
                new ContentContainer(
                    new SolidTabs(
                        new Tab("Overview", DatabaseOverviewPage.BuildUrl()),
                        new Tab("Tables & Data Storage", BuildUrl(), selected: true)
                    ),
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("Null Characters in Published By Detected"),
                        new P("Your database has " + WUtil.FormatCount(nullsCount) + " records with invalid null characters, which can cause display or comparison issues.\n " +
                        "We recommend removing these characters to prevent these issues."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(RemoveNullsPage.BuildUrl(), "Remove Null Characters »") { Color = ButtonColor.DarkRed }
                        )
                    )
                    {
                        // Shown only when at least one affected row was counted.
                        Visible = nullsCount > 0
                    },
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("Legacy Tables Detected"),
                        new P($"Your database has {myLegacyTables.Count} legacy tables from previous versions of ProGet.\n\n" +
                        $"We recommend purging these tables to free up space ({WUtil.FormatSize(myLegacyTables.Sum(t => t.Size))}), \n" +
                        $"reduce database clutter, and avoid confusion during troubleshooting."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(PurgeLegacyTablesPage.BuildUrl(), "Purge Legacy Tables »") { Color = ButtonColor.DarkRed }
                        )
                    )
                    {
                        // Shown only when at least one table is marked legacy.
                        Visible = myLegacyTables.Count > 0
                    },
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("Excessive Package Downloads Records Detected"),
                        new P($"Your Package Download Records are currently consuming {WUtil.FormatSize(packageDownloadsSize)} of disk space,\n" +
                        "which will significantly increase backup requirements and may negatively impact performance. This feature is not\n" +
                        "intended for feeds with a lot of downloads, such as developer libraries (NuGet, npm, etc)."),
                        new P($"{WUtil.FormatCount(downloadRowCount)} of these records are more than one year old and should be purged."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(
                                SharedConfig.PostgresEnabled ? PurgeDownloadRecordsPage.BuildUrl() : PurgeSqlServerDownloadRecordsPage.BuildUrl(),
                                "Delete Old Download Records »"
                            )
                            {
                                Color = ButtonColor.DarkRed
                            }
                        )
                    )
                    {
                        // Both conditions must hold; for example, a 900,000,000-byte table with
                        // 50,000 old rows stays hidden because the row count is under 100,000.
                        Visible = packageDownloadsSize >= ExcessiveDownloadSize && downloadRowCount >= OldDownloadRowCount
                    },
                    new InfoBox(
                        (versions + names) >= 10000 ? InfoBoxType.Error : InfoBoxType.Warning,
                        new H2("Excessive Orphaned Package IDs Detected"),
                        new P($"There are {WUtil.FormatCount(versions + names)} package IDs that are not referenced by any other tables; these\nwere likely added in older versions of ProGet for vulnerability tracking. This may impact performance, so they\nshould be purged."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(PurgePackageIdsPage.BuildUrl(), "Purge Unused IDs »") { Color = ButtonColor.DarkRed }
                        )
                    )
                    {
                        // Appears from 1,000 orphaned IDs onward and switches from warning to
                        // error at 10,000; for example, 600 versions plus 500 names gives 1,100,
                        // which shows a warning box.
                        Visible = (versions + names) >= 1000
                    },
                    new AhTable(
                        new AhTableHeaderRow(
                            new AhTableHeaderCell("Name") { OrderByKey = "Name" },
                            new AhTableHeaderCell("Rows") { OrderByKey = "Rows" },
                            new AhTableHeaderCell("Size") { OrderByKey = "Size" }
                        )
                    )
                    {
                        // Enables ordering by header click; each header's OrderByKey matches one
                        // case of the switch below.
                        AllowOrdering = true,
                        GetRowsAsync = (filter, token) =>
                        {
                            var data = allTables.AsEnumerable();
                            // Any unrecognised or missing key falls back to ordering by name,
                            // still honouring the descending flag.
                            data = filter.OrderBy switch
                            {
                                "Name" => filter.Descending ? data.OrderByDescending(t => t.Name) : data.OrderBy(t => t.Name),
                                "Rows" => filter.Descending ? data.OrderByDescending(t => t.Rows) : data.OrderBy(t => t.Rows),
                                "Size" => filter.Descending ? data.OrderByDescending(t => t.Size) : data.OrderBy(t => t.Size),
                                _ => filter.Descending ? data.OrderByDescending(t => t.Name) : data.OrderBy(t => t.Name)
                            };

                            var rows = new List<AhTableRow>();
                            foreach (var info in data)
                            {
                                // Cells are typed as object so a plain value can be replaced by an
                                // InfoBlock that wraps it.
                                object name = info.Name;
                                object size = WUtil.FormatSize(info.Size);

                                if (info.Legacy)
                                {
                                    name = new InfoBlock(InfoBlockType.Warning, name) { Title = "Legacy Table (purge recommended)", Solid = false };
                                }

                                // Uses the same byte threshold as the downloads warning but
                                // ignores the row count, so this cell can be flagged while the
                                // warning box stays hidden.
                                if (info.Name == "PackageDownloads" && info.Size >= ExcessiveDownloadSize)
                                {
                                    size = new InfoBlock(InfoBlockType.Warning, size) { Title = "Excessive Size (delete recommended)", Solid = false };
                                }

                                // The row count is formatted with N0, which groups digits
                                // according to the current culture.
                                rows.Add(new AhTableRow(
                                    name,
                                    $"{info.Rows:N0}",
                                    size
                                ));
                            }

                            // Every row is built in memory first and only then exposed as an async
                            // sequence.
                            return rows.ToAsyncEnumerable();
                        }
                    }
                )
            );
        }
    }
}
