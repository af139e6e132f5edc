/*
 * Reads a VS Code extension package (a zip) into an immutable manifest and a compact stored blob,
 * and rebuilds the same manifest later from that blob. ReadAndParseMetadataFromPackage copies
 * package.json, the optional package.nls.json and extension.vsixmanifest back to back into one
 * stream. It prefixes the bytes with a version byte and three section lengths, then
 * Brotli-compresses the sections. DeserializedData reverses this, reading the lengths in the same
 * order and slicing a pooled buffer. Both paths resolve %key% placeholders in the display name and
 * description from the NLS section, then pass the JSON and the XML to the private constructor.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.OpenVsx;

public sealed partial class OpenVsxManifest : IPackageManifest<OpenVsxManifest>
{
    private OpenVsxManifest(PackageJson packageJson, XDocument xdoc)
    {
        // Only the local name is checked, so any namespace is accepted; the root's own namespace
        // is then used for every child lookup below.
        if (xdoc.Root?.Name.LocalName != "PackageManifest")
            throw new InvalidPackageException("Expected root PackageManifest element in extension.vsixmanifest.");

        var ns = xdoc.Root.Name.Namespace;
        var metadata = xdoc.Root.Element(ns + "Metadata") ?? throw new InvalidPackageException("Expected Metadata element in PackageManifest.");
        var identity = metadata.Element(ns + "Identity") ?? throw new InvalidPackageException("Expected Identity element in Metadata.");

        this.TargetPlatform = AH.CoalesceString((string?)identity.Attribute("TargetPlatform"), "universal");

        var properties = metadata.Element(ns + "Properties");
        // The prerelease flag lives in the vsixmanifest, not in package.json; a missing Properties
        // element, Property or Value attribute yields false.
        var prerelease = properties?.Elements(ns + "Property")
            .FirstOrDefault(p => (string?)p.Attribute("Id") == "Microsoft.VisualStudio.Code.PreRelease");
        this.Prerelease = (bool?)prerelease?.Attribute("Value") ?? false;

        // Without an Assets element, the readme, license and changelog paths all stay null; with
        // several assets of one Type, the first one wins.
        var assets = xdoc.Root.Element(ns + "Assets");
        if (assets != null)
        {
            var readme = assets.Elements(ns + "Asset").FirstOrDefault(a => (string?)a.Attribute("Type") == "Microsoft.VisualStudio.Services.Content.Details");
            this.ReadmePath = (string?)readme?.Attribute("Path");
            var license = assets.Elements(ns + "Asset").FirstOrDefault(a => (string?)a.Attribute("Type") == "Microsoft.VisualStudio.Services.Content.License");
            this.LicensePath = (string?)license?.Attribute("Path");
            var changelog = assets.Elements(ns + "Asset").FirstOrDefault(a => (string?)a.Attribute("Type") == "Microsoft.VisualStudio.Services.Content.Changelog");
            this.ChangeLogPath = (string?)changelog?.Attribute("Path");
        }

        // By this point packageJson may already carry localized DisplayName and Description
        // values, because both callers run ReplaceLocalizedProperties first.
        this.Name = packageJson.Name;
        this.Version = PackageVersion<OpenVsxVersion>.Parse(packageJson.Version, null);
        this.Publisher = packageJson.Publisher;
        this.License = packageJson.License;
        this.DisplayName = packageJson.DisplayName;
        this.Description = packageJson.Description;
        this.Icon = packageJson.Icon;
        // Absent JSON arrays become empty immutable arrays, so Categories and Tags are never
        // default arrays.
        this.Categories = [.. packageJson.Categories ?? []];
        this.Tags = [.. packageJson.Tags ?? []];
        this.Engines = packageJson.Engines;
    }

    public string Name { get; }
    public PackageVersion<OpenVsxVersion> Version { get; }
    public string Publisher { get; }
    public string TargetPlatform { get; }

    public string DisplayName { get; }
    public string Description { get; }
    public string? License { get; }
    public bool Prerelease { get; }
    public string? ReadmePath { get; }
    public string? LicensePath { get; }
    public string? ChangeLogPath { get; }
    public string? Icon { get; }
    public ImmutableArray<string> Categories { get; }
    public ImmutableArray<string> Tags { get; }
    public VsxEngines? Engines { get; }
    /// <summary>
    /// The target platform goes into a "platform" qualifier, e.g. TargetPlatform "linux-x64" gives
    /// "platform=linux-x64"; ReadMetadataFromDataRow later reads this same qualifier back.
    /// </summary>
    public PackageVersionId PUrl => new(new PackageNameId(FeedType.OpenVsx, this.Name, this.Publisher), this.Version.ToNormalizedUniqueString(), "platform=" + Uri.EscapeDataString(this.TargetPlatform));
    public PackageLicenseDeclaration LicenseDeclaration => GetLicenseDeclaration(this.License);

    public static async Task WritePackageJsonAsync(byte[] serialized, Stream stream, CancellationToken cancellationToken)
    {
        // The whole blob is decompressed, but only the raw, unlocalized package.json bytes are
        // written; the using keeps the pooled buffer alive until the write completes.
        using var data = new DeserializedData(serialized);
        await stream.WriteAsync(data.PackageJson, cancellationToken);
    }

    public static async Task WriteManifestAsync(byte[] serialized, Stream stream, CancellationToken cancellationToken)
    {
        using var data = new DeserializedData(serialized);
        await stream.WriteAsync(data.Manifest, cancellationToken);
    }

    public static PackageLicenseDeclaration GetLicenseDeclaration(string? license)
    {
        if (string.IsNullOrWhiteSpace(license))
            return new PackageLicenseDeclaration.None();

        var m = LicenseFileRegex().Match(license);
        if (m.Success)
            return new PackageLicenseDeclaration.File($"extension/{m.Groups[1].ValueSpan}");

        return new PackageLicenseDeclaration.Spdx(license);
    }

    public static (OpenVsxManifest, byte[]) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);
        var extensionManifest = archive.GetEntry("extension.vsixmanifest") ?? throw new InvalidPackageException("Package is missing extension manifest file.");

        // v1 means:
        // - raw byte value 1
        // - int32 vaue representing size of package.json
        // - int32 vaue representing size of package.nls.json
        // - int32 vaue representing size of manifest
        // - brotli-compressed concatenated values
        using var ms = new MemoryStream();

        // copy and parse package/package.json until we have position
        var packageJsonInfo = archive.GetEntry("extension/package.json") ?? throw new InvalidPackageException("Package is missing extension/package.json file.");

        // The package.json is rewritten through Utf8JsonWriter so the stored bytes are compact
        // JSON. The writer must be disposed (flushed) before ms.Length is read.
        PackageJson packageJson;
        using (var s = packageJsonInfo.Open())
        using (var jdoc = JsonDocument.Parse(s))
        using (var j = new Utf8JsonWriter(ms, new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            jdoc.WriteTo(j);
            packageJson = jdoc.Deserialize(OpenVsxJsonContext.Default.PackageJson)!;
        }

        // Each section length is the growth of ms since the previous section. With package.json at
        // 1200 bytes, the NLS file at 300 and the manifest at 2000, ms reaches 1200, then 1500,
        // then 3500.
        var packageJsonLength = checked((int)ms.Length);

        // The NLS file is optional; when it is missing, its section length is 0 and
        // ReplaceLocalizedProperties returns without parsing.
        var packageNlsJsonInfo = archive.GetEntry("extension/package.nls.json");
        if (packageNlsJsonInfo != null)
        {
            using var s = packageNlsJsonInfo.Open();
            using (var jdoc = JsonDocument.Parse(s))
            using (var j = new Utf8JsonWriter(ms, new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                jdoc.WriteTo(j);
        }

        var packageNlsJsonLength = checked((int)ms.Length - packageJsonLength);

        // The slice points into ms's current internal buffer, so it has to be consumed before the
        // manifest is written, because growing ms may replace that buffer.
        var nlsData = ms.GetBuffer().AsMemory(packageJsonLength, packageNlsJsonLength);
        ReplaceLocalizedProperties(packageJson, nlsData);

        // write manifest last so we have length
        XDocument xdoc;
        using (var s = extensionManifest.Open())
        {
            xdoc = XDocument.Load(s);
            // DisableFormatting stores the XML without added indentation, and the parsed xdoc is
            // reused for the constructor instead of being reloaded.
            xdoc.Save(ms, SaveOptions.DisableFormatting);
        }
        var manifestLength = checked((int)ms.Length - packageJsonLength - packageNlsJsonLength);

        using var uncompressed = new MemoryStream();
        // The leading byte 1 is the format marker that DeserializedData requires in serialized[0].
        uncompressed.WriteByte(0b0000_0001);
        SlimBinaryFormatter.WriteLength(uncompressed, packageJsonLength);
        SlimBinaryFormatter.WriteLength(uncompressed, packageNlsJsonLength);
        SlimBinaryFormatter.WriteLength(uncompressed, manifestLength);

        // leaveOpen keeps uncompressed usable after Brotli is disposed, and disposing it flushes
        // the final compressed block before ToArray.
        using (var brotli = new BrotliStream(uncompressed, CompressionLevel.Optimal, true))
        {
            ms.Position = 0;
            ms.CopyTo(brotli);
        }

        return (new OpenVsxManifest(packageJson, xdoc), uncompressed.ToArray());
    }
    public static OpenVsxManifest ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        // A data row without a platform qualifier is rejected, even though the manifest object
        // takes its TargetPlatform from the stored vsixmanifest.
        var platform = new PUrlQualifier(row.Qualifier_Text)["platform"];
        if (string.IsNullOrEmpty(platform))
            throw new InvalidDataException("Missing platform in PUrl qualifier.");

        using var data = new DeserializedData(row.Manifest_Bytes);

        // The stored package.json is unlocalized, so localization is applied again on every read
        // from the database.
        var packageJson = JsonSerializer.Deserialize(data.PackageJson.Span, OpenVsxJsonContext.Default.PackageJson)!;
        ReplaceLocalizedProperties(packageJson, data.PackageNlsJson);

        return new OpenVsxManifest(packageJson, XDocument.Load(new ReadOnlyMemoryStream(data.Manifest)));
    }

    private static void ReplaceLocalizedProperties(PackageJson packageJson, ReadOnlyMemory<byte> nlsData)
    {
        // avoid parsing JSON if we don't have to
        if (nlsData.IsEmpty)
            return;

        // The NLS document is parsed lazily on the first placeholder match and shared by both
        // fields, so values with no %key% never trigger a parse.
        JsonDocument? jdoc = null;
        if (!string.IsNullOrWhiteSpace(packageJson.DisplayName))
            packageJson.DisplayName = NlsVariableRegex().Replace(packageJson.DisplayName, m =>
            {
                jdoc ??= JsonDocument.Parse(nlsData);
                // The range [1..^1] strips the percent signs, so "%displayName%" looks up the key
                // "displayName". A missing key or a non-string value leaves the placeholder text
                // unchanged.
                return jdoc.RootElement.TryGetProperty(m.ValueSpan[1..^1], out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : m.Value;
            });
        if (!string.IsNullOrWhiteSpace(packageJson.Description))
            packageJson.Description = NlsVariableRegex().Replace(packageJson.Description, m =>
            {
                jdoc ??= JsonDocument.Parse(nlsData);
                return jdoc.RootElement.TryGetProperty(m.ValueSpan[1..^1], out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? string.Empty
                    : m.Value;
            });

        jdoc?.Dispose();
    }

    /// <summary>
    /// Placeholders are whole %...% tokens made of letters, digits, dots, hyphens and underscores,
    /// e.g. "%ext.title%".
    /// </summary>
    [GeneratedRegex(@"%[A-Za-z0-9\.\-_]+%")]
    private static partial Regex NlsVariableRegex();
    /// <summary>
    /// The lazy capture plus \s*\z trims trailing whitespace from the file name, and Singleline
    /// lets a name span line breaks.
    /// </summary>
    [GeneratedRegex(@"\A\s*SEE\s+LICEN[SC]E\s+IN\s+(?<1>.+?)\s*\z", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex LicenseFileRegex();

    /// <summary>
    /// This struct owns a rented ArrayPool buffer until Dispose, so every caller wraps it in using;
    /// the slices it returns become invalid after disposal.
    /// </summary>
    private struct DeserializedData : IDisposable
    {
        private byte[]? uncompressedData;
        private readonly int packageJsonLength;
        private readonly int packageNlsJsonLength;
        private readonly int manifestLength;
        public DeserializedData(byte[] serialized)
        {
            // At least four bytes are required: the marker byte plus three lengths. The marker
            // must equal 1, the only format ReadAndParseMetadataFromPackage writes.
            if (serialized == null || serialized.Length < 4 || serialized[0] != 1)
                throw new InvalidDataException("Package manifest in database is not valid: missing header");

            int offset = 1;
            // The lengths are read with a shared, advancing offset in the order they were written;
            // whatever follows them is the Brotli payload.
            this.packageJsonLength = SlimBinaryFormatter.ReadLength(serialized, ref offset);
            this.packageNlsJsonLength = SlimBinaryFormatter.ReadLength(serialized, ref offset);
            this.manifestLength = SlimBinaryFormatter.ReadLength(serialized, ref offset);

            // The pool may hand back a larger array than requested, so the exact total is checked
            // against bytesWritten and all three accessors slice by the stored lengths.
            this.uncompressedData = ArrayPool<byte>.Shared.Rent(this.packageJsonLength + this.packageNlsJsonLength + this.manifestLength);
            if (!BrotliDecoder.TryDecompress(serialized.AsSpan(offset), this.uncompressedData, out var bytesWritten) || bytesWritten != this.packageJsonLength + this.packageNlsJsonLength + this.manifestLength)
                throw new InvalidDataException("Package manifest in database is not valid: unexpected size");
        }

        public readonly ReadOnlyMemory<byte> PackageJson => this.uncompressedData.AsMemory(0, this.packageJsonLength);
        public readonly ReadOnlyMemory<byte> PackageNlsJson => this.uncompressedData.AsMemory(this.packageJsonLength, this.packageNlsJsonLength);
        public readonly ReadOnlyMemory<byte> Manifest => this.uncompressedData.AsMemory(this.packageJsonLength + this.packageNlsJsonLength, this.manifestLength);

        public void Dispose()
        {
            // Nulling the field after Return keeps a repeated Dispose from returning the same
            // array to the pool twice.
            if (this.uncompressedData != null)
            {
                ArrayPool<byte>.Shared.Return(this.uncompressedData);
                this.uncompressedData = null;
            }
        }
    }

    /// <summary>
    /// The manifest exposes no named extra properties, so every lookup reports false with a null
    /// value.
    /// </summary>
    bool IPackageManifest.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        value = null;
        return false;
    }
}
