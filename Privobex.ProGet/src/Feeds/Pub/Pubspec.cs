/*
 * Wraps a pub package manifest as a JSON element and reads string fields from it on demand. On
 * upload, pubspec.yaml is found in the gzipped tar and converted from YAML to JSON. The JSON bytes
 * are returned beside the parsed manifest so they can be stored. ReadMetadataFromDataRow later
 * parses those same stored bytes, so both paths go through ReadPackageMetadata.
 */
using ICSharpCode.SharpZipLib.Tar;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using YamlDotNet.Serialization;

namespace Privobex.ProGet.Feeds.Pub;

public sealed class Pubspec : IPackageManifest<Pubspec>
{
  private readonly JsonElement root;
  /// <summary>
  /// Name and version must exist and be JSON strings, otherwise InvalidPackageException is thrown.
  /// </summary>
  public Pubspec(JsonElement root)
  {
    this.root = root;
    this.Name = prop(root, "name");
    this.Version = prop(root, "version");
    return;

    static string prop(JsonElement element, string name)
    {
      if (!element.TryGetProperty(name, out var el))
        throw new InvalidPackageException("Missing required property: " + name);
      if (el.ValueKind != JsonValueKind.String)
        throw new InvalidPackageException("Expected string for property: " + name);
      return el.GetString()!;
    }
  }
  public string Name { get; }
  public string Version { get; }
  public string Description => this.GetProperty("description") ?? string.Empty;
  public string? Homepage => this.GetProperty("homepage");
  public string? Repository => this.GetProperty("repository");
  public PackageVersionId PUrl => new(new("pub", this.Name), this.Version);

  /// <summary>
  /// Only dependencies written as a version string are yielded, and object-valued entries are
  /// skipped.
  /// </summary>
  public IEnumerable<KeyValuePair<string, string>> Dependencies
  {
    get
    {
      if (this.root.TryGetProperty("dependencies", out var deps) && deps.ValueKind == JsonValueKind.Object)
      {
        foreach (var dep in deps.EnumerateObject())
        {
          if (dep.Value.ValueKind == JsonValueKind.String)
            yield return new KeyValuePair<string, string>(dep.Name, dep.Value.GetString()!);
        }
      }
    }
  }

  private string? GetProperty(string name)
  {
    return this.root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
  }

  /// <summary>
  /// Every package declares its license as a file named LICENSE, whatever the archive holds.
  /// </summary>
  PackageLicenseDeclaration? IPackageManifest.LicenseDeclaration => new PackageLicenseDeclaration.File("LICENSE");

  public static (Pubspec, byte[]) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
  {
    // leaveOpen keeps the caller's package stream usable after parsing.
    using var gzip = new GZipStream(packageStream, CompressionMode.Decompress, leaveOpen: true);
    using var tar = new TarInputStream(gzip, PrivobexLib.UTF8Encoding);
    TarEntry entry;
    while ((entry = tar.GetNextEntry()) != null)
    {
      // Only an entry named exactly pubspec.yaml at the archive root matches.
      if (entry.Name == "pubspec.yaml")
      {
        using var reader = new StreamReader(tar, PrivobexLib.UTF8Encoding, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        var deserializer = new DeserializerBuilder().Build();
        var yamlObj = deserializer.Deserialize(reader);
        // Convert YAML object to JsonDocument
        var serializer = new SerializerBuilder().JsonCompatible().Build();
        string json = serializer.Serialize(yamlObj);
        using JsonDocument doc = JsonDocument.Parse(json);
        using var ms = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(ms, new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
          doc.WriteTo(writer);
        byte[] bytes = ms.ToArray();

        return (ReadPackageMetadata(bytes), bytes);
      }
    }

    throw new InvalidPackageException("Could not find pubspec.yaml.");
  }

  public static Pubspec ReadMetadataFromDataRow(IFeedPackageVersionTable row) => ReadPackageMetadata(row.Manifest_Bytes);

  public void WriteTo(Utf8JsonWriter writer) => this.root.WriteTo(writer);

  /// <summary>
  /// Null-valued properties count as missing. Strings yield their text, and objects or arrays yield
  /// their raw JSON text.
  /// </summary>
  public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
  {
    if (this.root.TryGetProperty(name, out var item) && item.ValueKind != JsonValueKind.Null)
    {
      value = item.ToString();
      return true;
    }
    value = null!;
    return false;
  }

  private static Pubspec ReadPackageMetadata(byte[] data)
  {
    using var jdoc = System.Text.Json.JsonDocument.Parse(data);
    var root = jdoc.RootElement;

    // Clone is needed because the JsonDocument is disposed when this method returns.
    return new(root.Clone());
  }
}
