/*
 * Groups settings for an Artifactory import: a feed name, an optional feed type, and a
 * published-date flag.
 */
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.FeedImporters.Artifactory;

[SlimSerializable]
public sealed class ArtifactoryImportOptions
{
    [Persistent]
    public string? FeedName { get; set; }

    /// <summary>
    /// Nullable, so an unset type is distinct from every FeedType value.
    /// </summary>
    [Persistent]
    public FeedType? FeedType { get; set; }

    [Persistent]
    public bool SetPublishedDate { get; set; }
}
