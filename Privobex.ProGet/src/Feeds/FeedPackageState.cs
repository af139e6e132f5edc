namespace Privobex.ProGet.Feeds;

/// <summary>
/// Where a package seen through a feed comes from.
/// </summary>
public enum FeedPackageState
{
    /// <summary>Stored in the feed by an upload or pull.</summary>
    Local,
    /// <summary>Stored in the feed as a cached copy from a connector.</summary>
    Cached,
    /// <summary>Only available from a connector.</summary>
    Remote,
    /// <summary>Built by the feed from other packages' contents.</summary>
    Virtual
}
