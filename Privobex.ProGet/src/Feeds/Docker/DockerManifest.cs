/*
 * Parses a Docker or OCI manifest from its raw UTF-8 bytes and keeps those bytes as received, so
 * Save and GetRawBytes return exactly what was loaded. The constructor reads schemaVersion and
 * fills the properties by format. Version 1 gives the name, tag and fsLayers. Version 2 gives
 * either sub-images, for a manifest list or image index, or a config blob plus layers. Any other
 * version throws. CalculateSHA256 hashes the bytes after removing any "signatures" property.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Privobex.PrivobexLib;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

public sealed class DockerManifest
{
    private readonly byte[] rawManifest;

    public DockerManifest(byte[] rawManifest)
    {
        this.rawManifest = rawManifest ?? throw new ArgumentNullException(nameof(rawManifest));

        using var ms = new MemoryStream(this.rawManifest, false);
        using var tr = new StreamReader(ms, PrivobexLib.UTF8Encoding);
        using JsonReader reader = new JsonTextReader(tr);
        var obj = JObject.Load(reader);

        var version = (int)(JToken)obj.Property("schemaVersion")!;
        this.SchemaVersion = version;

        // Every value below 2 takes this schema 1 path, not only 1 itself.
        if (version < 2)
        {
            this.Name = (string)(JToken)obj.Property("name")!;
            this.Tag = (string)(JToken)obj.Property("tag")!;
            // The media type suffix depends only on whether a "signatures" property is present:
            // "prettyjws" if it is, "json" if not.
            this.MediaType = "application/vnd.docker.distribution.manifest.v1+" + ((obj.Property("signatures") != null) ? "prettyjws" : "json");

            var layers = (JArray?)obj.Property("fsLayers")?.Value;
            DockerLayer[] v1layers;

            if (layers == null || layers.Count == 0)
            {
                v1layers = [];
            }
            else
            {
                v1layers = new DockerLayer[layers.Count];
                for (var i = 0; i < v1layers.Length; i++)
                {
                    // Each fsLayers entry supplies only a blobSum, so the layer gets a fixed tar
                    // media type and no size.
                    var blobSum = (string)(JToken)layers[i].Value<JObject>()!.Property("blobSum")!;
                    v1layers[i] = new DockerLayer("application/vnd.docker.container.image.rootfs.diff+x-gtar", DockerDigest.Parse(blobSum!, null));
                }
            }

            this.Layers = Array.AsReadOnly(v1layers);
        }
        else if (version == 2)
        {
            this.MediaType = (string)obj.Property("mediaType")!.Value!;
            // A list or index manifest sets SubImages and leaves Layers and Config null.
            if (this.MediaType == "application/vnd.docker.distribution.manifest.list.v2+json" || this.MediaType == "application/vnd.oci.image.index.v1+json")
            {
                this.SubImages = Array.AsReadOnly(obj.Property("manifests")!.Value.Values<JObject>().Select(DockerSubImage.Parse!).ToArray());
            }
            else if (obj.Property("layers")?.Value is JArray layers && layers.Count > 0)
            {
                this.Config = DockerLayer.Parse(obj.Property("config")!.Value.Value<JObject>()!);
                var v2layers = new DockerLayer[layers.Count];
                for (var i = 0; i < v2layers.Length; i++)
                    v2layers[i] = DockerLayer.Parse(layers[i].Value<JObject>()!);

                this.Layers = Array.AsReadOnly(v2layers);
            }
        }
        else
        {
            throw DockerException.ManifestInvalid("manifest invalid");
        }
    }

    public int SchemaVersion { get; }
    public string? Name { get; }
    public string? Tag { get; }
    public string? MediaType { get; }
    public ReadOnlyCollection<DockerSubImage>? SubImages { get; }
    public ReadOnlyCollection<DockerLayer>? Layers { get; }
    public DockerLayer? Config { get; }
    /// <summary>
    /// Example: a manifest list with three entries has null Layers, counted as 0, and 3 sub-images,
    /// so this is true. A schema 1 manifest has no SubImages, so it is always false.
    /// </summary>
    public bool IsFatManifest => (this.Layers?.Count ?? 0) == 0 && (this.SubImages?.Count ?? 0) > 0;

    public static DockerManifest Load(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return new DockerManifest(ms.ToArray());
    }
    public static DockerManifest Load(TextReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        using var ms = new MemoryStream();
        // The writer is disposed before ToArray so that its buffered text is flushed into ms;
        // leaveOpen keeps ms usable.
        using (var sw = new StreamWriter(ms, PrivobexLib.UTF8Encoding, 16, true))
            reader.CopyTo(sw);

        return new DockerManifest(ms.ToArray());
    }

    public byte[] GetRawBytes()
    {
        // Returns a copy, so callers cannot change the stored manifest bytes.
        var bytes = new byte[this.rawManifest.Length];
        this.rawManifest.CopyTo(bytes, 0);
        return bytes;
    }

    public DockerDigest CalculateSHA256()
    {
        using var sha256 = HashFactory.GetSHA256();
        // The hash covers the signature-free bytes from GetRawBytesWithoutSignature, not always
        // the stored bytes.
        return new DockerDigest("sha256", sha256.ComputeHash(this.GetRawBytesWithoutSignature()));
    }

    public void Save(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        stream.Write(this.rawManifest, 0, this.rawManifest.Length);
    }

    private byte[] GetRawBytesWithoutSignature()
    {
        using var ms = new MemoryStream(this.rawManifest, false);
        using var tr = new StreamReader(ms, PrivobexLib.UTF8Encoding);
        using JsonReader reader = new JsonTextReader(tr);
        var obj = JObject.Load(reader);
        var signatures = obj.Property("signatures");
        if (signatures != null)
        {
            // Removing the property and writing the object back out means the hashed bytes come
            // from this re-serialization, so the formatting settings below decide the resulting
            // digest.
            signatures.Remove();
            using var ms1 = new MemoryStream();
            // The output uses "\n" line endings and an indent of three spaces per level.
            using (var sw = new StreamWriter(ms1, PrivobexLib.UTF8Encoding, 16, true) { NewLine = "\n" })
            using (var jsonWriter = new JsonTextWriter(sw) { Formatting = Formatting.Indented, IndentChar = ' ', Indentation = 3 })
                obj.WriteTo(jsonWriter);
            return ms1.ToArray();
        }
        else
        {
            // Manifests without signatures are hashed exactly as stored.
            return this.rawManifest;
        }
    }
}
