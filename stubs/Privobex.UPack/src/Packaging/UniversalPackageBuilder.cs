// Stands in for Privobex.UPack.Packaging.UniversalPackageBuilder from the maker's UPack library:
// writes a universal package, a zip file with upack.json at its root and the content under package/.
using System.IO.Compression;

namespace Privobex.UPack.Packaging;

/// <summary>
/// upack.json is written first; files and directories added afterwards go under package/.
/// Disposing finishes the zip; the output stream is left open when leaveOpen is set.
/// </summary>
public sealed class UniversalPackageBuilder : IDisposable
{
    private readonly ZipArchive zip;

    public UniversalPackageBuilder(Stream stream, UniversalPackageMetadata metadata, bool leaveOpen)
    {
        this.zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen);
        using var metadataStream = this.zip.CreateEntry("upack.json").Open();
        metadata.WriteJson(metadataStream);
    }

    public async Task AddFileAsync(Stream source, string path, DateTimeOffset timestamp, CancellationToken cancellationToken)
    {
        var entry = this.zip.CreateEntry("package/" + path.Replace('\\', '/').TrimStart('/'));
        entry.LastWriteTime = timestamp;
        using var target = entry.Open();
        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
    }
    public void AddEmptyDirectory(string path) => this.zip.CreateEntry("package/" + path.Replace('\\', '/').Trim('/') + "/");

    public void Dispose() => this.zip.Dispose();
}
