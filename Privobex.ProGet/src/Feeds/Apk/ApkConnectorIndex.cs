using System.Data;
using System.Data.SQLite;

namespace Privobex.ProGet.Feeds.Apk;

/// <summary>
/// Local SQLite copy of a connector's APKINDEX, with the ETag and Last-Modified values of the
/// download it came from. Disposing closes the file.
/// </summary>
internal sealed class ApkConnectorIndex : IDisposable
{
    private readonly SQLiteConnection connection;

    private ApkConnectorIndex(SQLiteConnection connection)
    {
        this.connection = connection;
        // Both settings are read once on open. Update keeps them in step afterwards.
        this.ETag = this.ReadSetting("ETag");
        this.LastModified = this.ReadSetting("LastModified");
    }

    public string? ETag { get; private set; }
    public string? LastModified { get; private set; }

    /// <summary>
    /// Opens the index file, creating it (and its folder) when missing.
    /// </summary>
    public static ApkConnectorIndex Open(string path, ApkConnector connector)
    {
        // The folder must exist before SQLite can create the file in it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString);
        try
        {
            connection.Open();
            using (var command = new SQLiteCommand(Scripts.Initialize, connection))
                command.ExecuteNonQuery();

            return new ApkConnectorIndex(connection);
        }
        catch
        {
            // Closes the file when opening or initializing fails, since no index object will own
            // the connection.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Replaces every stored package with the given ones and records where they came from.
    /// </summary>
    public void Update(IEnumerable<IndexedApkConnectorPackage> packages, string? etag, string? lastModified)
    {
        // The delete, the inserts and both settings share one transaction. A failure therefore
        // commits nothing and leaves the old packages with their old ETag and Last-Modified.
        using var transaction = this.connection.BeginTransaction();
        using (var delete = new SQLiteCommand("""DELETE FROM "Packages";""", this.connection, transaction))
            delete.ExecuteNonQuery();

        using (var insert = new SQLiteCommand(Scripts.InsertPackage, this.connection, transaction))
        {
            // Parameters are added once, and only their values change per row.
            insert.Parameters.Add("@Package_Name", DbType.String);
            insert.Parameters.Add("@Package_Version", DbType.String);
            insert.Parameters.Add("@Architecture_Name", DbType.String);
            insert.Parameters.Add("@PkgInfo_Bytes", DbType.Binary);

            foreach (var p in packages)
            {
                insert.Parameters[0].Value = p.Name;
                insert.Parameters[1].Value = p.Version.ToString();
                // A null architecture is stored as empty because the column is NOT NULL and part
                // of the primary key.
                insert.Parameters[2].Value = p.Arch ?? string.Empty;
                insert.Parameters[3].Value = p.PkgInfo;
                // A repeated name, version and architecture does not fail. The upsert keeps the
                // last PkgInfo seen.
                insert.ExecuteNonQuery();
            }
        }

        this.WriteSetting("ETag", etag, transaction);
        this.WriteSetting("LastModified", lastModified, transaction);
        transaction.Commit();

        // Updated only after the commit, so a failed update leaves the old values.
        this.ETag = etag;
        this.LastModified = lastModified;
    }

    public IEnumerable<IndexedApkConnectorPackage> GetPackages(string name) => this.Read(""" WHERE "Package_Name" = @Package_Name""", ("@Package_Name", name));
    public IEnumerable<IndexedApkConnectorPackage> GetPackages(string name, string version) => this.Read(""" WHERE "Package_Name" = @Package_Name AND "Package_Version" = @Package_Version""", ("@Package_Name", name), ("@Package_Version", version));
    public IndexedApkConnectorPackage? GetPackage(string name, string version, string arch) => this.Read(""" WHERE "Package_Name" = @Package_Name AND "Package_Version" = @Package_Version AND "Architecture_Name" = @Architecture_Name""", ("@Package_Name", name), ("@Package_Version", version), ("@Architecture_Name", arch)).FirstOrDefault();
    public IEnumerable<IndexedApkConnectorPackage> GetPackagesForArch(string arch) => this.Read(""" WHERE "Architecture_Name" = @Architecture_Name""", ("@Architecture_Name", arch));

    /// <summary>
    /// Finds the package downloaded as "name-version.apk"; a null architecture matches any.
    /// </summary>
    public IndexedApkConnectorPackage? GetPackageFromFileName(string? arch, string fileName)
    {
        // The file name is rebuilt from the row. For example, name "pkg" and version "1.2-r0"
        // match "pkg-1.2-r0.apk". With a null architecture, the first matching row of any
        // architecture is returned.
        return this.Read(""" WHERE ("Package_Name" || '-' || "Package_Version" || '.apk') = @File_Name AND (@Architecture_Name IS NULL OR "Architecture_Name" = @Architecture_Name)""", ("@File_Name", fileName), ("@Architecture_Name", arch)).FirstOrDefault();
    }

    /// <summary>
    /// Packages whose name contains the term, or all packages for an empty term, at most
    /// <paramref name="maxResults"/> of them.
    /// </summary>
    public IEnumerable<IndexedApkConnectorPackage> SearchPackages(string? searchTerm, int maxResults)
    {
        // A whitespace-only term counts as empty. SQLite's LIKE ignores ASCII case by default.
        return string.IsNullOrWhiteSpace(searchTerm)
            ? this.Read(""" ORDER BY "Package_Name" LIMIT @Max_Count""", ("@Max_Count", maxResults))
            : this.Read(""" WHERE "Package_Name" LIKE @SearchTerm_Text ORDER BY "Package_Name" LIMIT @Max_Count""", ("@SearchTerm_Text", "%" + searchTerm + "%"), ("@Max_Count", maxResults));
    }

    public void Dispose() => this.connection.Dispose();

    /// <summary>
    /// The where text is concatenated, while values always go through parameters. This is an
    /// iterator, so the query runs only when enumerated, and the connection must stay open until
    /// enumeration ends.
    /// </summary>
    private IEnumerable<IndexedApkConnectorPackage> Read(string where, params (string Name, object? Value)[] args)
    {
        using var command = new SQLiteCommand("""SELECT "Package_Name", "Package_Version", "Architecture_Name", "PkgInfo_Bytes" FROM "Packages" """ + where + ";", this.connection);
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value);

        using var reader = command.ExecuteReader();
        while (reader.Read())
            yield return new IndexedApkConnectorPackage(reader.GetString(0), PackageVersion<ApkVersion>.Parse(reader.GetString(1), null), reader.GetString(2), (byte[])reader.GetValue(3));
    }

    private string? ReadSetting(string key)
    {
        using var command = new SQLiteCommand("""SELECT "Value_Text" FROM "Configuration" WHERE "Key_Name" = @Key_Name;""", this.connection);
        command.Parameters.AddWithValue("@Key_Name", key);
        // A missing key or a NULL value both give null.
        return command.ExecuteScalar() as string;
    }
    private void WriteSetting(string key, string? value, SQLiteTransaction transaction)
    {
        // Upsert on the Key_Name primary key, so writing a key again replaces its value.
        using var command = new SQLiteCommand("""INSERT INTO "Configuration" ("Key_Name", "Value_Text") VALUES (@Key_Name, @Value_Text) ON CONFLICT DO UPDATE SET "Value_Text" = @Value_Text;""", this.connection, transaction);
        command.Parameters.AddWithValue("@Key_Name", key);
        command.Parameters.AddWithValue("@Value_Text", value);
        command.ExecuteNonQuery();
    }

    private static class Scripts
    {
        /// <summary>
        /// IF NOT EXISTS lets reopening an existing file keep its data.
        /// </summary>
        public const string Initialize = """
            CREATE TABLE IF NOT EXISTS "Configuration"
            (
                "Key_Name" TEXT NOT NULL PRIMARY KEY,
                "Value_Text" TEXT
            );

            CREATE TABLE IF NOT EXISTS "Packages"
            (
                "Package_Name" TEXT NOT NULL,
                "Package_Version" TEXT NOT NULL,
                "Architecture_Name" TEXT NOT NULL,
                "PkgInfo_Bytes" BLOB NOT NULL,

                CONSTRAINT "PK__Packages"
                    PRIMARY KEY ("Package_Name", "Package_Version", "Architecture_Name")
            );
            """;

        public const string InsertPackage = """
            INSERT INTO "Packages" ("Package_Name", "Package_Version", "Architecture_Name", "PkgInfo_Bytes")
            VALUES (@Package_Name, @Package_Version, @Architecture_Name, @PkgInfo_Bytes)
            ON CONFLICT DO UPDATE SET "PkgInfo_Bytes" = @PkgInfo_Bytes;
            """;
    }
}
