/*
 * Keeps a local SQLite cache of an RPM repository's metadata and answers package and module
 * queries from it. The three XML update methods stream package elements from a reader and upsert
 * them into one "Packages" row per name, normalized version and architecture, each filling only
 * its own blob column. UpdateModules splits a multi-document YAML text, keys each document by a
 * colon-joined label and stores it Brotli-compressed. Each update records its checksum in the
 * shared config so IsUpdateNeeded can skip unchanged inputs. The read methods all build rows
 * through ReadPackages, which hides rows that have no primary data yet.
 */
using System.Buffers;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Privobex.ProGet.Feeds.Rpm.Xml;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.Feeds.Rpm;

/// <summary>
/// Cached index for an RPM connector; instances come only from the static Attach member, which
/// passes the open connection, the loaded config values and the connector to the base class.
/// </summary>
internal sealed class RpmConnectorIndex : CachedIndexFile, ICachedIndexFile<RpmConnectorIndex, RpmConnector>
{
    private RpmConnectorIndex(SQLiteConnection connection, RpmConnector connector, Dictionary<string, string> config)
        : base(connection, config, connector)
    {
    }

    /// <summary>
    /// Schema version reported to the cached-index machinery for this file layout.
    /// </summary>
    static int ICachedIndexFile<RpmConnectorIndex, RpmConnector>.CurrentSchemaVersion => 2;

    /// <summary>
    /// Upserts every complete &lt;package&gt; element from a primary metadata stream, then records
    /// its checksum; the inserts and the checksum write share one transaction, so an exception
    /// before Commit leaves no partial commit.
    /// </summary>
    public void UpdatePrimary(XmlReader reader, string checksum)
    {
        using var transaction = this.Connection.BeginTransaction();
        using var command = new SQLiteCommand(Scripts.InsertPackagePrimaryScript, this.Connection, transaction);

        // Parameters are added once and reused for every package; the loop below sets them by
        // position, so this order must match the indexes used there.
        command.Parameters.Add("@Package_Name", DbType.String);
        command.Parameters.Add("@Package_Version", DbType.String);
        command.Parameters.Add("@Architecture_Name", DbType.String);
        command.Parameters.Add("@Primary_Bytes", DbType.Binary);
        command.Parameters.Add("@Location_Text", DbType.String);

        // Skips the root and any leading nodes; if the stream has no <package> element, the loop
        // below never runs and only the checksum is written.
        while (reader.Read() // advance to the first <package>
            && !(reader.NodeType == XmlNodeType.Element && reader.LocalName == "package"))
        {
        }

        while (reader.NodeType == XmlNodeType.Element && reader.LocalName == "package")
        {
            if (RpmXmlHelper.TryGetCompactElement(reader, out var pkg, out var element, completeOnly: true))
            {
                command.Parameters[0].Value = pkg.Name;
                // Versions are stored in the form from ToUniqueString so that lookups in
                // GetPackages and GetPackage, which normalize the same way, match the stored text.
                command.Parameters[1].Value = FullRpmVersion.Parse(pkg.Version).ToUniqueString();
                command.Parameters[2].Value = pkg.Arch;
                // The element bytes from TryGetCompactElement are stored as-is in Primary_Bytes
                // and later handed back unchanged by ReadPackages.
                command.Parameters[3].Value = element;
                command.Parameters[4].Value = pkg.Location;
                command.ExecuteNonQuery();
            }
        }

        // Written only after every package is inserted, so an exception while reading leaves the
        // previous checksum in place and IsUpdateNeeded still reports the index as stale.
        this.WriteConfigValue("primary_checksum", checksum);
        transaction.Commit();
    }

    /// <summary>
    /// Same flow as UpdatePrimary, but fills only Other_Bytes and accepts incomplete elements; a
    /// row created here before the primary data exists stays hidden from queries until
    /// UpdatePrimary fills Primary_Bytes.
    /// </summary>
    public void UpdateOther(XmlReader reader, string checksum)
    {
        using var transaction = this.Connection.BeginTransaction();
        using var command = new SQLiteCommand(Scripts.InsertPackageOtherScript, this.Connection, transaction);

        command.Parameters.Add("@Package_Name", DbType.String);
        command.Parameters.Add("@Package_Version", DbType.String);
        command.Parameters.Add("@Architecture_Name", DbType.String);
        command.Parameters.Add("@Other_Bytes", DbType.Binary);

        while (reader.Read() // advance to the first <package>
            && !(reader.NodeType == XmlNodeType.Element && reader.LocalName == "package"))
        {
        }

        while (reader.NodeType == XmlNodeType.Element && reader.LocalName == "package")
        {
            if (RpmXmlHelper.TryGetCompactElement(reader, out var pkg, out var element, completeOnly: false))
            {
                command.Parameters[0].Value = pkg.Name;
                command.Parameters[1].Value = FullRpmVersion.Parse(pkg.Version).ToUniqueString();
                command.Parameters[2].Value = pkg.Arch;
                command.Parameters[3].Value = element;
                command.ExecuteNonQuery();
            }
        }

        this.WriteConfigValue("other_checksum", checksum);
        transaction.Commit();
    }

    /// <summary>
    /// Same flow as UpdateOther, filling only FileList_Bytes; because each update sets just its own
    /// column on conflict, the three XML updates can run in any order and still merge into one row
    /// per package.
    /// </summary>
    public void UpdateFileLists(XmlReader reader, string checksum)
    {
        using var transaction = this.Connection.BeginTransaction();
        using var command = new SQLiteCommand(Scripts.InsertPackageFileListScript, this.Connection, transaction);

        command.Parameters.Add("@Package_Name", DbType.String);
        command.Parameters.Add("@Package_Version", DbType.String);
        command.Parameters.Add("@Architecture_Name", DbType.String);
        command.Parameters.Add("@FileList_Bytes", DbType.Binary);

        while (reader.Read() // advance to the first <package>
            && !(reader.NodeType == XmlNodeType.Element && reader.LocalName == "package"))
        {
        }

        while (reader.NodeType == XmlNodeType.Element && reader.LocalName == "package")
        {
            if (RpmXmlHelper.TryGetCompactElement(reader, out var pkg, out var element, completeOnly: false))
            {
                command.Parameters[0].Value = pkg.Name;
                command.Parameters[1].Value = FullRpmVersion.Parse(pkg.Version).ToUniqueString();
                command.Parameters[2].Value = pkg.Arch;
                command.Parameters[3].Value = element;
                command.ExecuteNonQuery();
            }
        }

        this.WriteConfigValue("filelists_checksum", checksum);
        transaction.Commit();
    }

    /// <summary>
    /// Stores each module document of a YAML stream under its modularity label, replacing any
    /// existing entry with the same label, then records the checksum in the same transaction.
    /// </summary>
    public void UpdateModules(TextReader reader, string checksum)
    {
        using var transaction = this.Connection.BeginTransaction();
        using var command = new SQLiteCommand(Scripts.InsertModuleScript, this.Connection, transaction);

        command.Parameters.Add("@Modularity_Label", DbType.String);
        command.Parameters.Add("@ModuleMd_Bytes", DbType.Binary);

        // Keys are built once and reused for every document's lookups.
        YamlScalarNode dataKey = new("data");
        YamlScalarNode nameKey = new("name");
        YamlScalarNode streamKey = new("stream");
        YamlScalarNode versionKey = new("version");
        YamlScalarNode contextKey = new("context");

        foreach (var (doc, bytes) in SplitYamlDocuments(reader))
        {
            try
            {
                // Documents whose root is not a mapping, or whose "data" value is not a mapping,
                // are skipped silently.
                if (doc.RootNode is YamlMappingNode root
                    && root[dataKey] is YamlMappingNode data)
                {
                    var name = (data[nameKey] as YamlScalarNode)?.Value;
                    var stream = (data[streamKey] as YamlScalarNode)?.Value;
                    var version = (data[versionKey] as YamlScalarNode)?.Value;
                    var context = (data[contextKey] as YamlScalarNode)?.Value;

                    // All four parts must be present and non-empty; a document missing any of them
                    // is not stored.
                    if (!string.IsNullOrEmpty(name)
                        && !string.IsNullOrEmpty(stream)
                        && !string.IsNullOrEmpty(version)
                        && !string.IsNullOrEmpty(context))
                    {
                        // Example: name "foo", stream "1", version "20", context "c1" give the
                        // label "foo:1:20:c1".
                        var label = name + ':' + stream + ':' + version + ':' + context;
                        command.Parameters[0].Value = label;
                        command.Parameters[1].Value = bytes;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                // just skip entries with missing values
            }
        }

        this.WriteConfigValue("modules_checksum", checksum);
        transaction.Commit();

        // Lazily yields each YAML document with the Brotli-compressed UTF-8 text it was parsed
        // from, reusing one buffer, reader and stream across documents.
        static IEnumerable<(YamlDocument Document, byte[] CompressedBytes)> SplitYamlDocuments(TextReader reader)
        {
            var sb = new StringBuilder();
            // Lines are rewritten with "\n" endings, so the stored bytes use that line ending
            // whatever the input used.
            var writer = new StringWriter(sb) { NewLine = "\n" };
            var sbReader = new StringBuilderReader(sb);
            var stream = new YamlStream();

            while (reader.ReadLine() is { } line)
            {
                // A "---" line closes the buffered document; a "---" at the very start has nothing
                // buffered and only opens the first document.
                if (line == "---" && sb.Length > 0)
                {
                    stream.Load(sbReader);

                    // The bytes are compressed before yielding, so the caller gets a separate
                    // array and the buffer can be cleared when iteration resumes.
                    yield return (stream.Documents[0], CompressBytes(sb));

                    sbReader.Reset();
                    sb.Clear();
                }

                // The separator line is written after the clear, so it becomes the first line of
                // the next document's text and of its stored bytes.
                writer.WriteLine(line);
            }

            // Handles the last document, which has no following separator.
            if (sb.Length > 0)
            {
                stream.Load(sbReader);

                // The count check skips a trailing buffer that parses to no document, for example
                // one holding only whitespace.
                if (stream.Documents.Count > 0)
                    yield return (stream.Documents[0], CompressBytes(sb));
            }

            // Encodes the builder's chunks straight into a pooled buffer without building a
            // string, compresses them into a second pooled buffer, and copies out exactly the
            // compressed length.
            static byte[] CompressBytes(StringBuilder sb)
            {
                // The rented array may be longer than requested, so only the first writtenBytes
                // bytes are ever read.
                var utf8Bytes = ArrayPool<byte>.Shared.Rent(PrivobexLib.UTF8Encoding.GetMaxByteCount(sb.Length));
                var writtenBytes = 0;
                foreach (var chunk in sb.GetChunks())
                {
                    writtenBytes += PrivobexLib.UTF8Encoding.GetBytes(chunk.Span, utf8Bytes.AsSpan(writtenBytes));
                }

                var maxCompressedSize = BrotliEncoder.GetMaxCompressedLength(writtenBytes);
                var compressedBytes = ArrayPool<byte>.Shared.Rent(maxCompressedSize);
                BrotliEncoder.TryCompress(utf8Bytes.AsSpan(0, writtenBytes), compressedBytes, out var bytesWritten);
                // The copy is needed because the pooled arrays are returned below and may be
                // reused by other callers.
                var result = compressedBytes.AsSpan(0, bytesWritten).ToArray();

                ArrayPool<byte>.Shared.Return(compressedBytes);
                ArrayPool<byte>.Shared.Return(utf8Bytes);
                return result;
            }
        }
    }

    /// <summary>
    /// The index name picks the config key, e.g. "primary" reads "primary_checksum"; a missing key
    /// or a different value means an update is needed, and letter case is ignored.
    /// </summary>
    public bool IsUpdateNeeded(string index, string checksum)
    {
        return !this.Config.TryGetValue(index + "_checksum", out var currentChecksum) || !string.Equals(currentChecksum, checksum, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts distinct names, so several versions or architectures of one package count once.
    /// </summary>
    public long GetPackageCount()
    {
        using var command = new SQLiteCommand("SELECT COUNT(DISTINCT \"Package_Name\") FROM \"Packages\";", this.Connection);
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// Nothing runs until enumeration starts; the command is disposed when enumeration ends or the
    /// enumerator is disposed.
    /// </summary>
    public IEnumerable<IndexedRpmConnectorPackage> GetPackages()
    {
        using var command = new SQLiteCommand("SELECT * FROM \"Packages\";", this.Connection);

        foreach (var p in ReadPackages(command))
            yield return p;
    }

    public IEnumerable<IndexedRpmConnectorPackage> GetPackages(string name)
    {
        using var command = new SQLiteCommand("SELECT * FROM \"Packages\" WHERE \"Package_Name\" = @Package_Name;", this.Connection);
        command.Parameters.AddWithValue("@Package_Name", name);

        foreach (var p in ReadPackages(command))
            yield return p;
    }

    /// <summary>
    /// The version is normalized exactly as on insert so that equivalent spellings match the stored
    /// text.
    /// </summary>
    public IEnumerable<IndexedRpmConnectorPackage> GetPackages(string name, string version)
    {
        using var command = new SQLiteCommand("SELECT * FROM \"Packages\" WHERE \"Package_Name\" = @Package_Name AND \"Package_Version\" = @Package_Version;", this.Connection);
        command.Parameters.AddWithValue("@Package_Name", name);
        command.Parameters.AddWithValue("@Package_Version", FullRpmVersion.Parse(version).ToUniqueString());

        foreach (var p in ReadPackages(command))
            yield return p;
    }

    /// <summary>
    /// Yields the default value when no row matches or when the matching row has no primary data.
    /// </summary>
    public IndexedRpmConnectorPackage GetPackage(string name, string version, string arch)
    {
        using var command = new SQLiteCommand("SELECT * FROM \"Packages\" WHERE \"Package_Name\" = @Package_Name AND \"Package_Version\" = @Package_Version AND \"Architecture_Name\" = @Architecture_Name;", this.Connection);
        command.Parameters.AddWithValue("@Package_Name", name);
        command.Parameters.AddWithValue("@Package_Version", FullRpmVersion.Parse(version).ToUniqueString());
        command.Parameters.AddWithValue("@Architecture_Name", arch);

        return ReadPackages(command).FirstOrDefault();
    }

    /// <summary>
    /// Column 0 is the label and column 1 the compressed YAML bytes written by UpdateModules.
    /// </summary>
    public IEnumerable<IndexedRpmModule> GetModules()
    {
        using var command = new SQLiteCommand("SELECT * FROM \"Modules\";", this.Connection);
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            yield return new IndexedRpmModule(reader.GetString(0), (byte[])reader.GetValue(1));
        }
    }

    /// <summary>
    /// Limits by distinct names, then reduces each name group to the entries MaxByGroup picks by
    /// Version, so the result can hold more than one entry per name but covers at most maxResults
    /// names.
    /// </summary>
    public IEnumerable<IndexedRpmConnectorPackage> SearchPackages(string searchTerm, int maxResults)
    {
        using var command = this.CreateSearchPackagesCommand(searchTerm, maxResults);

        foreach (var p in ReadPackages(command)
            .GroupBy(p => p.Name)
            .SelectMany(g => g.MaxByGroup(p => p.Version)))
        {
            yield return p;
        }
    }

    /// <summary>
    /// Column indexes follow the column order of the "Packages" table in InitializeScript.
    /// </summary>
    private static IEnumerable<IndexedRpmConnectorPackage> ReadPackages(SQLiteCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows without primary data, created only by the other or filelists updates, are not
            // returned.
            if (reader.IsDBNull(4))
                continue;

            yield return new IndexedRpmConnectorPackage(
                reader.GetString(0),
                PackageVersion<FullRpmVersion>.Parse(reader.GetString(1)),
                reader.GetString(2),
                reader.GetString(3),
                (byte[])reader.GetValue(4),
                !reader.IsDBNull(5) ? (byte[])reader.GetValue(5) : null,
                !reader.IsDBNull(6) ? (byte[])reader.GetValue(6) : null
            );
        }
    }

    /// <summary>
    /// A null, empty or whitespace term lists the first maxResults names alphabetically; otherwise
    /// the term is wrapped in % for a substring LIKE match, where % or _ typed in the term also act
    /// as wildcards.
    /// </summary>
    private SQLiteCommand CreateSearchPackagesCommand(string? searchTerm, int maxResults)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            var command = new SQLiteCommand(Scripts.SelectAllPackages, this.Connection);
            command.Parameters.AddWithValue("@Max_Count", maxResults);
            return command;
        }
        else
        {
            var command = new SQLiteCommand(Scripts.SearchAllPackages, this.Connection);
            command.Parameters.AddWithValue("@SearchTerm_Text", "%" + searchTerm + "%");
            command.Parameters.AddWithValue("@Max_Count", maxResults);
            return command;
        }
    }

    /// <summary>
    /// Returns the UTF-8 bytes of the reader's current element including its own tags, advancing
    /// the reader past it.
    /// </summary>
    private static byte[] CopyElement(XmlReader reader)
    {
        var text = reader.ReadOuterXml();
        return PrivobexLib.UTF8Encoding.GetBytes(text);
    }

    /// <summary>
    /// Entry point the cached-index machinery calls to wrap an already opened connection and its
    /// loaded config.
    /// </summary>
    static RpmConnectorIndex ICachedIndexFile<RpmConnectorIndex, RpmConnector>.Attach(SQLiteConnection connection, Dictionary<string, string> config, RpmConnector connector) => new(connection, connector, config);

    /// <summary>
    /// Creates both tables for a new file; the composite primary key on "Packages" is the conflict
    /// target the upsert scripts rely on.
    /// </summary>
    static string ICachedIndexFile<RpmConnectorIndex, RpmConnector>.InitializeScript => """
        CREATE TABLE "Packages"
        (
            "Package_Name" TEXT NOT NULL,
            "Package_Version" TEXT NOT NULL,
            "Architecture_Name" TEXT NOT NULL,
            "Location_Text" TEXT,
            "Primary_Bytes" BLOB,
        	"Other_Bytes" BLOB,
        	"FileList_Bytes" BLOB,

            CONSTRAINT "PK__Packages"
                PRIMARY KEY ("Package_Name", "Package_Version", "Architecture_Name")
        );

        CREATE TABLE "Modules"
        (
            "Modularity_Label" TEXT NOT NULL,
            "ModuleMd_Bytes" BLOB,

            CONSTRAINT "PK__Modules"
                PRIMARY KEY ("Modularity_Label")
        );
        """;
    /// <summary>
    /// SQL texts used by the update and search methods.
    /// </summary>
    private static class Scripts
    {
        public const string CreateModulesTableScript = """
            CREATE TABLE "Modules"
            (
                "Modularity_Label" TEXT NOT NULL,
                "ModuleMd_Bytes" BLOB,

                CONSTRAINT "PK__Modules"
                    PRIMARY KEY ("Modularity_Label")
            );
            """;

        /// <summary>
        /// Inserts a new package row or, for an existing name, version and architecture, replaces
        /// only the primary blob and location, leaving the other two blobs untouched.
        /// </summary>
        public const string InsertPackagePrimaryScript = """
            INSERT INTO "Packages"
            (
                "Package_Name",
                "Package_Version",
                "Architecture_Name",
                "Primary_Bytes",
                "Location_Text"
            )
            VALUES
            (
                @Package_Name,
                @Package_Version,
                @Architecture_Name,
                @Primary_Bytes,
                @Location_Text
            )
            ON CONFLICT DO UPDATE SET "Primary_Bytes" = @Primary_Bytes,
                                      "Location_Text" = @Location_Text;
            """;

        public const string InsertPackageOtherScript = """
            INSERT INTO "Packages"
            (
                "Package_Name",
                "Package_Version",
                "Architecture_Name",
                "Other_Bytes"
            )
            VALUES
            (
                @Package_Name,
                @Package_Version,
                @Architecture_Name,
                @Other_Bytes
            )
            ON CONFLICT DO UPDATE SET "Other_Bytes" = @Other_Bytes;
            """;

        public const string InsertPackageFileListScript = """
            INSERT INTO "Packages"
            (
                "Package_Name",
                "Package_Version",
                "Architecture_Name",
                "FileList_Bytes"
            )
            VALUES
            (
                @Package_Name,
                @Package_Version,
                @Architecture_Name,
                @FileList_Bytes
            )
            ON CONFLICT DO UPDATE SET "FileList_Bytes" = @FileList_Bytes;
            """;

        public const string InsertModuleScript = """
            INSERT INTO "Modules"
            (
                "Modularity_Label",
                "ModuleMd_Bytes"
            )
            VALUES
            (
                @Modularity_Label,
                @ModuleMd_Bytes
            )
            ON CONFLICT DO UPDATE SET "ModuleMd_Bytes" = @ModuleMd_Bytes;
            """;

        /// <summary>
        /// The LIMIT applies to the ordered distinct names in the subquery, so every version and
        /// architecture row of each selected name is returned.
        /// </summary>
        public const string SelectAllPackages = """
            SELECT *
              FROM "Packages"
             WHERE "Package_Name" IN (SELECT DISTINCT "Package_Name"
                                        FROM "Packages"
                                       ORDER BY "Package_Name"
                                       LIMIT @Max_Count);
            """;

        /// <summary>
        /// Same as SelectAllPackages, but only names matching the LIKE pattern are considered
        /// before the limit is applied.
        /// </summary>
        public const string SearchAllPackages = """
            SELECT *
              FROM "Packages"
             WHERE "Package_Name" IN (SELECT DISTINCT "Package_Name"
                                        FROM "Packages"
                                       WHERE "Package_Name" LIKE @SearchTerm_Text
                                       ORDER BY "Package_Name"
                                       LIMIT @Max_Count);
            """;
    }
}
