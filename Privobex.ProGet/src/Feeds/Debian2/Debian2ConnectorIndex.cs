using System.Data;
using System.Data.SQLite;

namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// Local copy of a Debian connector's Packages indexes, one per component and architecture, each
/// kept with the hash the remote Release file gave for it. Stanzas are stored without their Filename
/// line, which the feed writes itself so clients download through it.
/// </summary>
internal sealed class Debian2ConnectorIndex : CachedIndexFile, ICachedIndexFile<Debian2ConnectorIndex, Debian2Connector>
{
    private static ReadOnlySpan<byte> FilenameField => "Filename:"u8;

    private Debian2ConnectorIndex(SQLiteConnection connection, Debian2Connector connector, Dictionary<string, string> config)
        : base(connection, config, connector)
    {
    }

    static int ICachedIndexFile<Debian2ConnectorIndex, Debian2Connector>.CurrentSchemaVersion => 1;

    /// <summary>
    /// Replaces the stored stanzas of a component and architecture when the hash differs from the
    /// stored one; returns whether anything changed. The stanzas are only fetched when needed.
    /// </summary>
    public async Task<bool> UpdateIndexAsync(string component, string architecture, byte[] hash, Func<IAsyncEnumerable<ReadOnlyMemory<byte>>> getStanzas)
    {
        using (var command = new SQLiteCommand("""SELECT "Index_Hash" FROM "PackageIndexes" WHERE "Component_Name" = @Component_Name AND "Architecture_Name" = @Architecture_Name;""", this.Connection))
        {
            command.Parameters.AddWithValue("@Component_Name", component);
            command.Parameters.AddWithValue("@Architecture_Name", architecture);
            if (command.ExecuteScalar() is byte[] storedHash && storedHash.AsSpan().SequenceEqual(hash))
                return false;
        }

        using var transaction = this.Connection.BeginTransaction();
        using (var delete = new SQLiteCommand("""DELETE FROM "Packages" WHERE "Component_Name" = @Component_Name AND "Architecture_Name" = @Architecture_Name;""", this.Connection, transaction))
        {
            delete.Parameters.AddWithValue("@Component_Name", component);
            delete.Parameters.AddWithValue("@Architecture_Name", architecture);
            delete.ExecuteNonQuery();
        }

        long count = 0;
        using (var insert = new SQLiteCommand(Scripts.InsertPackage, this.Connection, transaction))
        {
            insert.Parameters.AddWithValue("@Component_Name", component);
            insert.Parameters.AddWithValue("@Architecture_Name", architecture);
            insert.Parameters.Add("@Package_Name", DbType.String);
            insert.Parameters.Add("@Package_Version", DbType.String);
            insert.Parameters.Add("@Filename_Text", DbType.String);
            insert.Parameters.Add("@Control_Bytes", DbType.Binary);

            await foreach (var stanza in getStanzas().ConfigureAwait(false))
            {
                // Stanzas without a name, version or file cannot be served and are skipped.
                if (!DebianControlHelper.TryFindField(stanza.Span, DebianControlHelper.PackageField, out var name)
                    || !DebianControlHelper.TryFindField(stanza.Span, DebianControlHelper.VersionField, out var version)
                    || !DebianControlHelper.TryFindField(stanza.Span, FilenameField, out var fileName))
                {
                    continue;
                }

                insert.Parameters[2].Value = name;
                insert.Parameters[3].Value = version;
                insert.Parameters[4].Value = fileName;
                insert.Parameters[5].Value = WithoutFilename(stanza.Span);
                insert.ExecuteNonQuery();
                count++;
            }
        }

        using (var command = new SQLiteCommand(Scripts.SetPackageIndex, this.Connection, transaction))
        {
            command.Parameters.AddWithValue("@Component_Name", component);
            command.Parameters.AddWithValue("@Architecture_Name", architecture);
            command.Parameters.AddWithValue("@Index_Hash", hash);
            command.Parameters.AddWithValue("@Package_Count", count);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return true;
    }

    public IEnumerable<PackageIndexState> GetStates()
    {
        using var command = new SQLiteCommand("""SELECT "Component_Name", "Architecture_Name", "Index_Hash", "Package_Count" FROM "PackageIndexes";""", this.Connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            yield return new PackageIndexState(reader.GetString(0), reader.GetString(1), (byte[])reader.GetValue(2), reader.GetInt64(3));
    }

    public IEnumerable<IndexedPackageStanza> GetIndex(string component, string architecture)
    {
        using var command = new SQLiteCommand("""SELECT "Package_Name", "Package_Version", "Control_Bytes" FROM "Packages" WHERE "Component_Name" = @Component_Name AND "Architecture_Name" = @Architecture_Name;""", this.Connection);
        command.Parameters.AddWithValue("@Component_Name", component);
        command.Parameters.AddWithValue("@Architecture_Name", architecture);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            yield return new IndexedPackageStanza(reader.GetString(0), reader.GetString(1), (byte[])reader.GetValue(2));
    }

    public IndexedDebianConnectorPackage? GetPackageFile(string component, string architecture, string name, string version)
    {
        using var command = new SQLiteCommand(Scripts.SelectPackages + """ WHERE "Component_Name" = @Component_Name AND "Architecture_Name" = @Architecture_Name AND "Package_Name" = @Package_Name AND "Package_Version" = @Package_Version;""", this.Connection);
        command.Parameters.AddWithValue("@Component_Name", component);
        command.Parameters.AddWithValue("@Architecture_Name", architecture);
        command.Parameters.AddWithValue("@Package_Name", name);
        command.Parameters.AddWithValue("@Package_Version", version);
        return ReadPackages(command).FirstOrDefault();
    }

    public IEnumerable<IndexedDebianConnectorPackage> GetPackage(string name)
    {
        using var command = new SQLiteCommand(Scripts.SelectPackages + """ WHERE "Package_Name" = @Package_Name;""", this.Connection);
        command.Parameters.AddWithValue("@Package_Name", name);
        foreach (var p in ReadPackages(command))
            yield return p;
    }

    /// <summary>
    /// A null count lists every package.
    /// </summary>
    public IEnumerable<IndexedDebianConnectorPackage> ListPackages(int? maxCount)
    {
        using var command = new SQLiteCommand(Scripts.SelectPackages + """ ORDER BY "Package_Name" LIMIT @Max_Count;""", this.Connection);
        command.Parameters.AddWithValue("@Max_Count", maxCount ?? -1);
        foreach (var p in ReadPackages(command))
            yield return p;
    }

    /// <summary>
    /// Packages whose name contains the query; a null count returns every match.
    /// </summary>
    public IEnumerable<IndexedDebianConnectorPackage> SearchPackages(string query, int? maxCount)
    {
        using var command = new SQLiteCommand(Scripts.SelectPackages + """ WHERE "Package_Name" LIKE @SearchTerm_Text ORDER BY "Package_Name" LIMIT @Max_Count;""", this.Connection);
        command.Parameters.AddWithValue("@SearchTerm_Text", "%" + query + "%");
        command.Parameters.AddWithValue("@Max_Count", maxCount ?? -1);
        foreach (var p in ReadPackages(command))
            yield return p;
    }

    /// <summary>
    /// Gives back the space left by replaced indexes.
    /// </summary>
    public void Vacuum()
    {
        using var command = new SQLiteCommand("VACUUM;", this.Connection);
        command.ExecuteNonQuery();
    }

    private static IEnumerable<IndexedDebianConnectorPackage> ReadPackages(SQLiteCommand command)
    {
        using var reader = command.ExecuteReader();
        while (reader.Read())
            yield return new IndexedDebianConnectorPackage(reader.GetString(0), reader.GetString(1), (byte[])reader.GetValue(2), reader.GetString(3), reader.GetString(4), reader.GetString(5));
    }

    private static byte[] WithoutFilename(ReadOnlySpan<byte> stanza)
    {
        using var output = new MemoryStream(stanza.Length);
        while (!stanza.IsEmpty)
        {
            int end = stanza.IndexOf((byte)'\n');
            var line = end >= 0 ? stanza[..(end + 1)] : stanza;
            if (!line.StartsWith(FilenameField))
                output.Write(line);

            stanza = stanza[line.Length..];
        }

        return output.ToArray();
    }

    static Debian2ConnectorIndex ICachedIndexFile<Debian2ConnectorIndex, Debian2Connector>.Attach(SQLiteConnection connection, Dictionary<string, string> config, Debian2Connector connector) => new(connection, connector, config);

    static string ICachedIndexFile<Debian2ConnectorIndex, Debian2Connector>.InitializeScript => """
        CREATE TABLE "PackageIndexes"
        (
            "Component_Name" TEXT NOT NULL,
            "Architecture_Name" TEXT NOT NULL,
            "Index_Hash" BLOB NOT NULL,
            "Package_Count" INTEGER NOT NULL,

            CONSTRAINT "PK__PackageIndexes"
                PRIMARY KEY ("Component_Name", "Architecture_Name")
        );

        CREATE TABLE "Packages"
        (
            "Component_Name" TEXT NOT NULL,
            "Architecture_Name" TEXT NOT NULL,
            "Package_Name" TEXT NOT NULL,
            "Package_Version" TEXT NOT NULL,
            "Filename_Text" TEXT NOT NULL,
            "Control_Bytes" BLOB NOT NULL,

            CONSTRAINT "PK__Packages"
                PRIMARY KEY ("Component_Name", "Architecture_Name", "Package_Name", "Package_Version")
        );

        CREATE INDEX "IX__Packages__Package_Name" ON "Packages" ("Package_Name");
        """;

    internal sealed record PackageIndexState(string Component, string Architecture, byte[] Hash, long PackageCount);

    private static class Scripts
    {
        public const string SelectPackages = """
            SELECT "Package_Name", "Package_Version", "Control_Bytes", "Component_Name", "Architecture_Name", "Filename_Text"
              FROM "Packages"
            """;

        public const string InsertPackage = """
            INSERT INTO "Packages" ("Component_Name", "Architecture_Name", "Package_Name", "Package_Version", "Filename_Text", "Control_Bytes")
            VALUES (@Component_Name, @Architecture_Name, @Package_Name, @Package_Version, @Filename_Text, @Control_Bytes)
            ON CONFLICT DO UPDATE SET "Filename_Text" = @Filename_Text, "Control_Bytes" = @Control_Bytes;
            """;

        public const string SetPackageIndex = """
            INSERT INTO "PackageIndexes" ("Component_Name", "Architecture_Name", "Index_Hash", "Package_Count")
            VALUES (@Component_Name, @Architecture_Name, @Index_Hash, @Package_Count)
            ON CONFLICT DO UPDATE SET "Index_Hash" = @Index_Hash, "Package_Count" = @Package_Count;
            """;
    }
}
