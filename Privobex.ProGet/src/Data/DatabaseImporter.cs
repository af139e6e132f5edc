/*
 * Restores a database from an export file into PostgreSQL, replacing the current contents of the
 * public schema. BeginImport checks the file's 16-byte header, then hands the open file and
 * connection to ImportInternal, either on the calling thread or on a background task.
 * ImportInternal verifies a SHA-256 hash over the rest of the file. It then streams
 * Brotli-compressed JSON table by table into binary COPY commands inside one transaction, with
 * triggers and foreign keys suspended through replica mode. Nested ColumnInfo subclasses turn each
 * JSON cell into a typed value, converting some values when the export came from SQL Server.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Data;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Privobex.ProGet.Executions;
using Privobex.IO;
using Npgsql;
using PostgresMigrator = Privobex.ProGet.Executions.PostgresMigrator;

namespace Privobex.ProGet.Data;

/// <summary>
/// Imports a database export into the configured database.
/// </summary>
public static class DatabaseImporter
{
    /// <summary>
    /// Expected value of the first 16 bytes of an export; BeginImport compares the file's leading
    /// bytes against it before any import starts.
    /// </summary>
    public static readonly Guid Header = new("16B6EE9D-6364-49AA-BA3D-BD61A21ECB2B");

    /// <summary>
    /// Log text shared by every import in the process. All access goes through a lock on this
    /// instance, because the import may run on a background task while GetLog is called from
    /// elsewhere.
    /// </summary>
    private static readonly StringBuilder log = new();

    /// <summary>
    /// Gets a value indicating whether an import is currently in progress.
    /// </summary>
    public static bool ImportInProgress { get; private set; }

    /// <summary>
    /// Gets or sets a handler for log messages.
    /// </summary>
    public static Action<string>? LogMessageHandler { get; set; }

    /// <summary>
    /// Gets the import log contents.
    /// </summary>
    /// <returns>Import log contents.</returns>
    public static string GetLog()
    {
        // Returns a snapshot taken under the same lock that Log appends under, so a reader never
        // sees a half-appended line.
        lock (log)
            return log.ToString();
    }

    /// <summary>
    /// Begins a database import.
    /// </summary>
    /// <param name="fileName">File to import.</param>
    /// <param name="runDirect">Whether to run the import directly.</param>
    public static void BeginImport(string fileName, bool runDirect = false)
    {
        // The stream and connection opened here become the responsibility of ImportInternal once
        // it is called, and its finally block disposes both.
        var archive = File.OpenRead(fileName);
        String ct = SharedConfig.PostgresConnectionString;
        // IncludeErrorDetail makes Npgsql include server-side error details in exceptions, which
        // matters when a COPY row or a constraint check fails.
        var connBuilder = new NpgsqlConnectionStringBuilder(ct) { IncludeErrorDetail = true };
        
        ct = connBuilder.ToString();
        var conn = new NpgsqlConnection(ct);
        conn.Open();

        Guid fileHeader = default;
        // Reads exactly 16 bytes straight into the Guid's memory by viewing the one-element span
        // as bytes; a file shorter than that throws from ReadExactly.
        archive.ReadExactly(MemoryMarshal.AsBytes<Guid>(new Span<Guid>(ref fileHeader)));
        if (fileHeader != Header)
            throw new FormatException("File is not a valid database export.");

        // Set before the import begins; nothing in this class sets it back to false.
        ImportInProgress = true;

        // Direct mode runs the whole import on the caller's thread and lets exceptions propagate
        // to the caller. Otherwise the import starts on a task and this method returns at once,
        // and that path ends with a process restart whether the import succeeds or not.
        if (runDirect)
        {
            ImportInternal(archive, conn, runDirect);
        }
        else
        {
            _ = Task.Factory.StartNew(
                () => ImportInternal(archive, conn, runDirect)
            );
        }
    }

    /// <summary>
    /// Expects the stream to be positioned just after the 16-byte header. The layout is: header (16
    /// bytes), then the SHA-256 hash (32 bytes), then Brotli-compressed JSON shaped as { "info":
    /// {...}, "tables": { name: { "columns": [...], "data": [[...], ...] } } }, with properties in
    /// exactly that order.
    /// </summary>
    private static void ImportInternal(Stream archive, NpgsqlConnection npgsqlConnection, bool runDirect)
    {
        try
        {
            // 1. Read the 32-byte hash
            var hash = new byte[32];
            // 32 bytes is the SHA-256 digest size. HashData then reads the stream to its end, so
            // the hash covers every byte from offset 48 onward.
            archive.ReadExactly(hash);

            // 2. Compute hash of rest of the stream
            var computedHash = SHA256.HashData(archive);
            // A mismatch means the bytes after the hash differ from what was hashed, for example a
            // truncated file; the database has not been touched at this point.
            if (!hash.AsSpan().SequenceEqual(computedHash))
                throw new FormatException("Database export is corrupt: content hash mismatch.");

            // 3. Reset position to 48
            archive.Position = 48;

            // 4. Wrap with BrotliStream for JSON reading
            using var brStream = new BrotliStream(archive, CompressionMode.Decompress, true);
            // The decompressor starts at offset 16 + 32 = 48. leaveOpen is true because the
            // archive itself is disposed in the outer finally block.
            var reader = new Utf8JsonStreamReader(brStream);

            // Each Read advances one token, so these checks enforce property order: info must be
            // the root object's first property and tables its second.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw new FormatException("Expected root JSON object.");

            if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("info"u8))
                throw new FormatException("Expected info property on root JSON object.");

            // The info object is parsed whole. Its product, version, timestamp and database
            // properties are all required, and GetProperty throws if any is missing.
            var info = reader.ParseValue();
            if (info.ValueKind != JsonValueKind.Object)
                throw new FormatException("Expected object in info property.");

            // Verify info matches Product/Version
            string product = info.GetProperty("product").ToString();
            var version = System.Version.Parse(info.GetProperty("version").ToString());
            var timestamp = info.GetProperty("timestamp").GetDateTime();
            var database = info.GetProperty("database").ToString();
            // Product name and version must both equal the running application's exactly, so an
            // export made by any other version is rejected before the database is touched.
            if (product != PrivobexLib.ApplicationName || version != PrivobexLib.ApplicationVersion)
                throw new InvalidOperationException($"Archive product/version mismatch: expected {PrivobexLib.ApplicationName} {PrivobexLib.ApplicationVersion}, archive is {product} {version}");

            if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("tables"u8))
                throw new FormatException("Expected tables property on root JSON object.");

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw new FormatException("Expected object in tables property.");

            // Truncation, every COPY, the identity resets and constraint validation all run in
            // this one transaction. If anything throws before Commit, disposing the uncommitted
            // transaction rolls the database back to its previous contents.
            using var transaction = npgsqlConnection.BeginTransaction();

            Log("Disabling foreign keys and triggers...");
            // Replica mode stops ordinary triggers from firing, including those PostgreSQL uses to
            // enforce foreign keys. This lets tables be truncated and loaded in whatever order the
            // export lists them.
            ToggleReplicaMode(npgsqlConnection, transaction, true);

            Log("Truncating tables...");
            // Truncation happens before loading, so any table absent from the export ends up
            // empty.
            TruncateTables(npgsqlConnection, transaction);

            // The loop ends at the first token that is not a property name, normally the end of
            // the tables object.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var tableName = reader.GetString();
                // Names starting with an underscore are skipped here, just as TruncateTables
                // leaves such tables untouched. Skip passes over the table's whole value, so the
                // next Read lands on the following table name.
                if (tableName.StartsWith('_') || DbCleanupMan.IsLegacyTable(tableName))
                {
                    // skip fts and legacy tables
                    reader.Skip();
                    continue;
                }
                
                Log("Importing " + tableName + "...");

                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                    throw new FormatException("Expected object in \"" + tableName + "\" property.");

                if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("columns"u8))
                    throw new FormatException("Missing \"columns\" property on \"" + tableName + "\" table.");

                // The column list fixes the order of values in every row of data. The flag tells
                // Create whether SQL Server conversions apply.
                var columns = ColumnInfo.Read(reader.ParseValue(), database == "sqlserver");
                var exceptColumns = FrozenSet<string>.Empty;
                var lowerColumns = FrozenSet<string>.Empty;
                if (database == "sqlserver"
                    && PostgresMigrator.MigratedColumn.ExplicitDefinitions.TryGetValue(tableName, out var migrateColumns))
                {
                    // For SQL Server exports of tables with explicit migration definitions, export
                    // columns not named in those definitions are dropped. Example: export columns
                    // A, B, C with definitions for A and C give exceptColumns {B}, so COPY lists A
                    // and C while each row still carries three values.
                    exceptColumns = columns.ExceptBy(migrateColumns.Select(e =>  e.Name), c => c.Name).Select(c => c.Name).ToFrozenSet();
                    // Columns whose definition sets ToLower have their string values lowercased
                    // before they are written.
                    lowerColumns = migrateColumns.Where(c => c.ToLower).Select(c => c.Name).ToFrozenSet();
                }
                    
                // Binary COPY needs each row's values written in exactly this column order with
                // matching types. Identifiers are quoted so that mixed-case table and column names
                // keep their case.
                var importer = npgsqlConnection.BeginBinaryImport(
                    $"COPY {QuoteIdentifier(tableName)} ({string.Join(',', columns.Where(c => !exceptColumns.Contains(c.Name)).Select(c => QuoteIdentifier(c.Name)))}) FROM STDIN (FORMAT BINARY)"
                );
                try
                {
                    if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("data"u8))
                        throw new FormatException("Missing \"data\" property on \"" + tableName + "\" table.");

                    if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray)
                        throw new FormatException("Expected array in \"data\" property.");

                    // Each element of data is one row array; the loop stops at the end token of
                    // the data array.
                    for (; reader.Read() && reader.TokenType != JsonTokenType.EndArray; )
                    {
                        if (reader.TokenType != JsonTokenType.StartArray)
                            throw new FormatException("Expected array in \"data\" array.");

                        importer.StartRow();
                        foreach (var column in columns)
                        {
                            // Every cell is read, including dropped ones, so the reader stays
                            // aligned with the column list. Each cell must therefore be a single
                            // JSON token.
                            if (!reader.Read())
                                throw new FormatException("Missing column data.");

                            if (!exceptColumns.Contains(column.Name))
                            {
                                // JSON null becomes SQL NULL for every column type, so the typed
                                // Copy methods only ever see non-null tokens.
                                if (reader.TokenType == JsonTokenType.Null)
                                    importer.WriteNull();
                                else
                                    column.Copy(ref reader, importer, lowerColumns.Contains(column.Name));
                            }
                        }

                        // A row holding more values than there are columns fails here.
                        if (!reader.Read() || reader.TokenType != JsonTokenType.EndArray)
                            throw new FormatException("Expected end array after row.");
                    }

                    // Complete finishes the COPY on the server; disposing the importer without it
                    // cancels the copy instead.
                    importer.Complete();
                    // Consumes the end of the table object, so the outer loop's Read reaches the
                    // next table name.
                    reader.Read();
                }
                finally
                {
                    importer?.Dispose();
                }
            }

            Log("Resetting identity columns...");
            // Runs after loading because explicit ids copied from the export do not advance the
            // identity sequences.
            ResetIdentityColumns(npgsqlConnection, transaction);

            Log("Restoring foreign keys and triggers...");
            // Switches back to normal trigger firing first. ValidateConstraints then checks the
            // loaded rows against the constraints, because foreign keys were not enforced while
            // loading.
            ToggleReplicaMode(npgsqlConnection, transaction, false);
            ValidateConstraints(npgsqlConnection, transaction);

            Log("Committing transaction...");
            transaction.Commit();

            Log("Import complete.");
        }
        finally
        {
            // Runs on success and on failure alike.
            archive.Dispose();
            npgsqlConnection.Dispose();
            // In background mode the process restarts after every import, including one that
            // failed and was rolled back.
            if (!runDirect)
                RestartMan.RestartProcess();
        }
    }

    /// <summary>
    /// The handler is invoked outside the lock, so a slow handler does not hold up GetLog callers.
    /// </summary>
    private static void Log(string s)
    {
        LogMessageHandler?.Invoke(s);
        lock (log)
            log.AppendLine(s);
    }

    /// <summary>
    /// Doubles any embedded double quote; for example, my"table becomes "my""table". A null name
    /// yields the empty quoted identifier "".
    /// </summary>
    private static string QuoteIdentifier(string? name) => "\"" + name?.Replace("\"", "\"\"") + "\"";

    private static void ToggleReplicaMode(NpgsqlConnection conn, NpgsqlTransaction transaction, bool enabled)
    {
        // In PostgreSQL, a plain SET issued inside a transaction is undone if that transaction
        // rolls back.
        using var cmd = new NpgsqlCommand("SET session_replication_role = " + (enabled ? "replica" : "origin") ,conn, transaction);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists the base tables in the public schema whose names do not start with an underscore, then
    /// truncates them all in a single batch round trip.
    /// </summary>
    private static void TruncateTables(NpgsqlConnection conn, NpgsqlTransaction transaction)
    {
        static List<string> getTables(NpgsqlConnection conn, NpgsqlTransaction transaction)
        {
            var tables = new List<string>();

            using var cmd = new NpgsqlCommand("SELECT table_name FROM INFORMATION_SCHEMA.TABLES WHERE table_schema = 'public' and table_type = 'BASE TABLE'", conn, transaction);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var tableName = reader.GetString(0);
                if (!tableName.StartsWith('_'))
                    tables.Add(reader.GetString(0));
            }

            return tables;
        }

        var tables = getTables(conn, transaction); 
        using var batch = new NpgsqlBatch(conn, transaction);
        // RESTART IDENTITY also resets each table's identity sequences, and CASCADE also truncates
        // any table that has a foreign key to one in the list.
        foreach (var table in tables)
            batch.BatchCommands.Add(new NpgsqlBatchCommand("TRUNCATE TABLE " + QuoteIdentifier(table) + " RESTART IDENTITY CASCADE"));
        batch.ExecuteNonQuery();
    }

    private static void ResetIdentityColumns(NpgsqlConnection nconn, NpgsqlTransaction transaction)
    {
        // Materialized first because GetIdentityColumns is a lazy iterator that holds an open
        // reader. The queries in the loop run on the same connection, and Npgsql does not allow
        // that while a reader is open.
        var identityColumns = GetIdentityColumns().ToList();
        // An empty table gives a null maximum and is skipped, leaving the sequence as the truncate
        // reset it. Otherwise, for example, a maximum of 41 makes the next generated value 42.
        foreach (var (table, column) in identityColumns)
        {
            // grab the next largest id value from the table
            if (GetMaxIdentityValue(table, column) is long next)
                SetIdentity(table, column, next + 1);
        }

        void SetIdentity(string table, string column, long next)
        {
            using var cmd = new NpgsqlCommand($"ALTER TABLE {QuoteIdentifier(table)}\nALTER COLUMN {QuoteIdentifier(column)}\nRESTART WITH {next}", nconn, transaction);
            cmd.ExecuteNonQuery();
        }

        long? GetMaxIdentityValue(string table, string column)
        {
            using var cmd = new NpgsqlCommand($"SELECT MAX({QuoteIdentifier(column)}) FROM {QuoteIdentifier(table)} ", nconn, transaction);
            var value = cmd.ExecuteScalar();
            return value is null or DBNull ? null : Convert.ToInt64(value);
        }

        IEnumerable<(string, string)> GetIdentityColumns()
        {
            using var cmd = new NpgsqlCommand("SELECT table_name,\n       column_name\n  FROM information_schema.columns\n WHERE is_identity = 'YES'", nconn, transaction);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                yield return (reader.GetString(0), reader.GetString(1));
            }
        }
    }

    /// <summary>
    /// Issues VALIDATE CONSTRAINT for every foreign key ('f') and check ('c') constraint on
    /// public-schema tables, one logged command per constraint. The query does not filter on
    /// validation state, and any violation throws and rolls back the whole import.
    /// </summary>
    private static void ValidateConstraints(NpgsqlConnection conn, NpgsqlTransaction transaction)
    {
        List<(string tableName, string constraintName)> getNotValidatedConstraints()
        {
            var result = new List<(string tableName, string constraintName)>();

            using var cmd = new NpgsqlCommand(@"SELECT cls.relname,
       con.conname
  FROM pg_constraint con
       INNER JOIN pg_class cls ON con.conrelid = cls.oid
       INNER JOIN pg_namespace nsp ON cls.relnamespace = nsp.oid
 WHERE nsp.nspname = 'public'
   AND con.contype IN ('f', 'c')
 ORDER BY cls.relname, con.conname;", conn, transaction);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var tableName = reader.GetString(0);
                var constraintName = reader.GetString(1);
                result.Add(new (tableName, constraintName));
            }

            return result;
        }

        var notValidatedConstraints = getNotValidatedConstraints();
        foreach (var constraint in notValidatedConstraints)
        {
            Log($"Validating constraint {constraint.tableName}.{constraint.constraintName}...");
            using var cmd = new NpgsqlCommand($"ALTER TABLE {QuoteIdentifier(constraint.tableName)} VALIDATE CONSTRAINT {QuoteIdentifier(constraint.constraintName)};", conn, transaction);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Fixed, ordered list of table names; ImportInternal takes its import order from the archive
    /// rather than from this list.
    /// </summary>
    public static readonly ImmutableArray<string> CanonicalTableList =
    [
        "PackageNameIds", "PackageVersionIds", "FeedGroups", "Feeds", "FeedPackages", "FeedPackageVersions",
        "EventTypes", "EventOccurrences", "Configuration", "Connectors", "Users", "Groups", "UserGroups",
        "Roles", "Tasks", "RoleTasks", "ApiKeys", "ApiKeyTasks", "ApiKeyAccessLogs", "DeletedPackages23",
        "DeletedPackages", "PackageDeployments", "PackagePromotions", "PackageInstallInstructions",
        "ScheduledTasks", "FeedReplications", "Executions", "FeedPackageStats", "FeedPackageVersionStats",
        "FeedPackageVersionAnalyses", "NpmFeedPackageTags", "NuGetFeedPackageVersions", "NuGetPackageSymbols23",
        "NuGetSymbolPackageVersions23", "RubyGemFeedPackages", "CondaFeedPackageVersions", "ApkFeedPackageVersions",
        "UniversalFeedPackageVersions", "RpmRepositoryData", "MavenFeedPackageReleaseVersions", "Privileges",
        "UserDirectories", "AssessmentTypes", "PgvdVulnerabilities", "PgvdPackageNames", "PgvdAssessments",
        "PgvdComments", "PgvdAssessmentTypes", "PolicyAssessmentTypeRules26", "PgvdVulnerabilities26",
        "PgvdAssessments26", "PgvdComments26", "PgvdPackageVersionIds", "Notifiers", "NotifierDispatches",
        "AssetItems", "AssetItemMetadata", "AssetItemOldVersions", "ReplicationClients", "DockerRepositories",
        "DockerBlobs", "DockerBlobInfos", "DockerBlobPackages", "DockerBlobUploads", "DockerImages",
        "DockerImageLayers", "DockerImageAnalyses", "DockerRepositoryTags", "HelmChartDockerImages23",
        "EdgeNodeDockerImageStats", "EdgeNodePackageVersionStats", "Licenses", "LicenseFiles", "LicenseSpdxIds",
        "LicenseUrls", "LicensePackageNameIds", "LicensePackageVersionIds", "PackageLicenses23", "Projects",
        "ProjectFeeds", "ProjectBuilds", "ProjectIssues", "ProjectBuildComments", "ProjectBuildPackages",
        "ProjectBuildStages", "ProjectBuildSboms", "Policies", "FeedPolicies", "ProjectPolicies",
        "PolicyAssessmentTypeRules", "PolicyLicenseRules", "PolicyExceptions", "Credentials", "ClusterNodes2",
        "LogMessages", "ProGetLicensingViolations", "Variables", "FeedPackageContainerScanners",

        "CustomLanguages", "ChunkedUploads", "FeedConnectors", "FeedAlternateNames",
        "FeedRetentionRules23", "FeedUsageInstructions", "ChunkedUploadParts",
        "ConnectorResponses", "ConnectorIndexFiles", "PackageUsage23",

        "RMetadataProviders", "RMetadataPackages", "RMetadataPackageVersions", "TemporaryFiles",
        "UserConfiguration", "PackageContainerScanners", "ContainerUsage", "PackageDownloads",
        "ScopedExecutionLogs", "ScopedExecutionLogEntries", "ApiKeyAccessLogs25", "Notifications"
    ];

    private delegate void ColumnCopier(ref Utf8JsonReader reader, NpgsqlBinaryImporter importer);

    /// <summary>
    /// Each subclass handles one exported .NET type name and writes the current JSON token into the
    /// binary COPY row as a value of that type. The caller handles nulls, so Copy only receives
    /// non-null tokens.
    /// </summary>
    private abstract class ColumnInfo
    {
        protected ColumnInfo(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
        public abstract Type Type { get; }

        /// <summary>
        /// Only the string column applies the toLower flag; every other column kind ignores it.
        /// </summary>
        public abstract void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower);
        public static ColumnInfo[] Read(JsonElement element, bool sqlserver)
        {
            if (element.ValueKind != JsonValueKind.Array)
                throw new FormatException("Expected array in \"columns\" property.");

            var columns = new List<ColumnInfo>();
            
            foreach (var e in element.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object)
                    throw new FormatException("Expected object in \"columns\" array.");

                // Each entry must be an object with string name and type properties; GetProperty
                // throws when either one is missing.
                columns.Add(Create(e.GetProperty("name").GetString(),  e.GetProperty("type").GetString(), sqlserver));
            }

            return columns.ToArray();
        }

        /// <summary>
        /// Maps the .NET type name recorded in the export to a column handler, and any other type
        /// name aborts the import. SQL Server string columns whose names end in _Indicator are
        /// imported as booleans.
        /// </summary>
        private static ColumnInfo Create(string name, string type, bool sqlserver) => type switch
        {
            "System.Int32" => new Int32ColumnInfo(name),
            "System.Int64" => new Int64ColumnInfo(name),
            "System.String" => (sqlserver && name.EndsWith("_Indicator")) ? new YNIndicatorColumnInfo(name)  : new StringColumnInfo(name, sqlserver),
            "System.Byte[]" => new BinaryColumnInfo(name),
            "System.Boolean" => new BoolColumnInfo(name),
            "System.DateTime" => new DateTimeColumnInfo(name),
            "System.Decimal" => new DecimalColumnInfo(name),
            _ => throw new NotImplementedException(type + " column importer not implemented.")
        };

        private sealed class Int32ColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(int);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                importer.Write(reader.GetInt32());
            }
        }

        private sealed class Int64ColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(long);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                importer.Write(reader.GetInt64());
            }
        }

        private sealed class StringColumnInfo(string name, bool sqlServer) : ColumnInfo(name)
        {
            public override Type Type => typeof(string);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                // Lowercasing is applied first, so the SQL Server rules below see the lowered
                // value.
                string? value = reader.GetString();
                if (toLower)
                    value = value?.ToLowerInvariant();

                if (sqlServer)
                {
                    // Example: the one-character value "a" in a column whose name ends in Code is
                    // written as "A". Longer values in such columns fall through to the
                    // NUL-stripping branch.
                    if (Name.EndsWith("Code") && value?.Length == 1)
                    {
                        // these are fixed length in sqlServer
                        importer.Write(value.ToUpperInvariant());
                    }
                    else if (Name == "FeedType_Name")
                    {
                        // Replaces the value with the casing of the matching FeedTypes entry; a
                        // value that matches no entry is written unchanged.
                        importer.Write(NormalizeFeedType(value));
                    }
                    else
                    {
                        // Removes NUL characters, which PostgreSQL text values cannot contain.
                        importer.Write(value?.Replace("\0",""));
                    }
                }
                else
                {
                    importer.Write(value);
                }
            }

            private static string? NormalizeFeedType(string? feedType)
            {
                if (feedType == null)
                    return null;

                // The comparison ignores case, and the first matching entry wins.
                foreach (var v in Privobex.ProGet.Data.Domains.FeedTypes.GetValues())
                {
                    if (v.Equals(feedType, StringComparison.OrdinalIgnoreCase))
                        return v;
                }
                
                return feedType;
            }
        }

        private sealed class BinaryColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(byte[]);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                // Byte-array cells are stored as base64 strings in the JSON.
                importer.Write(reader.GetBytesFromBase64());
            }
        }

        private sealed class BoolColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(bool);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                importer.Write(reader.GetBoolean());
            }
        }

        private sealed class DateTimeColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(DateTime);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                // Sets the parsed value's kind to UTC before writing it.
                importer.Write(reader.GetDateTime().SetKind(DateTimeKind.Utc));
            }
        }

        private sealed class DecimalColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(decimal);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                importer.Write(reader.GetDecimal());
            }
        }

        private sealed class YNIndicatorColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(bool);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer, bool toLower)
            {
                // Writes true only when the text is exactly "Y"; "N", a lowercase "y" or any other
                // string writes false.
                importer.Write(reader.ValueTextEquals("Y"u8));
            }
        }
    }
}
