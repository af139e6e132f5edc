using System.Data.SQLite;

namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

/// <summary>
/// Scans RPM databases in the SQLite format (rpmdb.sqlite), whose Packages table holds one package
/// header per row in its blob column.
/// </summary>
internal sealed class RpmSqliteScanner : RpmScanner
{
    public override string IndexTypeDisplayName => "RPM (sqlite)";

    public override bool IsMaybePackageIndexFile(string name) => name.EndsWith("/rpmdb.sqlite");

    protected override IEnumerable<ReadOnlyMemory<byte>> ReadRpmIndexes(Stream source)
    {
        // SQLite reads only files, so the database is copied to a temporary one.
        var path = Path.GetTempFileName();
        try
        {
            using (var file = File.Create(path))
                source.CopyTo(file);

            var blobs = new List<ReadOnlyMemory<byte>>();
            using (var connection = new SQLiteConnection($"Data Source={path};Read Only=True"))
            {
                connection.Open();
                using var command = new SQLiteCommand("SELECT blob FROM Packages", connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                        blobs.Add((byte[])reader[0]);
                }
            }

            return blobs;
        }
        finally
        {
            File.Delete(path);
        }
    }
}
