using System.Threading;
using Microsoft.Data.SqlClient;
using Npgsql;

#nullable enable

namespace Privobex.ProGet.Data;

/// <summary>
/// Tracks whether the database could be used when the process started, and runs PostgreSQL
/// maintenance statements directly on the configured connection.
/// </summary>
public static class DatabaseMan
{
    /// <summary>
    /// Set at startup when the schema could not be updated (or during a database import) and kept
    /// until the process restarts; while it is set, pages redirect to the database-unavailable page.
    /// </summary>
    public static bool DatabaseUnavailable { get; private set; }
    /// <summary>
    /// The error of the last failed check; null after a check that succeeded.
    /// </summary>
    public static Exception? DatabaseError { get; private set; }
    /// <summary>
    /// True when the last check reached SQL Server but the login is not a db_owner.
    /// </summary>
    public static bool InsufficientPrivileges { get; private set; }

    private static bool UsePostgres => SharedConfig.PostgresEnabled || string.IsNullOrEmpty(SharedConfig.ConnectionString);

    /// <summary>
    /// Opens a connection with the current configuration and records the outcome in DatabaseError
    /// and InsufficientPrivileges. DatabaseUnavailable is left alone: a restart is still needed.
    /// </summary>
    public static void CheckConnection()
    {
        InsufficientPrivileges = false;
        try
        {
            if (UsePostgres)
            {
                if (string.IsNullOrWhiteSpace(SharedConfig.PostgresConnectionString))
                    throw new InvalidOperationException("No database connection string is configured.");

                using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
                conn.Open();
            }
            else
            {
                using var conn = new SqlConnection(SharedConfig.ConnectionString);
                conn.Open();
                using var cmd = new SqlCommand("SELECT IS_MEMBER('db_owner')", conn);
                if (cmd.ExecuteScalar() is not 1)
                {
                    InsufficientPrivileges = true;
                    throw new InvalidOperationException("The database user is not a member of the db_owner role.");
                }
            }

            DatabaseError = null;
        }
        catch (Exception ex)
        {
            DatabaseError = ex;
        }
    }

    /// <summary>
    /// Called when the schema update at startup failed. A connection failure is reported as
    /// such; otherwise the change scripts are named as the cause.
    /// </summary>
    public static void ChangeScriptError()
    {
        CheckConnection();
        DatabaseError ??= new InvalidOperationException("The database schema could not be updated to this version of ProGet; see the service output for the change script errors.");
        DatabaseUnavailable = true;
    }

    /// <summary>
    /// Marks the database as unavailable, e.g. while a database import replaces its contents.
    /// </summary>
    public static void MarkUnavailable() => DatabaseUnavailable = true;

    /// <summary>
    /// Returns null on SQL Server.
    /// </summary>
    public static async Task<PostgresDatabaseInfo?> GetDatabaseInfoAsync(CancellationToken cancellationToken = default)
    {
        if (!UsePostgres)
            return null;

        await using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await conn.OpenAsync(cancellationToken);

        await using var ageCmd = new NpgsqlCommand("SELECT age(datfrozenxid) FROM pg_database WHERE datname = current_database()", conn);
        var age = Convert.ToInt64(await ageCmd.ExecuteScalarAsync(cancellationToken));

        var tables = new List<PostgresTableStats>();
        await using var cmd = new NpgsqlCommand("SELECT relname, pg_total_relation_size(relid), n_live_tup, n_dead_tup, last_vacuum, last_autovacuum, last_analyze, last_autoanalyze FROM pg_stat_user_tables WHERE schemaname = current_schema()", conn);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            tables.Add(new PostgresTableStats(
                reader.GetString(0),
                reader.GetInt64(1),
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                reader.IsDBNull(7) ? null : reader.GetDateTime(7)
            ));
        }

        return new PostgresDatabaseInfo(age, tables);
    }

    /// <summary>
    /// Logging is on when statements are logged (log_statement other than 'none').
    /// </summary>
    public static bool IsPostgresLoggingEnabled() => UsePostgres && !string.Equals(Show("log_statement"), "none", StringComparison.OrdinalIgnoreCase);
    public static bool IsPostgresLoggingCollectorEnabled() => UsePostgres && string.Equals(Show("logging_collector"), "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes the settings with ALTER SYSTEM and reloads the configuration, so no database restart
    /// is needed once the logging collector is on.
    /// </summary>
    public static void ConfigurePostgresLogging(bool enabled)
    {
        using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        conn.Open();
        Execute(conn, enabled ? "ALTER SYSTEM SET log_statement = 'all'" : "ALTER SYSTEM SET log_statement = 'none'");
        Execute(conn, enabled ? "ALTER SYSTEM SET log_min_duration_statement = 0" : "ALTER SYSTEM SET log_min_duration_statement = -1");
        Execute(conn, "SELECT pg_reload_conf()");
    }

    public static Task VacuumAndAnalyzeAsync() => ExecuteAsync("VACUUM ANALYZE");
    public static Task VacuumAndAnalyzeAsync(string tableName) => ExecuteAsync($"VACUUM ANALYZE \"{tableName}\"");
    public static Task VacuumFreezeAsync() => ExecuteAsync("VACUUM FREEZE");

    private static string? Show(string setting)
    {
        using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        conn.Open();
        using var cmd = new NpgsqlCommand("SHOW " + setting, conn);
        return cmd.ExecuteScalar()?.ToString();
    }
    private static void Execute(NpgsqlConnection conn, string sql)
    {
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }
    private static async Task ExecuteAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await conn.OpenAsync();
        // Vacuuming a large database can take far longer than the default command timeout.
        await using var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync();
    }

    public sealed record PostgresDatabaseInfo(long TransactionIdAge, IReadOnlyList<PostgresTableStats> TableStats);

    public sealed record PostgresTableStats(string Name, long Size, long LiveTuples, long DeadTuples, DateTime? LastVacuum, DateTime? LastAutoVacuum, DateTime? LastAnalyze, DateTime? LastAutoAnalyze)
    {
        /// <summary>
        /// Share of dead tuples among all tuples; 0 for an empty table.
        /// </summary>
        public double Bloat => this.LiveTuples + this.DeadTuples == 0 ? 0 : (double)this.DeadTuples / (this.LiveTuples + this.DeadTuples);
    }
}
