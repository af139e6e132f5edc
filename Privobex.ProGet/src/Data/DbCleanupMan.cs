/*
 * Removes unreferenced rows from PackageVersionIds and PackageNameIds, purges PackageDownloads and
 * EventOccurrences rows older than one year, and drops any existing tables named in LegacyTables,
 * on either PostgreSQL or SQL Server. Create picks the backend from SharedConfig, and each
 * backend's constructor opens a connection and begins a single transaction that its data-changing
 * commands run in. The count methods let a caller preview work before running the matching delete.
 * Callers finish with CompleteAsync, which commits and then refreshes statistics for the tables
 * recorded in cleanedTables, or with RollbackAsync, and then Dispose.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.ProGet.Data;

#pragma warning disable EF1002 // FormattableString is supported by SqlCommand's constructor

internal abstract partial class DbCleanupMan : IDisposable, ILogSink
{
    /// <summary>
    /// Table names that are no longer used and should be removed.
    /// </summary>
    public static readonly string[] LegacyTables = [
        "__BuildMaster_DbSchemaChanges2",
        "NuGetSymbolPackages",
        "NuGetPackageSymbolsV2",
        "NuGetPackageVersionsV2",
        "NuGetPackagesV2",
        "NpmPackageTags",
        "NpmPackageVersions",
        "NpmPackages",
        "RpmPackageVersions",
        "RpmPackages",
        "RubyGemVersions",
        "RubyGems",
        "PypiPackages",
        "VsixPackages",
        "ProGetPackageVersions",
        "ProGetPackages",
        "HelmChartDockerImages",
        "HelmCharts",
        "DebianPackages",
        "CondaPackages",
        "FeedPackageFilters",
        "FeedPackageAccessRules",
        "FeedRetentionRules",
        "LicenseRules",
        "PackageVulnerabilities",
        "PgvcIndexPackages",
        "PgvcVulnerabilities",
        "ProjectReleaseComments",
        "ProjectReleaseIssues23",
        "ProjectReleasePackages23",
        "ProjectReleaseSboms",
        "ProjectReleases",
        "VulnerabilityComments",
        "PackageVulnerabilities23",
        "Vulnerabilities",
        "FeedVulnerabilitySources",
        "VulnerabilitySources",
        "PgvdPackageNames",
        "PgvdAssessments",
        "PgvdComments",
        "PgvdVulnerabilities",
        "PolicyAssessmentTypeRules",
        "AssessmentTypes",
        "PackageUsage",
        "PackageUsage23",
        "ContainerUsage",
        "FeedPackageContainerScanners",
        "PackageContainerScanners",
        "ApiKeyAccessLogs",
        "PackageLicenses",
    ];
    /// <summary>
    /// Built once from LegacyTables with an ordinal comparer, so matching is exact and
    /// case-sensitive: "npmpackages" is not treated as legacy. The array itself is still used for
    /// ordering drops.
    /// </summary>
    private static readonly FrozenSet<string> legacyTablesLookup = FrozenSet.Create(StringComparer.Ordinal, LegacyTables);

    /// <summary>
    /// A private constructor means only the nested backend classes can derive from this type, so
    /// instances come from Create.
    /// </summary>
    private DbCleanupMan()
    {
    }

    /// <summary>
    /// Raised from ILogSink.Log. With no subscribers, logged messages are simply discarded.
    /// </summary>
    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    /// <inheritdoc />
    public abstract void Dispose();

    /// <summary>
    /// Gets the number of orphaned rows that can be removed during cleanup.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task<(int versions, int names)> GetOrphanedRowCountAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes orphaned rows.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task DeleteOrphanedRowsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Gets the number of rows in PackageDownloads older than one year.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task<long> GetOldDownloadRowCountAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes rows from PackageDownloads older than one year.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task PurgeOldDownloadsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes rows from EventOccurrences older than one year.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task PurgeOldEventsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Gets all the tables.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task<List<TableInfo>> GetAllTableRowsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes legacy tables.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task StrikeLegacyTablesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Commits the transaction.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task CompleteAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Rolls back the transaction.
    /// </summary>
    /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
    public abstract Task RollbackAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Both backend constructors open a connection synchronously and begin a transaction, so this
    /// call can block and throws if the database cannot be reached.
    /// </summary>
    public static DbCleanupMan Create()
    {
        return SharedConfig.PostgresEnabled ? new PostgresDbCleanupMan() : new SqlServerDbCleanupMan();
    }

    /// <summary>
    /// Exception is filled only when the message also implements IDetailedMessage, otherwise it is
    /// null.
    /// </summary>
    void ILogSink.Log(IMessage message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details, message.ContextData, (message as IDetailedMessage)?.Exception));

    public static bool IsLegacyTable(string tableName) => legacyTablesLookup.Contains(tableName);

    /// <summary>
    /// Size is in bytes on SQL Server (allocated pages times 8192). On PostgreSQL, Rows and Size
    /// come from the live-tuple and size figures in DatabaseMan's table stats.
    /// </summary>
    public sealed record TableInfo(string Name, long Rows, long Size)
    {
        /// <summary>
        /// Evaluated on every access through the frozen lookup, so it is not stored with the
        /// record.
        /// </summary>
        public bool Legacy => IsLegacyTable(this.Name);
    }

    /// <summary>
    /// Keeps one connection and one transaction for its whole lifetime. Every command except the
    /// post-commit VACUUM is bound to that transaction, so a rollback undoes deletes, truncates,
    /// drops and constraint changes alike.
    /// </summary>
    private sealed class PostgresDbCleanupMan : DbCleanupMan
    {
        private readonly NpgsqlConnection conn;
        private readonly NpgsqlTransaction transaction;
        /// <summary>
        /// Tables to VACUUM ANALYZE after commit. Only DeleteOrphanedRowsAsync and
        /// PurgeOldEventsAsync add to it here.
        /// </summary>
        private readonly List<string> cleanedTables = [];

        /// <summary>
        /// The null-forgiving operator means a null PostgresConnectionString is not caught here and
        /// fails inside Npgsql.
        /// </summary>
        public PostgresDbCleanupMan()
        {
            this.conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString!);
            this.conn.Open();
            this.transaction = this.conn.BeginTransaction();
        }

        /// <summary>
        /// Handles PackageVersion first, then PackageName. Each pass reads the foreign keys
        /// pointing at the Ids table, drops them, deletes unreferenced ids, then re-creates the
        /// keys from the definitions it read. Because DDL is transactional in PostgreSQL, a failure
        /// before commit leaves the original constraints in place.
        /// </summary>
        public override async Task DeleteOrphanedRowsAsync(CancellationToken cancellationToken)
        {
            // The references must be captured before DropConstraintsAsync runs, because the
            // catalog no longer lists dropped constraints and AddConstraintsAsync depends on the
            // saved definitions. ToListAsync also closes the reader before other commands run on
            // the connection.
            var versionTables = await this.GetReferencesAsync("PackageVersion", cancellationToken).ToListAsync(cancellationToken);
            await DropConstraintsAsync(versionTables);
            await DeleteOrphansAsync("PackageVersion", versionTables);
            await AddConstraintsAsync(versionTables);

            var nameTables = await this.GetReferencesAsync("PackageName", cancellationToken).ToListAsync(cancellationToken);
            await DropConstraintsAsync(nameTables);
            await DeleteOrphansAsync("PackageName", nameTables);
            await AddConstraintsAsync(nameTables);

            // Recorded so CompleteAsync vacuums both Ids tables after the commit.
            this.cleanedTables.Add("PackageNameIds");
            this.cleanedTables.Add("PackageVersionIds");

            async Task DropConstraintsAsync(List<IdReference> consumers)
            {
                foreach (var consumer in consumers)
                {
                    await using var cmd1 = new NpgsqlCommand($"ALTER TABLE \"{consumer.Table}\" DROP CONSTRAINT \"{consumer.ConstraintName}\"", this.conn, this.transaction);
                    await cmd1.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            async Task AddConstraintsAsync(List<IdReference> consumers)
            {
                foreach (var consumer in consumers)
                {
                    // ConstraintDefinition is the text from pg_get_constraintdef, such as a
                    // FOREIGN KEY ... REFERENCES clause, so it can be appended directly after the
                    // constraint name.
                    await using var cmd1 = new NpgsqlCommand($"ALTER TABLE \"{consumer.Table}\" ADD CONSTRAINT \"{consumer.ConstraintName}\" {consumer.ConstraintDefinition}", this.conn, this.transaction);
                    await cmd1.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            async Task DeleteOrphansAsync(string name, List<IdReference> consumers)
            {
                // Example: with consumers A.X and B.Y for PackageVersion, the statement builds
                // Consumers as SELECT "X" FROM "A" UNION SELECT "Y" FROM "B", anti-joins
                // PackageVersionIds against it, and deletes ids with no match. UNION also removes
                // duplicate ids.
                var cteClause = $"WITH Consumers AS ({string.Join(" UNION ", consumers.Select(c => $"SELECT \"{c.Column}\" FROM \"{c.Table}\""))}),\nToDelete AS(\n    SELECT T.\"{name}_Id\"\n      FROM \"{name}Ids\" T\n           LEFT JOIN Consumers C\n                  ON C.\"{name}_Id\" = T.\"{name}_Id\"\n     WHERE C.\"{name}_Id\" IS NULL\n)\nDELETE FROM \"{name}Ids\" P\n USING ToDelete TD\n WHERE P.\"{name}_Id\" = TD.\"{name}_Id\"";
                // Npgsql CommandTimeout is in seconds, so this delete may run for up to 1000
                // seconds.
                await using var cmd1 = new NpgsqlCommand(cteClause, this.conn, this.transaction) { CommandTimeout = 1000 };
                await cmd1.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Both counts run inside the open transaction and so reflect any uncommitted changes
        /// already made. The names value returned is the PackageName orphan count plus the version
        /// orphan count.
        /// </summary>
        public override async Task<(int versions, int names)> GetOrphanedRowCountAsync(CancellationToken cancellationToken)
        {
            var versionTables = await this.GetReferencesAsync("PackageVersion", cancellationToken).ToListAsync(cancellationToken);
            var nameTables = await this.GetReferencesAsync("PackageName", cancellationToken).ToListAsync(cancellationToken);

            var versions = await GetOrphanedIdCountAsync("PackageVersion", versionTables, cancellationToken);
            var names = await GetOrphanedIdCountAsync("PackageName", nameTables, cancellationToken) + versions;

            return (versions, names);
        }

        public override async Task<long> GetOldDownloadRowCountAsync(CancellationToken cancellationToken)
        {
            // An exact COUNT(*) using the server clock, with a cutoff of one year before
            // CURRENT_TIMESTAMP. The timeout is 100 seconds.
            await using var cmd1 = new NpgsqlCommand(@"SELECT COUNT(*)
  FROM ""PackageDownloads""
 WHERE ""Download_Date"" < CURRENT_TIMESTAMP - INTERVAL '1 year';", this.conn, this.transaction) { CommandTimeout = 100 };
            return Convert.ToInt64(await cmd1.ExecuteScalarAsync(cancellationToken));
        }

        public override async Task PurgeOldDownloadsAsync(CancellationToken cancellationToken)
        {
            // Instead of deleting, this copies the rows from the last year into a temp table,
            // truncates PackageDownloads and copies them back. Rows exactly at the cutoff are kept
            // (>=), matching the < used for counting. The temp table is dropped at commit, and
            // TRUNCATE is transactional here, so a rollback restores the full table.
            await using var cmd = new NpgsqlCommand(@"CREATE TEMP TABLE keptdownloads (LIKE ""PackageDownloads"") ON COMMIT DROP;

INSERT INTO keptdownloads
SELECT *
  FROM ""PackageDownloads""
 WHERE ""Download_Date"" >= CURRENT_TIMESTAMP - INTERVAL '1 year';

TRUNCATE TABLE ""PackageDownloads"";

INSERT INTO ""PackageDownloads""
SELECT *
  FROM keptdownloads;", this.conn, this.transaction) { CommandTimeout = 1000 };
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        public override async Task PurgeOldEventsAsync(CancellationToken cancellationToken)
        {
            // Uses the same server-side one-year cutoff as the downloads purge.
            await using var cmd = new NpgsqlCommand(@"DELETE
  FROM ""EventOccurrences""
 WHERE ""Occurrence_Date"" < CURRENT_TIMESTAMP - INTERVAL '1 year';", this.conn, this.transaction) { CommandTimeout = 1000 };
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            this.cleanedTables.Add("EventOccurrences");
        }

        public override async Task<List<TableInfo>> GetAllTableRowsAsync(CancellationToken cancellationToken = default)
        {
            // DatabaseMan is not passed this instance's connection or transaction.
            var dbInfo = await DatabaseMan.GetDatabaseInfoAsync(cancellationToken);
            if (dbInfo is not null)
            {
                return dbInfo.TableStats.Select(t => new TableInfo(t.Name, t.LiveTuples, t.Size)).ToList();
            }
            else
            {
                // With no database info, StrikeLegacyTablesAsync finds nothing to drop.
                return [];
            }
        }

        public override async Task StrikeLegacyTablesAsync(CancellationToken cancellationToken = default)
        {
            var tableRowCounts = await this.GetAllTableRowsAsync(cancellationToken);

            // Example: if only NpmPackages and NpmPackageVersions exist, their positions 7 and 6
            // in LegacyTables give the list "NpmPackageVersions", "NpmPackages".
            var existingLegacyTables = tableRowCounts
                .Where(t => t.Legacy)
                .OrderBy(t => Array.IndexOf(LegacyTables, t.Name))
                .Select(t => $"\"{t.Name}\"")
                .ToList();

            if (existingLegacyTables.Count == 0)
                return;

            // One statement drops them all. CASCADE also removes objects that depend on these
            // tables, such as foreign keys in other tables, and IF EXISTS tolerates a table that
            // is already gone.
            await using var cmd = new NpgsqlCommand("DROP TABLE IF EXISTS " + string.Join(", ", existingLegacyTables) + " CASCADE", this.conn, this.transaction);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Commits before vacuuming because VACUUM cannot run inside a transaction block. That is
        /// also why these commands have no transaction attached. A VACUUM failure therefore comes
        /// after the data changes are already committed.
        /// </summary>
        public override async Task CompleteAsync(CancellationToken cancellationToken)
        {
            await this.transaction.CommitAsync(cancellationToken);

            foreach (var name in this.cleanedTables)
            {
                var cmd = new NpgsqlCommand($"VACUUM ANALYZE \"{name}\"", this.conn)
                {
                    CommandTimeout = 1000
                };

                await using (cmd)
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        public override Task RollbackAsync(CancellationToken cancellationToken)
        {
            return this.transaction.RollbackAsync(cancellationToken);
        }

        public override void Dispose()
        {
            this.transaction.Dispose();
            this.conn.Dispose();
        }

        /// <summary>
        /// Uses the same Consumers anti-join as DeleteOrphansAsync but only counts. COUNT returns
        /// bigint, and Convert.ToInt32 throws OverflowException above int.MaxValue.
        /// </summary>
        private async Task<int> GetOrphanedIdCountAsync(string name, List<IdReference> consumers, CancellationToken cancellationToken)
        {
            await using var cmd = new NpgsqlCommand($@"WITH Consumers AS ({string.Join(" UNION ", consumers.Select(c => @$"SELECT ""{c.Column}"" FROM ""{c.Table}"""))})
SELECT COUNT(T.""{name}_Id"")
  FROM ""{name}Ids"" T
       LEFT JOIN Consumers C
              ON C.""{name}_Id"" = T.""{name}_Id""
 WHERE C.""{name}_Id"" IS NULL", this.conn, this.transaction);
            var count = await cmd.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt32(count);
        }

        private async IAsyncEnumerable<IdReference> GetReferencesAsync(string name, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Finds every foreign key whose referenced column is public."{name}Ids"."{name}_Id",
            // joining pg_constraint to get the full definition text. Results are ordered by table
            // and constraint name, so drops and re-adds run in a stable order.
            await using var cmd = new NpgsqlCommand($@"SELECT
    fk.table_name AS ref_table,
    fk.column_name AS ref_column,
    rc.constraint_name AS constraint_name,
    pg_get_constraintdef(con.oid, true) AS constraintdef

    FROM information_schema.referential_constraints rc
    JOIN information_schema.key_column_usage fk
        ON rc.constraint_name = fk.constraint_name
        AND rc.constraint_schema = fk.table_schema
    JOIN information_schema.key_column_usage pk
        ON rc.unique_constraint_name = pk.constraint_name
        AND rc.unique_constraint_schema = pk.table_schema
    JOIN pg_constraint con
        ON con.conname = rc.constraint_name 
        AND con.connamespace = (SELECT oid FROM pg_namespace WHERE nspname = fk.table_schema)
    WHERE pk.table_name = '{name}Ids'
      AND pk.column_name = '{name}_Id'
      AND pk.table_schema = 'public'
    ORDER BY fk.table_name, rc.constraint_name", this.conn, this.transaction);

            // The reader stays open while rows are yielded, so callers have to finish enumerating
            // before issuing another command on this connection.
            await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    yield return new IdReference(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3));
                }
            }
        }

        private sealed record IdReference(string Table, string Column, string ConstraintName, string ConstraintDefinition);
    }

    private sealed partial class SqlServerDbCleanupMan : DbCleanupMan
    {
        /// <summary>
        /// SQL Server counterpart with the same connection and transaction lifetime. Here
        /// cleanedTables drives UPDATE STATISTICS after commit.
        /// </summary>
        private readonly SqlConnection conn;
        private readonly SqlTransaction transaction;
        private readonly List<string> cleanedTables = [];

        public SqlServerDbCleanupMan()
        {
            this.conn = new SqlConnection(SharedConfig.ConnectionString);
            this.conn.Open();
            this.transaction = this.conn.BeginTransaction();
        }

        /// <summary>
        /// Unlike the PostgreSQL path, foreign keys stay in place. Each Ids table is cleaned with a
        /// NOT IN delete against a Consumers CTE, rebuilt from the catalog for each name.
        /// </summary>
        public override async Task DeleteOrphanedRowsAsync(CancellationToken cancellationToken = default)
        {
            var name = "PackageVersion";
            var cteClause = await this.GetOrphanedIdsCteAsync(name, cancellationToken);

            // Example of the text sent: ";WITH Consumers AS (SELECT [X] FROM [A] UNION ...)"
            // followed by "DELETE [PackageVersionIds] WHERE [PackageVersion_Id] NOT IN (SELECT
            // [PackageVersion_Id] FROM Consumers)".
            await using var cmd1 = new SqlCommand(cteClause + $"\nDELETE [{name}Ids]\n WHERE [{name}_Id] NOT IN (SELECT [{name}_Id] FROM Consumers)", this.conn, this.transaction) { CommandTimeout = 1000 };
            await cmd1.ExecuteScalarAsync(cancellationToken);
            this.cleanedTables.Add($"{name}Ids");

            name = "PackageName";
            cteClause = await this.GetOrphanedIdsCteAsync(name, cancellationToken);

            await using var cmd2 = new SqlCommand(cteClause + $"\nDELETE [{name}Ids]\n WHERE [{name}_Id] NOT IN (SELECT [{name}_Id] FROM Consumers)", this.conn, this.transaction) { CommandTimeout = 1000 };
            await cmd2.ExecuteNonQueryAsync(cancellationToken);
            this.cleanedTables.Add($"{name}Ids");
        }

        public override async Task<(int versions, int names)> GetOrphanedRowCountAsync(CancellationToken cancellationToken = default)
        {
            var name = "PackageVersion";
            var cteClause = await this.GetOrphanedIdsCteAsync(name, cancellationToken);

            // SQL Server COUNT(*) returns int, so the scalar is unboxed directly to int.
            await using var cmd1 = new SqlCommand(cteClause + $"\nSELECT COUNT(*)\n  FROM [{name}Ids]\n WHERE [{name}_Id] NOT IN (SELECT [{name}_Id] FROM Consumers)", this.conn, this.transaction);
            var val1 = await cmd1.ExecuteScalarAsync(cancellationToken);
            var versions = (int)val1!;

            name = "PackageName";
            cteClause = await this.GetOrphanedIdsCteAsync(name, cancellationToken);

            await using var cmd2 = new SqlCommand(cteClause + $"\nSELECT COUNT(*)\n  FROM [{name}Ids]\n WHERE [{name}_Id] NOT IN (SELECT [{name}_Id] FROM Consumers)", this.conn, this.transaction);
            var val2 = await cmd2.ExecuteScalarAsync(cancellationToken);
            var names = (int)val2!;

            return (versions, names);
        }

        public override async Task<List<TableInfo>> GetAllTableRowsAsync(CancellationToken cancellationToken = default)
        {
            // Counts rows only from the heap or clustered index (index_id < 2) and in-row
            // allocation units (type 1), so nonclustered indexes do not multiply the count. Size
            // sums every allocation unit's pages at 8192 bytes each, so 100 pages gives 819200
            // bytes. Grouping includes schema name, so a table name found in two schemas appears
            // twice.
            await using var cmd = new SqlCommand(@"SELECT t.Name AS name,
       SUM(CASE WHEN i.index_id < 2 AND a.type = 1 THEN p.rows ELSE 0 END) AS rows, 
       SUM(a.total_pages) * 8192 AS total
  FROM sys.tables t
       JOIN sys.indexes i ON t.OBJECT_ID = i.object_id
       JOIN sys.partitions p ON i.object_id = p.OBJECT_ID AND i.index_id = p.index_id
       JOIN sys.allocation_units a ON p.partition_id = a.container_id
       JOIN sys.schemas s ON t.schema_id = s.schema_id
 GROUP BY t.Name, s.Name
 ORDER BY s.Name, t.Name", this.conn, this.transaction);
            var tables = new List<TableInfo>();

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                tables.Add(new TableInfo(reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
            }

            return tables;
        }

        /// <summary>
        /// Drops tables one by one in LegacyTables order, without IF EXISTS or CASCADE. Any table
        /// that must be dropped before another, because of a foreign key to it, has to appear
        /// earlier in that array.
        /// </summary>
        public override async Task StrikeLegacyTablesAsync(CancellationToken cancellationToken = default)
        {
            var tableRowCounts = await this.GetAllTableRowsAsync(cancellationToken);

            var existingLegacyTables = tableRowCounts
                .Where(t => t.Legacy)
                .OrderBy(t => Array.IndexOf(LegacyTables, t.Name))
                .ToList();

            if (existingLegacyTables.Count == 0)
                return;

            foreach (var table in existingLegacyTables)
            {
                await using var cmd = new SqlCommand("DROP TABLE [" + table.Name + "]", this.conn, this.transaction);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        public override Task<long> GetOldDownloadRowCountAsync(CancellationToken cancellationToken = default)
        {
            // Unlike PostgreSQL, this returns an estimate read from statistics rather than an
            // exact count.
            return GetTableEstimate("PackageDownloads");

            async Task<long> GetTableEstimate(string table)
            {
                // Uses the histogram of the first statistics object on the table whose name
                // contains "Date". It sums range_rows plus equal_rows for steps whose upper key is
                // before the cutoff. A step that straddles the cutoff is left out entirely.
                await using var cmd = new SqlCommand($@"SELECT
    SUM(
        CASE 
            WHEN range_high_key < @BeforeDate THEN range_rows + equal_rows
            ELSE 0 
        END
    ) AS EstimatedCount
FROM sys.dm_db_stats_histogram(
    OBJECT_ID('{table}'), 
    (SELECT stats_id FROM sys.stats 
     WHERE object_id = OBJECT_ID('{table}') 
       AND name LIKE '%Date%')
)", this.conn, this.transaction);
                // The cutoff is computed in UTC on the client, whereas the PostgreSQL path uses
                // the server's clock.
                cmd.Parameters.AddWithValue("BeforeDate", DateTime.UtcNow.AddYears(-1));

                // A NULL result, when no step qualifies or no statistics match, becomes 0.
                // Example: steps of 1000.0 and 5.0 sum to 1005.0, which rounds to 1005.
                return (long)Math.Round(await cmd.ExecuteScalarAsync(cancellationToken) as double? ?? 0d);
            }
        }

        /// <summary>
        /// A direct DELETE inside the transaction. The table is then recorded so its statistics are
        /// refreshed after commit.
        /// </summary>
        public override async Task PurgeOldDownloadsAsync(CancellationToken cancellationToken = default)
        {
            await using var cmd = new SqlCommand("DELETE [PackageDownloads] WHERE [Download_Date] < @BeforeDate", this.conn, this.transaction) { CommandTimeout = 1000 };
            cmd.Parameters.AddWithValue("BeforeDate", DateTime.UtcNow.AddYears(-1));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            this.cleanedTables.Add("PackageDownloads");
        }

        /// <summary>
        /// Same pattern and cutoff as PurgeOldDownloadsAsync, applied to EventOccurrences.
        /// </summary>
        public override async Task PurgeOldEventsAsync(CancellationToken cancellationToken = default)
        {
            await using var cmd = new SqlCommand("DELETE [EventOccurrences] WHERE [Occurrence_Date] < @BeforeDate", this.conn, this.transaction) { CommandTimeout = 1000 };
            cmd.Parameters.AddWithValue("BeforeDate", DateTime.UtcNow.AddYears(-1));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            this.cleanedTables.Add("EventOccurrences");
        }

        public override Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            return this.transaction.RollbackAsync(cancellationToken);
        }

        /// <summary>
        /// Statistics are updated only after the commit and without the transaction, because the
        /// transaction object cannot be reused once committed. A failure here happens after the
        /// data changes are already committed.
        /// </summary>
        public override async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            await this.transaction.CommitAsync(cancellationToken);

            foreach (var name in this.cleanedTables)
            {
                var cmd = new SqlCommand("UPDATE STATISTICS [" + name + "]", this.conn) { CommandTimeout = 1000 };

                await using (cmd)
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        public override void Dispose()
        {
            this.transaction.Dispose();
            this.conn.Dispose();
        }

        /// <summary>
        /// Reads every foreign key in dbo that references dbo."{name}Ids"."{name}_Id", noting
        /// whether each referencing column is nullable. Returns CTE text that callers append a
        /// statement to.
        /// </summary>
        private async Task<string> GetOrphanedIdsCteAsync(string name, CancellationToken cancellationToken)
        {
            await using var cmd = new SqlCommand($@"SELECT
    OBJECT_NAME(fk.parent_object_id),
    COL_NAME(fkc.parent_object_id, fkc.parent_column_id),
    c.is_nullable
FROM sys.foreign_keys fk
INNER JOIN sys.foreign_key_columns fkc ON fk.object_id = fkc.constraint_object_id
INNER JOIN sys.columns c ON fkc.parent_object_id = c.object_id AND fkc.parent_column_id = c.column_id
WHERE fk.referenced_object_id = OBJECT_ID('dbo.{name}Ids')
  AND COL_NAME(fk.referenced_object_id, fkc.referenced_column_id) = '{name}_Id'
  AND OBJECT_SCHEMA_NAME(fk.parent_object_id) = 'dbo'
", this.conn, this.transaction);
            var refs = new List<(string ReferencingTable, string ReferencingColumn, bool IsNullable)>();
            await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    refs.Add(new(reader.GetString(0), reader.GetString(1), reader.GetBoolean(2)));
                }
            }

            // NULL values are filtered from nullable columns because NOT IN against a set
            // containing NULL matches no rows, which would make the delete and the count both find
            // nothing.
            var union = string.Join(" UNION ", refs.Select(item => item.IsNullable ? $"SELECT [{item.ReferencingColumn}] FROM [{item.ReferencingTable}] WHERE [{item.ReferencingColumn}] IS NOT NULL" : $"SELECT [{item.ReferencingColumn}] FROM [{item.ReferencingTable}]"));

            // The leading semicolon ends any previous statement so that WITH starts a new one.
            return (";WITH Consumers AS (" + union + ")");
        }
    }
}
#pragma warning restore EF1002 // FormattableString is supported by SqlCommand's constructor
