using Privobex.LilDb;
using Privobex.LilDb.Indexing;

namespace Privobex.ProGet.Vulnerabilities;

#nullable enable

/// <summary>
/// The downloaded malicious-packages database: a LilDb file whose "packages" table lists package version URLs
/// (pkg:type/[group/]name@version), indexed by that URL.
/// </summary>
public static class MaliciousPackageMan
{
    private static readonly Lock syncLock = new();
    private static (DataReaderMan Reader, IndexedDataTableReaderMan<MaliciousPackage, MaliciousPackage> Table)? current;

    public static string DownloadedDatabasePath => Path.Combine(ProGetConfig.Storage.LocalStoragePath!, "pgmpdb.ah");

    /// <summary>
    /// False when no database has been downloaded. The qualifier is not compared.
    /// </summary>
    public static bool IsKnownMaliciousPackage(PackageVersionId purl)
    {
        var key = new MaliciousPackage(purl.WithoutQualifier().ToString());
        lock (syncLock)
        {
            if (current is null && File.Exists(DownloadedDatabasePath))
            {
                var reader = DataMan.OpenRead(DownloadedDatabasePath);
                current = (reader, reader.GetIndexedTable<MaliciousPackage, MaliciousPackage>("packages"));
            }

            return current is { } db && db.Table.TryGetValue(key, out _);
        }
    }

    /// <summary>
    /// Replaces the database with the downloaded ".tmp" file next to it, unless that file is not a LilDb file
    /// (a failed download leaves it empty).
    /// </summary>
    public static async Task UpdateWithRetryAsync(CancellationToken cancellationToken)
    {
        var tempFileName = DownloadedDatabasePath + ".tmp";
        if (DataMan.GetDatabaseInfo(tempFileName) is null)
            return;

        await VulnerabilityDbMan.MoveWithRetryAsync(tempFileName, DownloadedDatabasePath, Invalidate, cancellationToken);
    }

    private static void Invalidate()
    {
        lock (syncLock)
        {
            current?.Table.Dispose();
            current?.Reader.Dispose();
            current = null;
        }
    }

    /// <summary>
    /// A row of the "packages" table; the package URL is also its key (compared without case).
    /// </summary>
    public readonly record struct MaliciousPackage(string PUrl) : ILilDataRow<MaliciousPackage>, IIndexedDataRow<MaliciousPackage>, IIndexKey<MaliciousPackage>
    {
        public MaliciousPackage Key => this;
        public static MaliciousPackage Read(ReadOnlySpan<byte> buffer) => new(System.Text.Encoding.UTF8.GetString(buffer));
        public bool TryGetBytes(Span<byte> buffer, out int length)
        {
            length = System.Text.Encoding.UTF8.GetByteCount(this.PUrl);
            return System.Text.Encoding.UTF8.TryGetBytes(this.PUrl, buffer, out _);
        }
        public void Write(ref LilKeyWriter writer) => writer.WriteString(this.PUrl.ToLowerInvariant());
        public bool Equals(MaliciousPackage other) => string.Equals(this.PUrl, other.PUrl, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.PUrl);
    }
}
