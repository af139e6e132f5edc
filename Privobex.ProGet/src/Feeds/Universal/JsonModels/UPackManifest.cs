using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Universal.JsonModels;

/// <summary>
/// A package's upack.json. A virtual package lists its content, taken from other packages or URLs,
/// in contents (under package/) and metaContents (beside upack.json).
/// </summary>
public sealed record UPackManifest : UPackJsonData, IPackageManifest<UPackManifest>
{
    public DateTime? CreatedDate { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedUsing { get; set; }
    public List<VPackContentData>? Contents { get; set; }
    public List<VPackContentData>? MetaContents { get; set; }

    PackageLicenseDeclaration IPackageManifest.LicenseDeclaration => new PackageLicenseDeclaration.None();

    public void Serialize(Utf8JsonWriter writer) => JsonSerializer.Serialize(writer, this, UPackJsonContext.Default.UPackManifest);

    /// <summary>
    /// The returned bytes are the upack.json file as stored in the package.
    /// </summary>
    public static (UPackManifest, byte[]) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata? installMetadata)
    {
        // leaveOpen keeps packageStream open for the caller. Only upack.json is read from the
        // archive.
        using var zip = new ZipArchive(packageStream, ZipArchiveMode.Read, true);
        var entry = zip.GetEntry("upack.json") ?? throw new InvalidPackageException("upack.json not found in package.");
        using var buffer = new MemoryStream();
        using (var entryStream = entry.Open())
            entryStream.CopyTo(buffer);

        // The same bytes are both parsed and returned, so the stored manifest is exactly the file
        // in the package.
        var bytes = buffer.ToArray();
        return (Parse(bytes), bytes);
    }
    public static UPackManifest ReadMetadataFromDataRow(IFeedPackageVersionTable row) => Parse(row.Manifest_Bytes!);

    private static UPackManifest Parse(byte[] bytes)
    {
        UPackManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize(bytes, UPackJsonContext.Default.UPackManifest);
        }
        catch (JsonException ex)
        {
            throw new InvalidPackageException("upack.json is not valid JSON: " + ex.Message, ex);
        }

        // This also catches a document of JSON null, which deserializes to null. Whitespace-only
        // names or versions count as missing.
        if (string.IsNullOrWhiteSpace(manifest?.Name) || string.IsNullOrWhiteSpace(manifest.Version))
            throw new InvalidPackageException("upack.json must name the package and its version.");

        return manifest;
    }

    /// <summary>
    /// The interface member forwards to the record's own TryGetProperty.
    /// </summary>
    bool IPackageManifest.TryGetProperty(string name, [MaybeNullWhen(false)] out object value) => this.TryGetProperty(name, out value);
}
