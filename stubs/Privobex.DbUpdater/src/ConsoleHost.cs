// Stand-in for the maker's database updater (Privobex.DbUpdater): the command line that applies
// the SQL change scripts shipped in a zip file.

using System.Data.Common;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.DbUpdater;

/// <summary>
/// <c>update &lt;scripts.zip&gt; [--platform=pgsql] --connection-string=...</c>: runs every .sql entry of
/// the zip, in ordinal order of its path, that has not run on the database before. Each script runs
/// in its own transaction together with the row that records it, so a failed script leaves no
/// trace and stops the update. Without --platform=pgsql the database is SQL Server, and scripts are
/// split into batches on lines holding only GO.
/// </summary>
public static partial class ConsoleHost
{
    public static async Task<int> RunAsync(string[] args)
    {
        var options = args.Where(a => a.StartsWith("--", StringComparison.Ordinal))
            .Select(a => a[2..].Split('=', 2))
            .ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : string.Empty, StringComparer.OrdinalIgnoreCase);
        var positional = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();

        if (positional is not ["update", var zipPath] || !options.TryGetValue("connection-string", out var connectionString))
        {
            Console.Error.WriteLine("Usage: update <scripts.zip> [--platform=pgsql] --connection-string=<connection string>");
            return 1;
        }

        if (!File.Exists(zipPath))
        {
            Console.Error.WriteLine($"Script file {zipPath} was not found.");
            return 1;
        }

        bool postgres = options.TryGetValue("platform", out var platform) && platform.Equals("pgsql", StringComparison.OrdinalIgnoreCase);

        using var zip = ZipFile.OpenRead(zipPath);
        var scripts = zip.Entries
            .Where(e => e.FullName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName, StringComparer.Ordinal)
            .ToList();

        await using DbConnection connection = postgres ? new NpgsqlConnection(connectionString) : new SqlConnection(connectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        await ExecuteAsync(connection, null, postgres ? PostgresTrackingTable : SqlServerTrackingTable).ConfigureAwait(false);
        var executed = new HashSet<string>(StringComparer.Ordinal);
        await using (var cmd = CreateCommand(connection, null, postgres ? "SELECT \"Script_Name\" FROM dbupdater.\"ExecutedScripts\"" : "SELECT [Script_Name] FROM [__DbUpdater_ExecutedScripts]"))
        await using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await reader.ReadAsync().ConfigureAwait(false))
                executed.Add(reader.GetString(0));
        }

        int count = 0;
        foreach (var script in scripts.Where(s => !executed.Contains(s.FullName)))
        {
            string sql;
            using (var reader = new StreamReader(script.Open()))
                sql = await reader.ReadToEndAsync().ConfigureAwait(false);

            Console.WriteLine($"Running {script.FullName}...");
            await using var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false);
            try
            {
                foreach (var batch in postgres ? [sql] : GoSeparator().Split(sql))
                {
                    if (!string.IsNullOrWhiteSpace(batch))
                        await ExecuteAsync(connection, transaction, batch).ConfigureAwait(false);
                }

                await using (var record = CreateCommand(connection, transaction, postgres ? "INSERT INTO dbupdater.\"ExecutedScripts\" VALUES ($1, now() AT TIME ZONE 'UTC')" : "INSERT INTO [__DbUpdater_ExecutedScripts] VALUES (@p1, GETUTCDATE())"))
                {
                    var p = record.CreateParameter();
                    p.ParameterName = postgres ? string.Empty : "@p1";
                    p.Value = script.FullName;
                    record.Parameters.Add(p);
                    await record.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                await transaction.CommitAsync().ConfigureAwait(false);
                count++;
            }
            catch (DbException ex)
            {
                Console.Error.WriteLine($"Script {script.FullName} failed: {ex.Message}");
                return 1;
            }
        }

        Console.WriteLine(count == 0 ? "The database is up to date; no scripts were run." : $"{count} script(s) run.");
        return 0;
    }

    private const string PostgresTrackingTable = "CREATE SCHEMA IF NOT EXISTS dbupdater; CREATE TABLE IF NOT EXISTS dbupdater.\"ExecutedScripts\" (\"Script_Name\" text PRIMARY KEY, \"Executed_Date\" timestamp NOT NULL)";
    private const string SqlServerTrackingTable = "IF OBJECT_ID('__DbUpdater_ExecutedScripts') IS NULL CREATE TABLE [__DbUpdater_ExecutedScripts] ([Script_Name] NVARCHAR(400) PRIMARY KEY, [Executed_Date] DATETIME NOT NULL)";

    private static DbCommand CreateCommand(DbConnection connection, DbTransaction? transaction, string sql)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = transaction;
        cmd.CommandTimeout = 0;
        return cmd;
    }
    private static async Task ExecuteAsync(DbConnection connection, DbTransaction? transaction, string sql)
    {
        await using var cmd = CreateCommand(connection, transaction, sql);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    [GeneratedRegex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex GoSeparator();
}
