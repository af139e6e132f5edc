namespace Privobex.ProGet.Feeds;

/// <summary>
/// How strictly a connector's filters keep matching packages away.
/// </summary>
public enum ConnectorFilterMode
{
    /// <summary>Matching packages cannot be downloaded and are completely hidden.</summary>
    FullyExcluded,
    /// <summary>Matching packages cannot be downloaded and are hidden from lists.</summary>
    ExcludedFromLists,
    /// <summary>Matching packages cannot be downloaded but are still displayed.</summary>
    PreventDownloadsOnly,
    OnlyPackagesExisting
}
