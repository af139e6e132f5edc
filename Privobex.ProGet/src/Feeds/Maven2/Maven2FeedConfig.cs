using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Maven2;

/// <summary>
/// A feed for Maven artifacts (.jar, .war, .pom, etc.).
/// </summary>
public sealed class Maven2FeedConfig : FeedConfig
{
    /// <summary>
    /// Gets or sets whether the release version in metadata is managed by the client.
    /// </summary>
    [Persistent]
    public bool? UseClientManagedReleaseVersion { get; set; }
    /// <summary>
    /// Gets or sets if ProGet will permit uploads of Maven packages that have non-standard file structures. When false, ProGet will limit uploads to only include properly-formatted Maven artifacts.
    /// </summary>
    [Persistent]
    public bool? AllowNonStandardFiles { get; set; }
    /// <summary>
    /// Gets or sets if ProGet will permit Maven versions that do not conform to Apache Maven Versioning semantics.
    /// </summary>
    [Persistent]
    public bool? AllowInvalidVersions { get; set; }
}
