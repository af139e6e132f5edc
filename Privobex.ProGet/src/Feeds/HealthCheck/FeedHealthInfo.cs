/*
 * Holds the persisted results of a feed health check as lists of problem items, each either null
 * or an array, and reduces them to two flags.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.HealthCheck;

public sealed class FeedHealthInfo
{
    [Persistent]
    public string[]? MissingFiles { get; set; }
    [Persistent]
    public string[]? MissingHashes { get; set; }
    [Persistent]
    public string[]? IncorrectHashes { get; set; }
    [Persistent]
    public string[]? NonnormalizedVersions { get; set; }
    [Persistent]
    public string[]? IncorrectNames { get; set; }
    [Persistent]
    public string[]? OrphanedFeedPackages { get; set; }
    [Persistent]
    public string[]? DuplicateNames { get; set; }
    [Persistent]
    public string[]? DuplicateVersions { get; set; }
    [Persistent]
    public string[]? ImagesWithMissingLayers { get; set; }
    [Persistent]
    public string[]? ImagesWithIncorrectLayers { get; set; }

    /// <summary>
    /// Seven of the lists feed this error flag, while MissingHashes and the two duplicate lists
    /// feed WarningsDetected instead. When every list in the chain is null, ?.Length gives null and
    /// the comparison is false.
    /// </summary>
    public bool ErrorsDetected => 
        (MissingFiles ??
        IncorrectHashes ??
        NonnormalizedVersions ??
        IncorrectNames ??
        OrphanedFeedPackages ??
        ImagesWithMissingLayers ??
        ImagesWithIncorrectLayers)?.Length > 0;

    public bool WarningsDetected =>
        (MissingHashes ??
        DuplicateNames ??
        DuplicateVersions)?.Length > 0;
}
