using Newtonsoft.Json.Linq;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

/// <summary>
/// One image listed by a manifest list or image index: a platform's image, or an attestation that
/// refers to one (named by the vnd.docker.reference.type annotation).
/// </summary>
[Serializable]
public sealed class DockerSubImage(DockerDigest digest, long? size, string? operatingSystem, string? osVersion, string? architecture, string? variant, string? referenceType)
{
    public DockerDigest Digest { get; } = digest;
    public long? Size { get; } = size;
    public string? OperatingSystem { get; } = operatingSystem;
    public string? OSVersion { get; } = osVersion;
    public string? Architecture { get; } = architecture;
    public string? Variant { get; } = variant;
    public string? ReferenceType { get; } = referenceType;
    public bool IsAttestationImage => this.ReferenceType == "attestation-manifest";

    /// <summary>
    /// The digest is required and throws if absent; size, platform and annotations are optional.
    /// </summary>
    internal static DockerSubImage Parse(JObject obj)
    {
        var platform = obj.Property("platform")?.Value as JObject;
        var annotations = obj.Property("annotations")?.Value as JObject;
        return new DockerSubImage(
            DockerDigest.Parse((string)obj.Property("digest")!.Value!, null),
            (long?)obj.Property("size")?.Value,
            (string?)platform?.Property("os")?.Value,
            (string?)platform?.Property("os.version")?.Value,
            (string?)platform?.Property("architecture")?.Value,
            (string?)platform?.Property("variant")?.Value,
            (string?)annotations?.Property("vnd.docker.reference.type")?.Value
        );
    }
}
