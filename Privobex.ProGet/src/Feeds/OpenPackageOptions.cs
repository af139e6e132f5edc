namespace Privobex.ProGet.Feeds;

/// <summary>
/// Choices for opening a package file of a feed.
/// </summary>
[Flags]
public enum OpenPackageOptions
{
    None = 0,
    Default = None,
    /// <summary>
    /// Only a real local file; no package is assembled on the fly.
    /// </summary>
    NoVirtual = 1,
    DoNotRecordDownload = 2,
    RandomAccess = 4,
    DoNotUseConnectors = 8,
    RescanIfMissingFileCache = 16,
    /// <summary>
    /// A connector's package is passed through without keeping a copy in the feed.
    /// </summary>
    DoNotCache = 32
}
