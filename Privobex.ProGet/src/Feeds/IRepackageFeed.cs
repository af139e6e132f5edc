namespace Privobex.ProGet.Feeds;

/// <summary>
/// A feed that can publish a copy of a package under a new version, in itself or in another feed.
/// </summary>
public interface IRepackageFeed : IPackageFeed
{
    /// <summary>
    /// When <paramref name="toFeed"/> is null the new package goes to this feed.
    /// </summary>
    Task RepackageAsync(PackageVersionId purl, string newVersion, IRepackageFeed? toFeed, string? repackagedBy, string? comments, CancellationToken cancellationToken);
}
