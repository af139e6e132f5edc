using Newtonsoft.Json.Linq;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

/// <summary>
/// One image listed by a manifest list or image index (for example one platform's image).
/// </summary>
[Serializable]
public sealed class DockerSubImage(DockerDigest digest)
{
    public DockerDigest Digest { get; } = digest;

    /// <summary>
    /// The digest is required and throws if absent.
    /// </summary>
    internal static DockerSubImage Parse(JObject obj) => new(DockerDigest.Parse((string)obj.Property("digest")!.Value!, null));
}
