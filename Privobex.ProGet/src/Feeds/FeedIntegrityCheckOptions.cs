namespace Privobex.ProGet.Feeds;

/// <summary>
/// Which parts of the periodic integrity check run for a feed; None turns it off.
/// </summary>
[Flags]
public enum FeedIntegrityCheckOptions
{
    None = 0,
    HashCheck = 1,
    Compliance = 2,
    All = HashCheck | Compliance
}
