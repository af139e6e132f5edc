/*
 * Copies ProGet's data from SQL Server into PostgreSQL, then switches the configuration to
 * PostgreSQL and restarts the process. ExecuteAsync first disables the API and jobs and waits
 * until no other execution is active. It then opens both databases, empties every target table,
 * and imports tables one by one in canonical order through DataMigrator. After the imports it
 * reports tables left out, resets identity columns and edits the configuration. GetProgress runs
 * alongside and reads the volatile fields ExecuteAsync updates.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.ProGet.Executions.PostgresMigrator;

public sealed class MigrateToPostgresExecution : ManualExecution
{
    /// <summary>
    /// Divisor for the table share of progress; tableIndex grows only for tables actually imported,
    /// so skipped tables keep that share under 80.
    /// </summary>
    private const int TotalTables = 112;
    /// <summary>
    /// Target tables left out of the "not migrated" debug report.
    /// </summary>
    private static readonly FrozenSet<string> IgnoreNotMigrated = new[] {"NodeMessages", "FeedHealthReports"}.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stage offset added to the table share: 1, 3, 10, 13, then 18 just before the restart.
    /// </summary>
    private volatile int otherProgress;
    private volatile int tableIndex;
    private volatile string? tableName;

    [Persistent]
    public bool SkipPackageDownloads { get; set; }
    [Persistent]
    public bool SkipEventOccurrences { get; set; }

    public override ActiveExecutionStatus GetProgress()
    {
        // Example: 56 of 112 tables gives 56/112*80 = 40, plus otherProgress 10 reports 50.
        int progress = (int)((double)this.tableIndex / TotalTables * 80);

        var message = this.otherProgress == 18
            ? "Waiting on Restart (this can take 30 seconds)..."
            : $"Migrating {this.tableName}...";


        return new ActiveExecutionStatus(message, progress + this.otherProgress);
    }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        // Without an available supervisor the execution ends at once, with no log entry and
        // nothing changed.
        if (!RestartMan.IsSupervisorAvailable)
            return;

        if (string.IsNullOrWhiteSpace(SharedConfig.PostgresConnectionString))
        {
            context.Log.LogError("PostgresConnectionString was not specified in the ProGet.Config file.");
            return;
        }

        context.Log.LogDebug("Disabling API and jobs...");
        ProGetConfig.Service.DisableApiAndJobs = true;
        try
        {
        this.otherProgress = 1;

        // The loop ends only when no execution other than this one has status "X" and none has
        // status "P". The delay honours cancellation by throwing, which reaches the catch below
        // and re-enables the API.
        while (DB.Executions_GetExecutions(null, null, "X", null, null, null, null).Where(e => e.Execution_Id != context.ExecutionId).Any()
            || DB.Executions_GetExecutions(null, null, "P", null, null, null, null).Count > 0)
        {
            context.Log.LogDebug("Waiting for other executions to finish...");
            await Task.Delay(1000, context.CancellationToken);
        }

        this.otherProgress = 3;

        using var nconn = await CreateNpgsqlConnectionAsync(context.CancellationToken);
        
        using var sconn = await CreateSqlConnectionAsync(context.CancellationToken);

        ProGetConfig.Web.PostgresMigrationExecutionId = context.ExecutionId;

        context.Log.LogDebug("Clearing target tables...");
        // Truncation restarts identities and cascades. It returns the target's table names for the
        // "not migrated" check.
        var tables = await TruncateTablesAsync(nconn, context.CancellationToken);

        this.otherProgress = 10;

        await using var migrator = new DataMigrator(sconn, nconn, context.CancellationToken);
        var migrated = new HashSet<string>();

        async Task ImportTable(string table)
        {
            // Incremented before the import, so progress and the status message already count the
            // table being copied.
            this.tableIndex++;
            this.tableName = table;

            await Task.Delay(100);

            migrated.Add(table);

            context.Log.LogDebug($"Migrating table {table}...");
            // Tables without an explicit column list pass an empty one to the migrator.
            if (!MigratedColumn.ExplicitDefinitions.TryGetValue(table, out var columns))
                columns = [];

            await migrator.ImportAsync(table, columns);
        }

        // Each message goes to the execution log and is also inserted into PostgreSQL through
        // Executions_AddLogEntry. The entry is therefore in the new database after the switch; if
        // the insert fails, the error is logged, not thrown.
        void Log(MessageLevel level, string message)
        {
            context.Log.Log(level, message);

            try
            {
                using var cmd = new NpgsqlCommand("CALL \"Executions_AddLogEntry\"($1, $2, $3, $4, $5)", nconn);
                cmd.Parameters.AddWithValue(context.ExecutionId);
                cmd.Parameters.AddWithValue(context.Log.Sequence);
                cmd.Parameters.AddWithValue((int)level);
                cmd.Parameters.AddWithValue(PrivobexLib.UTF8Encoding.GetBytes(message));
                cmd.Parameters.AddWithValue(DateTime.UtcNow);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                context.Log.LogError(ex);
            }
        }

        foreach (var table in DatabaseImporter.CanonicalTableList)
        {
            // Cancelling returns after re-enabling the API and jobs; tables already copied stay in
            // PostgreSQL and the configuration still points at SQL Server.
            if (context.CancellationToken.IsCancellationRequested)
            {
                context.Log.LogDebug("Cancelling migration..");
                ProGetConfig.Service.DisableApiAndJobs = false;
                return;
            }

            if (this.SkipEventOccurrences && table == "EventOccurrences")
                continue;

            if (this.SkipPackageDownloads && table == "PackageDownloads")
                continue;

            if (DbCleanupMan.IsLegacyTable(table))
                continue;

            await ImportTable(table);
        }

        this.tableName = null;

        // Tables skipped by the two options or as legacy also show up here as not migrated.
        foreach (var table in tables)
        {
            if (!migrated.Contains(table) && !IgnoreNotMigrated.Contains(table))
            {
                Log(MessageLevel.Debug, $"Table {table} was not migrated.");
            }
        }

        Log(MessageLevel.Information, $"{migrated.Count} tables were migrated.");

        await Task.Delay(500);

        Log(MessageLevel.Debug, "Resetting identity columns...");
        await migrator.ResetIdentityColumnsAsync(context.Log);

        this.otherProgress = 13;

        Log(MessageLevel.Debug, "Editing ProGet's configuration file to use PostgreSQL instead of SQL Server...");
        // The configuration is switched only after every import and the identity reset; an
        // exception before this line leaves SQL Server configured.
        SharedConfig.DisableSqlServer();

        Log(MessageLevel.Debug, "Requesting a shutdown and service restart...");

        this.otherProgress = 18;
        await Task.Delay(500);
        RestartMan.RestartProcess();

        Log(MessageLevel.Debug, "Execution complete. Service will self-restart shortly. Please wait up to 30 seconds.");
        }
        catch
        {
            // On failure the API and jobs are re-enabled before rethrowing; on success they stay
            // disabled until the restart.
            ProGetConfig.Service.DisableApiAndJobs = false;
            throw;
        }
    }

    /// <summary>
    /// Lists base tables in the public schema and drops names starting with an underscore. It
    /// truncates the rest in one batch, doubling any double quote in a name so it stays a quoted
    /// identifier.
    /// </summary>
    public static async Task<List<string>> TruncateTablesAsync(NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        var tables = new List<string>();

        await using var cmd = new NpgsqlCommand("SELECT table_name FROM INFORMATION_SCHEMA.TABLES WHERE table_schema = 'public' and table_type = 'BASE TABLE'", conn);
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var table = reader.GetString(0);
                if (!table.StartsWith('_'))
                    tables.Add(reader.GetString(0));
            }
        }

        await using var batch = new NpgsqlBatch(conn);
        foreach (var table in tables)
            batch.BatchCommands.Add(new NpgsqlBatchCommand($"TRUNCATE TABLE \"{table.Replace("\"", "\"\"")}\" RESTART IDENTITY CASCADE"));

        await batch.ExecuteNonQueryAsync(cancellationToken);

        return tables;
    }

    private static async Task<NpgsqlConnection> CreateNpgsqlConnectionAsync(CancellationToken cancellationToken)
    {
        // CommandTimeout is in seconds; the large value keeps long copies and truncations from
        // timing out.
        var builder = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString)
        {
            CommandTimeout = 100000,
            IncludeErrorDetail = true,
        };

        var conn = new NpgsqlConnection(builder.ToString());
        await conn.OpenAsync(cancellationToken);
        return conn;
    }
    private static async Task<SqlConnection> CreateSqlConnectionAsync(CancellationToken cancellationToken)
    {
        var builder = new SqlConnectionStringBuilder(SharedConfig.ConnectionString)
        {
            CommandTimeout = 100000
        };

        var conn = new SqlConnection(builder.ToString());
        await conn.OpenAsync(cancellationToken);
        return conn;
    }
}
