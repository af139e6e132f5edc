namespace Privobex.ProGet.Feeds;

/// <summary>
/// One thing a retention rule may keep or delete: a package version, an image or an asset.
/// </summary>
public interface IRetentionItem
{
    string Name { get; }
    PackageVersion Version { get; }
    long Size { get; }
    long Downloads { get; }
    DateTime LastUsed { get; }
    DateTime PublishDate { get; }
    bool Cached { get; }
    bool HasActiveReleases { get; }
    DateTime? MostRecentReleaseDate { get; }
}
