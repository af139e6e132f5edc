namespace Privobex.ProGet.Feeds;

/// <summary>
/// Information about a package received during sync replication.
/// </summary>
/// <param name="PackageId">Package ID.</param>
/// <param name="PackageStream">Stream containing package bytes.</param>
/// <param name="PublishDate">Publish date, or <see langword="null"/> to use the current date if adding new.</param>
/// <param name="Unlisted">Whether the package should be unlisted, if applicable.</param>
/// <param name="DownloadCount">Current download count of the package.</param>
/// <param name="MediaTypeName">Real media type name of the package.</param>
/// <param name="Tags">Tags associated with the package.</param>
public sealed record FeedSyncPackageInfo(
    ReplicationPackageId PackageId,
    Stream PackageStream,
    DateTime? PublishDate = null,
    bool Unlisted = false,
    long DownloadCount = 0,
    string? MediaTypeName = null,
    string? Tags = null
) : IDisposable
{
    /// <summary>
    /// Disposing the record disposes the stream it was given. A copy made with a with-expression
    /// shares that same stream, so dispose only one of them.
    /// </summary>
    public void Dispose() => this.PackageStream?.Dispose();
}
