/*
 * Downloads a remote Maven repository's Nexus index for one connector and loads it into a SQLite
 * database used for searching. ExecuteAsync looks up the connector row and calls
 * IndexRepositoryAsync. That method streams the gzip download through MavenIndexReader into a
 * temporary database, inserting one row per valid document in a single transaction. It then builds
 * the lookup, full-text and last-modified indexes before committing. The temporary database and
 * downloaded index are moved over index.sqlite3 and source-index.gz in the connector's "C"
 * directory; the latter is the file the feed index task appends. The static helpers find or create
 * a connector's scheduled task entry.
 */
using System.Data.SQLite;
using System.Diagnostics;
using System.Net;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;

namespace Privobex.ProGet.ScheduledTasks.Maven;

/// <summary>
/// Quartz-style cron in DefaultCron: runs weekly on Sundays at 02:00, scoped to a single connector.
/// </summary>
[ScheduledTaskProperties(
    "FullMavenConnectorIndex",
    "Downloads and indexes all metadata from a Maven repository.",
    DefaultCron,
    ScheduledTaskScope.Connector,
    RestrictToFeedType = "Maven2"
)]
public sealed class FullMavenConnectorIndexScheduledTask : ScheduledTaskBase
{
    public const string DefaultCron = "0 0 2 ? * SUN";
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.ConnectorId.HasValue)
            throw new ArgumentException("ConnectorId required in context.");

        // A missing ID throws before the lookup; an ID that names no connector throws here.
        var connector = await DB.Connectors_GetConnectorAsync(context.ConnectorId)
            ?? throw new ArgumentException($"No connector found with ID {context.ConnectorId}.");
        await this.IndexRepositoryAsync(connector);
    }

    /// <summary>
    /// Scans every scheduled task and returns the first whose connector ID and type code both
    /// match, or null if none does.
    /// </summary>
    internal static ScheduledTasks_Extended? FindExistingTask(Connectors connector)
    {
        var globalTask = from t in DB.ScheduledTasks_GetScheduledTasks()
                         where t.Connector_Id == connector.Connector_Id
                         where t.ScheduledTaskType_Code == "FullMavenConnectorIndex"
                         select t;
        return globalTask.FirstOrDefault();
    }

    /// <summary>
    /// Re-reads after creating, so the returned row is the one the database holds; the
    /// null-forgiving operator assumes the new row is found.
    /// </summary>
    public static ScheduledTasks_Extended GetOrCreateTask(Connectors connector)
    {
        if (FindExistingTask(connector) is { } t)
            return t;

        CreateTask(connector);
        return FindExistingTask(connector)!;
    }
    public static void CreateTask(Connectors connector, DB.Context? db = null)
    {
        (db ?? DB.Context.Default).ScheduledTasks_CreateScheduledTask(
            typeCode: "FullMavenConnectorIndex",
            cron: DefaultCron,
            enabled: !string.Equals(connector.Connector_Url, "https://repo1.maven.org/maven2", StringComparison.OrdinalIgnoreCase),
            connectorId: connector.Connector_Id
        );
    }

    private async Task IndexRepositoryAsync(Connectors connectorData)
    {

        var connector = Connector.GetConnector(connectorData);

        // Legacy Maven connectors get a warning and other feed types an error; neither throws, so
        // the run ends quietly.
        if (connector.FeedType == FeedType.Maven)
        {
            this.LogWarning("Legacy Maven Feeds are no longer supported.");
            return;
        }
        else if (connector.FeedType != FeedType.Maven2)
        {
            this.LogError("Not a Maven connector.");
            return;
        }

        if (connector.IsPublicRepository)
        {
            this.LogInformation("This connector is to the public Maven Central repository, which hosts all public packages. Downloading and indexing the public database will take a long time (hours in some cases). You will likely experience high network and CPU usage during this time, which is normal.");
        }

        var config = connector.Config;
        // An ExactMatchOnly value of true stops the run before anything is downloaded; null counts
        // as false.
        if (config.ExactMatchOnly.GetValueOrDefault())
        {
            this.LogInformation(connector.ConnectorName + " disabled Maven indexing.");
            return;
        }

        var indexUrl = connector.ConnectorUrl.TrimEnd('/') + "/.index/nexus-maven-repository-index.gz";
        this.LogDebug("Downloading repository index from " + indexUrl);

        var localPath = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "C" + connector.ConnectorId);
        this.LogDebug("Local index path is " + localPath);
        DirectoryEx.Create(localPath);

        // Both outputs are written under .tmp names, so the live index.sqlite3 and source-index.gz
        // stay usable until the moves at the end.
        var tempIndexFileName = Path.Combine(localPath, "source-index.gz.tmp");
        var tempDbFileName = Path.Combine(localPath, "index.sqlite3.tmp");

        // The temporary path given here is the file later moved to source-index.gz. A null
        // downloader means the failure was already logged.
        using (var downloader = await this.StartDownloadAsync(indexUrl, tempIndexFileName, connector.GetBasicAuthToken()))
        {
            if (downloader == null)
                return;

            // The download is decompressed as it is read and fed straight to the reader, so the
            // buffer, database connection, transaction and insert command live only for this
            // block. Leaving the block through an exception disposes the transaction uncommitted,
            // which rolls back the inserts.
            using (var downloadStream = new BufferedStream(new System.IO.Compression.GZipStream(downloader.ReadStream, System.IO.Compression.CompressionMode.Decompress), 65536))
            using (var conn = CreateDatabase(tempDbFileName))
            using (var transaction = conn.BeginTransaction())
            using (var insertCommand = CreateInsertCommand(conn, transaction))
            using (var reader = new MavenIndexReader(downloadStream))
            {
                // Starts at 1 and is incremented before each document, so after n documents it
                // holds n+1. The first progress line therefore appears after 99,999 documents.
                var documentCount = 1;
                while (reader.ReadDocument(out var doc))
                {
                    documentCount++;
                    // Only valid documents whose coordinates parse are inserted; the rest are
                    // counted but skipped.
                    if (doc.Valid && doc.TryParseCoordinates(out var g, out var a, out var v, out var c))
                    {
                        // Parameters are set by position, which must follow the order in which
                        // CreateInsertCommand adds them.
                        insertCommand.Parameters[0].Value = g;
                        insertCommand.Parameters[1].Value = a;
                        insertCommand.Parameters[2].Value = v;
                        insertCommand.Parameters[3].Value = doc.Name;
                        insertCommand.Parameters[4].Value = doc.Description;
                        // An unset LastModified is stored as NULL rather than as tick 0.
                        insertCommand.Parameters[5].Value = (doc.LastModified == default) ? (long?)null : doc.LastModified.Ticks;
                        insertCommand.Parameters[6].Value = doc.Size;
                        insertCommand.Parameters[7].Value = doc.Hash;
                        insertCommand.Parameters[8].Value = c;
                        insertCommand.Parameters[9].Value = doc.Packaging;
                        insertCommand.Parameters[10].Value = doc.License;

                        insertCommand.ExecuteNonQuery();
                    }

                    if (documentCount % 100000 == 0)
                        this.LogDebug("Documents processed: " + documentCount);
                }

                // Indexes are built after the bulk load and inside the same transaction, so they
                // are committed together with the rows.
                this.CreatePrimaryIndex(conn, transaction);
                this.CreateFullTextIndex(conn, transaction);
                this.CreateLastModifiedIndex(conn, transaction);

                this.LogDebug("Completing transaction...");
                transaction.Commit();
            }
        }

        // attempt to rename until successful; this can become locked during fulltext lookups so it needs a few retries
        var dbFileName = Path.Combine(localPath, "index.sqlite3");
        // The database is moved first and the downloaded index second; if this move finally
        // throws, the index file stays under its .tmp name. Each move is tried up to 11 times:
        // failures 1 through 10 each wait 5 seconds (50 seconds in all), and the 11th rethrows.
        var retryCount = 0;
        while (true)
        {
            try
            {
                FileEx.Move(tempDbFileName, dbFileName, true);
                break;
            }
            catch (Exception ex)
            {
                if (retryCount < 10)
                {
                    this.LogWarning($"Unable to delete old index ({dbFileName}): {ex.Message}");
                    this.LogDebug("Retrying delete in 5 seconds...");
                    retryCount++;
                    await Task.Delay(5000);
                }
                else
                {
                    throw;
                }
            }
        }

        // Same retry pattern for source-index.gz, which the feed index task reads when appending
        // connector artifacts.
        var indexFileName = Path.Combine(localPath, "source-index.gz");
        retryCount = 0;
        while (true)
        {
            try
            {
                FileEx.Move(tempIndexFileName, indexFileName, true);
                break;
            }
            catch (Exception ex)
            {
                if (retryCount < 10)
                {
                    this.LogWarning($"Unable to delete old index ({indexFileName}): {ex.Message}");
                    this.LogDebug("Retrying delete in 5 seconds...");
                    retryCount++;
                    await Task.Delay(5000);
                }
                else
                {
                    throw;
                }
            }
        }


        this.LogInformation("Connector index created.");
    }
    /// <summary>
    /// Turns HTTP and web failures into an error log and a null result; any other exception reaches
    /// the caller. A 404 adds a hint that the repository likely publishes no index.
    /// </summary>
    private async Task<BackgroundDownloader?> StartDownloadAsync(string indexUrl, string indexFileName, string? basicAuthToken)
    {
        try
        {
            return await BackgroundDownloader.StartAsync(indexUrl, indexFileName, basicAuthToken);
        }
        catch (HttpRequestException ex)
        {
            this.LogError($"Unable to download \"nexus-maven-repository-index.gz\" index because server responded with {ex.StatusCode} ({ex.Message})");
            if (ex.StatusCode == HttpStatusCode.NotFound)
                this.LogInformation("Many Maven repositories do not support indexing, which means ProGet cannot download this index. You should disable this job.");

            return null;
        }
        catch (WebException ex)
        {
            this.LogError("Unable to download repository index: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Deletes any leftover temporary database, then creates a fresh file (FailIfMissing off)
    /// holding one MavenArtifacts table. Only group, artifact and version are NOT NULL, and there
    /// is no key, so duplicate rows are kept. The second constructor argument is true only for
    /// paths that begin with a backslash.
    /// </summary>
    private static SQLiteConnection CreateDatabase(string fileName)
    {
        FileEx.Delete(fileName);

        var connStr = new SQLiteConnectionStringBuilder
        {
            DataSource = fileName,
            FailIfMissing = false
        };

        var conn = new SQLiteConnection(connStr.ToString(), fileName.StartsWith('\\'));
        conn.Open();

        using (var command = new SQLiteCommand(
            """
            CREATE TABLE MavenArtifacts
            (
                GroupId TEXT NOT NULL,
                ArtifactId TEXT NOT NULL,
                Version TEXT NOT NULL,
                Name TEXT,
                Description TEXT,
                LastModified INTEGER,
                Size INTEGER,
            	Hash TEXT,
                Classifier TEXT,
                Packaging TEXT,
                License TEXT
            )
            """, conn)
        )
        {
            command.ExecuteNonQuery();
        }

        return conn;
    }

    /// <summary>
    /// Binds the command to the open transaction so each ExecuteNonQuery joins the bulk load. The
    /// eleven parameters are added in the column order that the reading loop addresses as indexes 0
    /// to 10.
    /// </summary>
    private static SQLiteCommand CreateInsertCommand(SQLiteConnection conn, SQLiteTransaction transaction)
    {
        var command = new SQLiteCommand(
            "INSERT INTO MavenArtifacts(GroupId, ArtifactId, Version, Name, Description, LastModified, Size, Hash, Classifier, Packaging, License) "
            + "VALUES (@GroupId, @ArtifactId, @Version, @Name, @Description, @LastModified, @Size, @Hash, @Classifier, @Packaging, @License)", conn, transaction
        );

        command.Parameters.Add("@GroupId", System.Data.DbType.String);
        command.Parameters.Add("@ArtifactId", System.Data.DbType.String);
        command.Parameters.Add("@Version", System.Data.DbType.String);
        command.Parameters.Add("@Name", System.Data.DbType.String);
        command.Parameters.Add("@Description", System.Data.DbType.String);
        command.Parameters.Add("@LastModified", System.Data.DbType.Int64);
        command.Parameters.Add("@Size", System.Data.DbType.Int64);
        command.Parameters.Add("@Hash", System.Data.DbType.String);
        command.Parameters.Add("@Classifier", System.Data.DbType.String);
        command.Parameters.Add("@Packaging", System.Data.DbType.String);
        command.Parameters.Add("@License", System.Data.DbType.String);

        return command;
    }

    /// <summary>
    /// Builds a composite index on GroupId and ArtifactId for lookups by coordinates; the stopwatch
    /// times only this statement.
    /// </summary>
    private void CreatePrimaryIndex(SQLiteConnection conn, SQLiteTransaction transaction)
    {
        this.LogDebug("Creating primary sqlite index...");
        var stopwatch = Stopwatch.StartNew();

        using (var command = new SQLiteCommand("CREATE INDEX IX__MavenArtifacts ON MavenArtifacts (GroupId, ArtifactId)", conn, transaction))
        {
            command.ExecuteNonQuery();
            this.LogDebug($"Index created in {stopwatch.Elapsed}.");
        }
    }
    /// <summary>
    /// Creates an FTS4 external-content table over MavenArtifacts, which keeps no copy of the text.
    /// The 'rebuild' insert fills it from the rows already loaded, so it must run after all
    /// inserts.
    /// </summary>
    private void CreateFullTextIndex(SQLiteConnection conn, SQLiteTransaction transaction)
    {
        this.LogDebug("Creating sqlite full text index...");
        var stopwatch = Stopwatch.StartNew();

        using (var command = new SQLiteCommand(
            @"CREATE VIRTUAL TABLE MavenArtifactsFTS USING fts4(content=""MavenArtifacts"", GroupId, ArtifactId, Name, Description);
INSERT INTO MavenArtifactsFTS(MavenArtifactsFTS) VALUES ('rebuild');", conn, transaction
        ))
        {
            command.ExecuteNonQuery();
            this.LogDebug($"Full text index created in {stopwatch.Elapsed}.");
        }
    }
    /// <summary>
    /// Indexes LastModified, stored as ticks or NULL, for ordering and filtering by time.
    /// </summary>
    private void CreateLastModifiedIndex(SQLiteConnection conn, SQLiteTransaction transaction)
    {
        this.LogDebug("Creating lastmodified sqlite index...");
        var stopwatch = Stopwatch.StartNew();

        using (var command = new SQLiteCommand("CREATE INDEX IX__MavenArtifacts__LastModified ON MavenArtifacts (LastModified)", conn, transaction))
        {
            command.ExecuteNonQuery();
            this.LogDebug($"Index created in {stopwatch.Elapsed}.");
        }
    }
}
