using System.Text.Json.Serialization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca;

/// <summary>
/// The audit of a container image: its packages and the vulnerabilities found in them.
/// </summary>
internal sealed class AuditContainerInfo
{
    [JsonPropertyName("repository")]
    public required string Repository { get; init; }

    [JsonPropertyName("digest")]
    public required string Digest { get; init; }

    [JsonPropertyName("created")]
    public DateTime Created { get; init; }

    /// <summary>
    /// Gets the package URLs of the image's packages; AffectedPackages of a vulnerability index
    /// into this list.
    /// </summary>
    [JsonPropertyName("packages")]
    public required string[] Packages { get; init; }

    [JsonPropertyName("tags")]
    public required string[] Tags { get; init; }

    /// <summary>
    /// Gets the platform images of a multi-platform image audited without an architecture, if any.
    /// </summary>
    [JsonPropertyName("manifestList")]
    public ContainerManifest[]? ManifestList { get; init; }

    [JsonPropertyName("vulnerabilities")]
    public required AuditVulnerabilityInfo[] Vulnerabilities { get; init; }
}

/// <summary>
/// One platform image of a multi-platform image.
/// </summary>
internal sealed record ContainerManifest(
    [property: JsonPropertyName("digest")] string Digest,
    [property: JsonPropertyName("architecture")] string? Architecture
);
