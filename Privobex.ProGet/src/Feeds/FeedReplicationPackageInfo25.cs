namespace Privobex.ProGet.Feeds;

/// <summary>
/// Information about a package received during replication.
/// </summary>
/// <param name="PackageVersionId">Package ID.</param>
/// <param name="PackageStream">Stream containing package bytes.</param>
/// <param name="PublishDate">Publish date.</param>
public sealed record FeedReplicationPackageInfo25(
    PackageVersionId PackageVersionId,
    Stream PackageStream,
    DateTime PublishDate
) : IDisposable
{
    /// <summary>
    /// Disposing the record also disposes its package stream, so the caller must not use that
    /// stream afterwards.
    /// </summary>
    public void Dispose() => this.PackageStream?.Dispose();
}
