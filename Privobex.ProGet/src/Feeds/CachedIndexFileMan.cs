using System.Data.SQLite;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Opens, creates and upgrades the local index files of connectors. Each server keeps its own
/// files under the local storage path, one per connector.
/// </summary>
public static class CachedIndexFileMan
{
    private const string SchemaVersionKey = "schema_version";

    /// <summary>
    /// Assumes LocalStoragePath is set. Connector 7, for example, uses
    /// ConnectorIndexes/connector7.sqlite3 under it.
    /// </summary>
    public static string GetIndexFilePath(int connectorId) => Path.Combine(ProGetConfig.Storage.LocalStoragePath!, "ConnectorIndexes", $"connector{connectorId}.sqlite3");

    /// <summary>
    /// Opens the connector's index file, creating it when missing. A file of an older schema is
    /// upgraded when the index type can; otherwise, or when it is newer, it is created again.
    /// </summary>
    public static TIndex OpenIndexFile<TConnector, TIndex>(TConnector connector)
        where TConnector : Connector, ILocalIndexFileConnector
        where TIndex : CachedIndexFile, ICachedIndexFile<TIndex, TConnector>
    {
        ArgumentNullException.ThrowIfNull(connector);

        var path = GetIndexFilePath(connector.ConnectorId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var connection = Open(path, out var config);
        try
        {
            // Only a stored, numeric version that differs from the current one goes down this
            // path.
            if (config.TryGetValue(SchemaVersionKey, out var versionText) && int.TryParse(versionText, out int version) && version != TIndex.CurrentSchemaVersion)
            {
                // TryUpgrade is never tried for a newer file. That case, and a failed upgrade,
                // both recreate the file.
                if (version < TIndex.CurrentSchemaVersion && TIndex.TryUpgrade(connection, config, version))
                {
                    WriteConfigValue(connection, SchemaVersionKey, TIndex.CurrentSchemaVersion.ToString());
                    config[SchemaVersionKey] = TIndex.CurrentSchemaVersion.ToString();
                }
                else
                {
                    // The connection is closed and pooled handles cleared before the delete, so no
                    // open handle keeps the file in place.
                    connection.Dispose();
                    SQLiteConnection.ClearAllPools();
                    File.Delete(path);
                    // The new file has an empty Configuration table, so the block below
                    // initializes it.
                    connection = Open(path, out config);
                }
            }

            if (!config.ContainsKey(SchemaVersionKey))
            {
                // The schema script and the version key are written together. A file without the
                // version key is initialized again on the next open.
                using var transaction = connection.BeginTransaction();
                using (var command = new SQLiteCommand(TIndex.InitializeScript, connection, transaction))
                    command.ExecuteNonQuery();
                WriteConfigValue(connection, SchemaVersionKey, TIndex.CurrentSchemaVersion.ToString());
                transaction.Commit();
                config[SchemaVersionKey] = TIndex.CurrentSchemaVersion.ToString();
            }

            // On success the index takes the connection. Only the failure path below disposes it
            // here.
            return TIndex.Attach(connection, config, connector);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Starts updating the connector's index in the background, if it keeps one; failures are
    /// logged.
    /// </summary>
    public static void QueueBackgroundUpdate(int connectorId)
    {
        // Not awaited. Every exception is caught and logged inside, so none escapes the task.
        _ = Task.Run(async () =>
        {
            try
            {
                var row = DB.Connectors_GetConnector(connectorId);
                // Unknown connectors and connectors without a local index are skipped.
                if (row != null && Connector.GetConnector(row) is ILocalIndexFileConnector connector)
                    await connector.UpdateIndexAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, $"Index update for connector {connectorId} failed: {ex.Message}", "Connectors", ex.ToString(), ex);
            }
        });
    }

    internal static void WriteConfigValue(SQLiteConnection connection, string key, string value)
    {
        using var command = new SQLiteCommand("""INSERT INTO "Configuration" ("Key_Name", "Value_Text") VALUES (@Key_Name, @Value_Text) ON CONFLICT DO UPDATE SET "Value_Text" = @Value_Text;""", connection);
        command.Parameters.AddWithValue("@Key_Name", key);
        command.Parameters.AddWithValue("@Value_Text", value);
        command.ExecuteNonQuery();
    }

    private static SQLiteConnection Open(string path, out Dictionary<string, string> config)
    {
        var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString);
        connection.Open();

        // In this table Value_Text is NOT NULL, so every read value below is a string.
        using (var command = new SQLiteCommand("""CREATE TABLE IF NOT EXISTS "Configuration" ("Key_Name" TEXT NOT NULL PRIMARY KEY, "Value_Text" TEXT NOT NULL);""", connection))
            command.ExecuteNonQuery();

        // Keys are matched ignoring case.
        config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var command = new SQLiteCommand("""SELECT "Key_Name", "Value_Text" FROM "Configuration";""", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                config[reader.GetString(0)] = reader.GetString(1);
        }

        return connection;
    }
}
