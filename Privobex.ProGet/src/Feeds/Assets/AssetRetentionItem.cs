/*
 * Carries an asset's name, size, download count and dates for retention rules; the
 * package-specific interface members are fixed: no version, never cached, no active releases, no
 * release date.
 */
namespace Privobex.ProGet.Feeds.Assets;

internal sealed class AssetRetentionItem : IRetentionItem
{
    public string Name { get; init; } = null!;
    public long Size { get; init; }
    public long Downloads { get; init; }
    public DateTime LastUsed { get; init; }
    public DateTime PublishDate { get; init; }
    public bool IsDirectory { get; init; }
    PackageVersion IRetentionItem.Version => null!;
    bool IRetentionItem.Cached => false;
    bool IRetentionItem.HasActiveReleases => false;
    DateTime? IRetentionItem.MostRecentReleaseDate => null;
}
