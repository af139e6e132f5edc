using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Text.Json;

namespace Privobex.ProGet.Feeds.Conda;

/// <summary>
/// Local copy of a conda channel: its channeldata.json (one row per package, with the latest
/// version's descriptive fields) and the repodata.json of each subdir (one row per package file),
/// with when each was fetched and last modified upstream.
/// </summary>
internal sealed class IndexedCondaRepository : CachedIndexFile, ICachedIndexFile<IndexedCondaRepository, CondaConnector>
{
    private const string ChannelIndexName = "channeldata.json";

    private IndexedCondaRepository(SQLiteConnection connection, CondaConnector connector, Dictionary<string, string> config)
        : base(connection, config, connector)
    {
    }

    static int ICachedIndexFile<IndexedCondaRepository, CondaConnector>.CurrentSchemaVersion => 1;

    /// <summary>
    /// Stored as UTC ticks in invariant form by SetLastFetchDate; absent means never fetched.
    /// </summary>
    public DateTime? LastFetchDate => this.Config.TryGetValue("last_fetch", out var s) ? new DateTime(long.Parse(s, CultureInfo.InvariantCulture), DateTimeKind.Utc) : null;
    /// <summary>
    /// The upstream modification time of the channel data.
    /// </summary>
    public DateTime? LastModifiedDate => this.ChannelFetchInfo?.Modified;
    /// <summary>
    /// Fetch info is read from the database on every access, and names match case-insensitively.
    /// </summary>
    public CondaIndexFetchInfo? ChannelFetchInfo => this.GetFetchInfo().GetValueOrDefault(ChannelIndexName);
    /// <summary>
    /// Fetch information of each subdir whose repodata has been indexed.
    /// </summary>
    public IReadOnlyDictionary<string, CondaIndexFetchInfo> RepoFetchInfo => this.GetFetchInfo().Where(p => p.Key != ChannelIndexName).ToDictionary();

    public void SetLastFetchDate() => this.WriteConfigValue("last_fetch", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The subdirs listed by the channel data last indexed.
    /// </summary>
    public IReadOnlyCollection<string> GetSubdirs() => this.Config.TryGetValue("subdirs", out var s) ? s.Split(',', StringSplitOptions.RemoveEmptyEntries) : [];

    /// <summary>
    /// Takes the index's update lock; false when another update holds it.
    /// </summary>
    public bool BeginChannelDataUpdate() => this.RequestExclusiveLock("Updating channel data");

    /// <summary>
    /// Takes the update lock unless this index already holds it.
    /// </summary>
    public void BeginRepoDataUpdate(string subdir)
    {
        // An update that already holds the lock reuses it, so several subdirs can be indexed under
        // one lock. Unlike BeginChannelDataUpdate, a refusal throws.
        if (!this.LockTaken && !this.RequestExclusiveLock($"Updating {subdir} directory"))
            throw new InvalidOperationException("The index is being updated by another process.");
    }

    /// <summary>
    /// Replaces the channel rows with the packages of a channeldata.json document and returns its
    /// subdirs.
    /// </summary>
    public IReadOnlyCollection<string> UpdateChannelIndex(Stream stream, DateTime modified, CancellationToken cancellationToken)
    {
        // The whole document is parsed before the transaction opens, so malformed JSON leaves the
        // stored rows untouched.
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;
        var subdirs = root.TryGetProperty("subdirs", out var s) && s.ValueKind == JsonValueKind.Array
            ? s.EnumerateArray().Select(e => e.GetString()).OfType<string>().ToList()
            : [];

        // The delete, the inserts and the fetch info share one transaction. A cancellation or
        // exception disposes it uncommitted, which rolls back and keeps the previous rows.
        using var transaction = this.Connection.BeginTransaction();
        using (var delete = new SQLiteCommand("""DELETE FROM "Channel";""", this.Connection, transaction))
            delete.ExecuteNonQuery();

        if (root.TryGetProperty("packages", out var packages) && packages.ValueKind == JsonValueKind.Object)
        {
            using var insert = new SQLiteCommand(Scripts.InsertChannel, this.Connection, transaction);
            foreach (var p in packages.EnumerateObject())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var e = p.Value;
                // Only a literal true sets a flag; false, a missing key or another value leaves it
                // clear.
                var flags = ChannelFlags.None;
                foreach (var (name, flag) in ChannelFlagNames)
                {
                    if (CondaPackageManifest.GetBooleanProperty(e, name) == true)
                        flags |= flag;
                }

                // The command is reused for every row, so the previous row's parameters must be
                // cleared first.
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("@Package_Name", p.Name);
                // The column is NOT NULL, so a missing version is stored as an empty string.
                insert.Parameters.AddWithValue("@Version_Text", CondaPackageManifest.GetStringProperty(e, "version") ?? string.Empty);
                insert.Parameters.AddWithValue("@Subdirs_Text", string.Join(',', CondaPackageManifest.GetStringArrayProperty(e, "subdirs")));
                insert.Parameters.AddWithValue("@Flags_Value", (int)flags);
                insert.Parameters.AddWithValue("@Summary_Text", CondaPackageManifest.GetStringProperty(e, "summary"));
                insert.Parameters.AddWithValue("@Description_Text", CondaPackageManifest.GetStringProperty(e, "description"));
                // dev_url may be one string or a list.
                insert.Parameters.AddWithValue("@DevUrl_Text", e.TryGetProperty("dev_url", out var dev) && dev.ValueKind == JsonValueKind.Array ? string.Join(',', dev.EnumerateArray().Select(d => d.ToString())) : CondaPackageManifest.GetStringProperty(e, "dev_url"));
                insert.Parameters.AddWithValue("@DocSourceUrl_Text", CondaPackageManifest.GetStringProperty(e, "doc_source_url"));
                insert.Parameters.AddWithValue("@DocUrl_Text", CondaPackageManifest.GetStringProperty(e, "doc_url"));
                insert.Parameters.AddWithValue("@Home_Text", CondaPackageManifest.GetStringProperty(e, "home"));
                insert.Parameters.AddWithValue("@IconHash_Text", CondaPackageManifest.GetStringProperty(e, "icon_hash"));
                insert.Parameters.AddWithValue("@IconUrl_Text", CondaPackageManifest.GetStringProperty(e, "icon_url"));
                // run_exports is kept as raw JSON bytes only when it is an object; anything else
                // is stored as NULL.
                insert.Parameters.Add("@RunExports_Bytes", DbType.Binary).Value = e.TryGetProperty("run_exports", out var runExports) && runExports.ValueKind == JsonValueKind.Object ? JsonSerializer.SerializeToUtf8Bytes(runExports) : DBNull.Value;
                insert.Parameters.AddWithValue("@SourceGitUrl_Text", CondaPackageManifest.GetStringProperty(e, "source_git_url"));
                insert.Parameters.AddWithValue("@SourceUrl_Text", CondaPackageManifest.GetStringProperty(e, "source_url"));
                insert.Parameters.AddWithValue("@License_Text", CondaPackageManifest.GetStringProperty(e, "license"));
                // A missing timestamp is stored as 0 because the column is NOT NULL.
                insert.Parameters.AddWithValue("@Timestamp_Value", CondaPackageManifest.GetInt64Property(e, "timestamp") ?? 0);
                insert.ExecuteNonQuery();
            }
        }

        this.WriteFetchInfo(ChannelIndexName, modified, transaction);
        this.WriteConfigValue("subdirs", string.Join(',', subdirs));
        transaction.Commit();
        return subdirs;
    }

    /// <summary>
    /// Replaces the package files of the subdir with those of a repodata.json document.
    /// </summary>
    public void UpdateRepoIndex(string subdir, Stream stream, DateTime? modified, CancellationToken cancellationToken)
    {
        // The document is parsed before the transaction, so a parse failure changes nothing.
        using var doc = JsonDocument.Parse(stream);

        using var transaction = this.Connection.BeginTransaction();
        // Only this subdir's rows are replaced; other subdirs keep theirs.
        using (var delete = new SQLiteCommand("""DELETE FROM "Packages" WHERE "Subdir_Name" = @Subdir_Name;""", this.Connection, transaction))
        {
            delete.Parameters.AddWithValue("@Subdir_Name", subdir);
            delete.ExecuteNonQuery();
        }

        using (var insert = new SQLiteCommand(Scripts.InsertPackage, this.Connection, transaction))
        {
            // Both archive kinds go into the same table, keyed by subdir and file name. The format
            // column records which list a row came from.
            foreach (var (property, format) in new[] { ("packages", CondaArchiveFormat.TarBz2), ("packages.conda", CondaArchiveFormat.Conda) })
            {
                if (!doc.RootElement.TryGetProperty(property, out var files) || files.ValueKind != JsonValueKind.Object)
                    continue;

                foreach (var file in files.EnumerateObject())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var e = file.Value;
                    var name = CondaPackageManifest.GetStringProperty(e, "name");
                    var version = CondaPackageManifest.GetStringProperty(e, "version");
                    var build = CondaPackageManifest.GetStringProperty(e, "build");
                    // Entries that cannot be addressed are skipped.
                    if (name is null || version is null || build is null)
                        continue;

                    insert.Parameters.Clear();
                    insert.Parameters.AddWithValue("@Subdir_Name", subdir);
                    insert.Parameters.AddWithValue("@File_Name", file.Name);
                    insert.Parameters.AddWithValue("@Package_Name", name);
                    insert.Parameters.AddWithValue("@Version_Text", version);
                    insert.Parameters.AddWithValue("@Build_Text", build);
                    insert.Parameters.AddWithValue("@Format_Value", (int)format);
                    insert.Parameters.AddWithValue("@Build_Number", CondaPackageManifest.GetInt64Property(e, "build_number") ?? 0);
                    insert.Parameters.AddWithValue("@License_Text", CondaPackageManifest.GetStringProperty(e, "license"));
                    // Missing or empty hashes are stored as NULL. Text that is not hex makes
                    // FromHexString throw, which aborts and rolls back the whole subdir update.
                    insert.Parameters.Add("@MD5_Bytes", DbType.Binary).Value = HexOrNull(CondaPackageManifest.GetStringProperty(e, "md5"));
                    insert.Parameters.Add("@SHA256_Bytes", DbType.Binary).Value = HexOrNull(CondaPackageManifest.GetStringProperty(e, "sha256"));
                    // Missing size and timestamp become 0 to satisfy the NOT NULL columns.
                    insert.Parameters.AddWithValue("@Package_Size", CondaPackageManifest.GetInt64Property(e, "size") ?? 0);
                    insert.Parameters.AddWithValue("@Timestamp_Value", CondaPackageManifest.GetInt64Property(e, "timestamp") ?? 0);
                    // depends and constrains are kept as raw JSON arrays, or NULL when absent or
                    // not an array.
                    insert.Parameters.Add("@Depends_Bytes", DbType.Binary).Value = JsonArrayOrNull(e, "depends");
                    insert.Parameters.Add("@Constrains_Bytes", DbType.Binary).Value = JsonArrayOrNull(e, "constrains");
                    insert.ExecuteNonQuery();
                }
            }
        }

        // A null modified time is stored as NULL and read back as null.
        this.WriteFetchInfo(subdir, modified, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// The files of the latest version of each package (the version the channel data names), at
    /// most <paramref name="maxCount"/>.
    /// </summary>
    public IEnumerable<ICondaPackage> GetLatestPackages(int maxCount) => this.ReadPackages(""" WHERE p."Version_Text" = c."Version_Text" ORDER BY p."Package_Name" LIMIT @Max_Count""", ("@Max_Count", maxCount));

    /// <summary>
    /// Every file of the package, or of one version of it when a version is given.
    /// </summary>
    public IEnumerable<ICondaPackage> GetPackage(string name, string? version)
    {
        // An empty version is treated the same as no version.
        return string.IsNullOrEmpty(version)
            ? this.ReadPackages(""" WHERE p."Package_Name" = @Package_Name""", ("@Package_Name", name))
            : this.ReadPackages(""" WHERE p."Package_Name" = @Package_Name AND p."Version_Text" = @Version_Text""", ("@Package_Name", name), ("@Version_Text", version));
    }

    /// <summary>
    /// The latest files of packages whose name contains the query.
    /// </summary>
    public IEnumerable<ICondaPackage> SearchPackages(string query) => this.ReadPackages(""" WHERE p."Version_Text" = c."Version_Text" AND p."Package_Name" LIKE @SearchTerm_Text ORDER BY p."Package_Name" """, ("@SearchTerm_Text", "%" + query + "%"));

    public IEnumerable<CondaChannelPackageInfo> GetChannelData()
    {
        using var command = new SQLiteCommand(Scripts.SelectChannel, this.Connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            yield return new CondaChannelPackageInfo(new CondaPackageManifest(reader), reader.GetString(30).Split(',', StringSplitOptions.RemoveEmptyEntries));
    }

    public IEnumerable<KeyValuePair<CondaPackageManifest, ICondaPackage>> GetRepoData(string subdir, CondaArchiveFormat format)
    {
        // ReadPackages yields only RemoteCondaPackage, so this cast always holds.
        foreach (RemoteCondaPackage p in this.ReadPackages(""" WHERE p."Subdir_Name" = @Subdir_Name AND p."Format_Value" = @Format_Value""", ("@Subdir_Name", subdir), ("@Format_Value", (int)format)))
            yield return new(p.Manifest, p);
    }

    private IEnumerable<ICondaPackage> ReadPackages(string where, params (string Name, object? Value)[] args)
    {
        // Each where clause starts with a space and is appended directly to the select, which ends
        // without a semicolon.
        using var command = new SQLiteCommand(Scripts.SelectPackages + where + ";", this.Connection);
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value);

        var connector = (CondaConnector)this.Connector;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return new RemoteCondaPackage(
                new CondaPackageManifest(reader),
                connector,
                reader.IsDBNull(7) ? [] : (byte[])reader.GetValue(7),
                reader.IsDBNull(8) ? [] : (byte[])reader.GetValue(8),
                reader.GetInt64(9)
            );
        }
    }

    private Dictionary<string, CondaIndexFetchInfo> GetFetchInfo()
    {
        // Index names compare case-insensitively.
        var result = new Dictionary<string, CondaIndexFetchInfo>(StringComparer.OrdinalIgnoreCase);
        using var command = new SQLiteCommand("""SELECT "Index_Name", "Modified_Ticks", "Fetched_Ticks" FROM "FetchInfo";""", this.Connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result[reader.GetString(0)] = new CondaIndexFetchInfo(reader.IsDBNull(1) ? null : new DateTime(reader.GetInt64(1), DateTimeKind.Utc), new DateTime(reader.GetInt64(2), DateTimeKind.Utc));

        return result;
    }
    private void WriteFetchInfo(string indexName, DateTime? modified, SQLiteTransaction transaction)
    {
        // Upserts on Index_Name, so each index keeps a single fetch-info row.
        using var command = new SQLiteCommand("""INSERT INTO "FetchInfo" ("Index_Name", "Modified_Ticks", "Fetched_Ticks") VALUES (@Index_Name, @Modified_Ticks, @Fetched_Ticks) ON CONFLICT DO UPDATE SET "Modified_Ticks" = @Modified_Ticks, "Fetched_Ticks" = @Fetched_Ticks;""", this.Connection, transaction);
        command.Parameters.AddWithValue("@Index_Name", indexName);
        command.Parameters.AddWithValue("@Modified_Ticks", modified?.Ticks);
        command.Parameters.AddWithValue("@Fetched_Ticks", DateTime.UtcNow.Ticks);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Empty or missing text becomes NULL; invalid hex throws FormatException.
    /// </summary>
    private static object HexOrNull(string? hex) => string.IsNullOrEmpty(hex) ? DBNull.Value : Convert.FromHexString(hex);
    private static object JsonArrayOrNull(JsonElement e, string name) => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? JsonSerializer.SerializeToUtf8Bytes(a) : DBNull.Value;

    /// <summary>
    /// The keys of a channeldata.json package entry that map to flag bits.
    /// </summary>
    private static readonly (string Name, ChannelFlags Flag)[] ChannelFlagNames =
    [
        ("activate.d", ChannelFlags.ActivateD),
        ("deactivate.d", ChannelFlags.DeactivateD),
        ("binary_prefix", ChannelFlags.BinaryPrefix),
        ("text_prefix", ChannelFlags.TextPrefix),
        ("pre_link", ChannelFlags.PreLink),
        ("post_link", ChannelFlags.PostLink),
        ("pre_unlink", ChannelFlags.PreUnlink)
    ];

    static IndexedCondaRepository ICachedIndexFile<IndexedCondaRepository, CondaConnector>.Attach(SQLiteConnection connection, Dictionary<string, string> config, CondaConnector connector) => new(connection, connector, config);

    static string ICachedIndexFile<IndexedCondaRepository, CondaConnector>.InitializeScript => """
        CREATE TABLE "FetchInfo"
        (
            "Index_Name" TEXT NOT NULL PRIMARY KEY,
            "Modified_Ticks" INTEGER,
            "Fetched_Ticks" INTEGER NOT NULL
        );

        CREATE TABLE "Channel"
        (
            "Package_Name" TEXT NOT NULL PRIMARY KEY,
            "Version_Text" TEXT NOT NULL,
            "Subdirs_Text" TEXT NOT NULL,
            "Flags_Value" INTEGER NOT NULL,
            "Summary_Text" TEXT,
            "Description_Text" TEXT,
            "DevUrl_Text" TEXT,
            "DocSourceUrl_Text" TEXT,
            "DocUrl_Text" TEXT,
            "Home_Text" TEXT,
            "IconHash_Text" TEXT,
            "IconUrl_Text" TEXT,
            "RunExports_Bytes" BLOB,
            "SourceGitUrl_Text" TEXT,
            "SourceUrl_Text" TEXT,
            "License_Text" TEXT,
            "Timestamp_Value" INTEGER NOT NULL
        );

        CREATE TABLE "Packages"
        (
            "Subdir_Name" TEXT NOT NULL,
            "File_Name" TEXT NOT NULL,
            "Package_Name" TEXT NOT NULL,
            "Version_Text" TEXT NOT NULL,
            "Build_Text" TEXT NOT NULL,
            "Format_Value" INTEGER NOT NULL,
            "Build_Number" INTEGER NOT NULL,
            "License_Text" TEXT,
            "MD5_Bytes" BLOB,
            "SHA256_Bytes" BLOB,
            "Package_Size" INTEGER NOT NULL,
            "Timestamp_Value" INTEGER NOT NULL,
            "Depends_Bytes" BLOB,
            "Constrains_Bytes" BLOB,

            CONSTRAINT "PK__Packages"
                PRIMARY KEY ("Subdir_Name", "File_Name")
        );

        CREATE INDEX "IX__Packages__Package_Name" ON "Packages" ("Package_Name");
        """;

    private static class Scripts
    {
        // The column positions are those CondaPackageManifest's reader constructor expects;
        // positions 7-9 are the hashes and size read here, and positions neither reads are NULL.
        public const string SelectPackages = """
            SELECT p."Package_Name", p."Subdir_Name", p."Version_Text", p."Build_Text", p."Format_Value", p."Build_Number", p."License_Text",
                   p."MD5_Bytes", p."SHA256_Bytes", p."Package_Size", NULL, p."Timestamp_Value", p."Depends_Bytes",
                   NULL, NULL, NULL, c."Summary_Text", NULL, p."Constrains_Bytes",
                   COALESCE(c."Flags_Value", 0), c."Description_Text", c."DevUrl_Text", c."DocSourceUrl_Text", c."DocUrl_Text", c."Home_Text", c."IconHash_Text", c."IconUrl_Text", c."RunExports_Bytes", c."SourceGitUrl_Text", c."SourceUrl_Text"
              FROM "Packages" p
                   LEFT JOIN "Channel" c ON c."Package_Name" = p."Package_Name"
            """;

        /// <summary>
        /// Channel rows in the same column positions, with no file of their own: empty subdir and
        /// build, build number 0; column 30 holds the subdirs.
        /// </summary>
        public const string SelectChannel = """
            SELECT c."Package_Name", '', c."Version_Text", '', 0, 0, c."License_Text",
                   NULL, NULL, 0, NULL, c."Timestamp_Value", NULL,
                   NULL, NULL, NULL, c."Summary_Text", NULL, NULL,
                   c."Flags_Value", c."Description_Text", c."DevUrl_Text", c."DocSourceUrl_Text", c."DocUrl_Text", c."Home_Text", c."IconHash_Text", c."IconUrl_Text", c."RunExports_Bytes", c."SourceGitUrl_Text", c."SourceUrl_Text",
                   c."Subdirs_Text"
              FROM "Channel" c;
            """;

        /// <summary>
        /// Package_Name is the primary key, and the table is emptied before these inserts, so a
        /// name appears at most once.
        /// </summary>
        public const string InsertChannel = """
            INSERT INTO "Channel" ("Package_Name", "Version_Text", "Subdirs_Text", "Flags_Value", "Summary_Text", "Description_Text", "DevUrl_Text", "DocSourceUrl_Text", "DocUrl_Text", "Home_Text", "IconHash_Text", "IconUrl_Text", "RunExports_Bytes", "SourceGitUrl_Text", "SourceUrl_Text", "License_Text", "Timestamp_Value")
            VALUES (@Package_Name, @Version_Text, @Subdirs_Text, @Flags_Value, @Summary_Text, @Description_Text, @DevUrl_Text, @DocSourceUrl_Text, @DocUrl_Text, @Home_Text, @IconHash_Text, @IconUrl_Text, @RunExports_Bytes, @SourceGitUrl_Text, @SourceUrl_Text, @License_Text, @Timestamp_Value);
            """;

        /// <summary>
        /// A file name seen again within a subdir overwrites the earlier row, so the last
        /// occurrence wins.
        /// </summary>
        public const string InsertPackage = """
            INSERT INTO "Packages" ("Subdir_Name", "File_Name", "Package_Name", "Version_Text", "Build_Text", "Format_Value", "Build_Number", "License_Text", "MD5_Bytes", "SHA256_Bytes", "Package_Size", "Timestamp_Value", "Depends_Bytes", "Constrains_Bytes")
            VALUES (@Subdir_Name, @File_Name, @Package_Name, @Version_Text, @Build_Text, @Format_Value, @Build_Number, @License_Text, @MD5_Bytes, @SHA256_Bytes, @Package_Size, @Timestamp_Value, @Depends_Bytes, @Constrains_Bytes)
            ON CONFLICT DO UPDATE SET "Package_Name" = @Package_Name, "Version_Text" = @Version_Text, "Build_Text" = @Build_Text, "Format_Value" = @Format_Value, "Build_Number" = @Build_Number, "License_Text" = @License_Text, "MD5_Bytes" = @MD5_Bytes, "SHA256_Bytes" = @SHA256_Bytes, "Package_Size" = @Package_Size, "Timestamp_Value" = @Timestamp_Value, "Depends_Bytes" = @Depends_Bytes, "Constrains_Bytes" = @Constrains_Bytes;
            """;
    }
}
