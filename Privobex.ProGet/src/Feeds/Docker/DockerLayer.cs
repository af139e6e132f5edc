/*
 * Describes one layer or config blob that a manifest points to: its media type, digest, optional
 * size and optional URL list. Parse builds it from a manifest JSON object, and an implicit
 * conversion yields its digest.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

[Serializable]
public sealed class DockerLayer(
    string mediaType,
    DockerDigest digest,
    long? size = null,
    params string[] urls)
{
    public string MediaType { get; } = mediaType;
    public DockerDigest Digest { get; } = digest;
    public long? Size { get; } = size;
    public ReadOnlyCollection<string> Urls { get; } = Array.AsReadOnly(urls ?? []);

    public static implicit operator DockerDigest(DockerLayer layer) => layer.Digest;

    internal static DockerLayer Parse(JObject obj)
    {
        var mediaType = (string)obj.Property("mediaType")!.Value!;
        var digest = DockerDigest.Parse((string)obj.Property("digest")!.Value!, null);
        long? size = (long?)obj.Property("size")?.Value;
        // A missing "urls" property leaves this null, and the primary constructor then turns it
        // into an empty read-only collection.
        string[]? urls = obj.Property("urls")?.Value is JArray u ? u.Values<string>().ToArray()! : null;

        return new DockerLayer(mediaType, digest, size, urls!);
    }
}
