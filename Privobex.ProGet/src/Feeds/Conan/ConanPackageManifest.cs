using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Conan;

/// <summary>
/// What a Conan file tells about its recipe. Only a conanfile.py carries metadata (its license and
/// description attributes); every other file of a recipe or binary package gives an empty manifest.
/// The stored form is a small JSON object: {"license":[...],"description":"..."}.
/// </summary>
public sealed partial class ConanPackageManifest : IPackageManifest<ConanPackageManifest>
{
    private ConanPackageManifest(PackageVersionId? purl, string[] licenses, string? description)
    {
        this.PUrl = purl;
        this.Licenses = licenses;
        this.Description = description;
    }

    public PackageVersionId? PUrl { get; }
    public string[] Licenses { get; }
    public string? Description { get; }
    public PackageLicenseDeclaration LicenseDeclaration => this.Licenses.Length > 0 ? new PackageLicenseDeclaration.Spdx(this.Licenses) : new PackageLicenseDeclaration.None();
    PackageLicenseDeclaration? IPackageManifest.LicenseDeclaration => this.LicenseDeclaration;

    public static (ConanPackageManifest, byte[]?) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        string[] licenses = [];
        string? description = null;

        // Without a purl the comparison fails, so the manifest stays empty.
        if (installMetadata.PUrl?.Qualifier["file"] == "conanfile.py")
        {
            // leaveOpen leaves the stream's disposal to the caller.
            using var reader = new StreamReader(packageStream, Encoding.UTF8, leaveOpen: true);
            var text = reader.ReadToEnd();

            // Only the first license line counts, and only its quoted names are kept: license =
            // ("MIT", "BSD-3-Clause") gives both, and an unquoted name gives none.
            if (LicenseRegex().Match(text) is { Success: true } license)
                licenses = StringLiteralRegex().Matches(license.Groups[1].Value).Select(m => m.Groups[2].Value).ToArray();
            // Triple quotes are tried before single ones, so """text""" is not matched as an empty
            // "" literal. The lazy match ends at the first closing delimiter of the same kind.
            if (DescriptionRegex().Match(text) is { Success: true } desc)
                description = desc.Groups[2].Value.Trim();
        }

        var manifest = new ConanPackageManifest(installMetadata.PUrl, licenses, description);
        return (manifest, manifest.Serialize());
    }
    public static ConanPackageManifest ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        if (row.Manifest_Bytes is not { Length: > 0 } bytes)
            return new ConanPackageManifest(null, [], null);

        using var doc = JsonDocument.Parse(bytes);
        // The elements are expected to be strings, as Serialize writes them.
        var licenses = doc.RootElement.TryGetProperty("license", out var l) && l.ValueKind == JsonValueKind.Array ? l.EnumerateArray().Select(e => e.GetString()!).ToArray() : [];
        var description = doc.RootElement.TryGetProperty("description", out var d) ? d.GetString() : null;
        // The purl is not stored, so a manifest read back from a row has none.
        return new ConanPackageManifest(null, licenses, description);
    }

    /// <summary>
    /// An empty license list or a null description gives false.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        value = name switch
        {
            "license" when this.Licenses.Length > 0 => string.Join(", ", this.Licenses),
            "description" => this.Description,
            _ => null
        };
        return value != null;
    }

    private byte[] Serialize()
    {
        using var buffer = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("license");
            foreach (var l in this.Licenses)
                writer.WriteStringValue(l);
            writer.WriteEndArray();
            // The license array is always written, even when empty; a null description is left out
            // and reads back as null.
            if (this.Description != null)
                writer.WriteString("description", this.Description);
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// license = "MIT", or a tuple or list of names on the same line.
    /// </summary>
    [GeneratedRegex(@"^\s*license\s*=\s*(?<1>.+)$", RegexOptions.Multiline | RegexOptions.ExplicitCapture)]
    private static partial Regex LicenseRegex();
    /// <summary>
    /// A literal must close with the quote it opened with, and its text may contain neither quote
    /// character.
    /// </summary>
    [GeneratedRegex(@"(?<1>[""'])(?<2>[^""']*)\k<1>", RegexOptions.ExplicitCapture)]
    private static partial Regex StringLiteralRegex();
    /// <summary>
    /// description = "..." or '...', or a triple-quoted text over several lines.
    /// </summary>
    [GeneratedRegex(@"^\s*description\s*=\s*(?<1>""""""|'''|""|')(?<2>.*?)\k<1>", RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.ExplicitCapture)]
    private static partial Regex DescriptionRegex();
}
