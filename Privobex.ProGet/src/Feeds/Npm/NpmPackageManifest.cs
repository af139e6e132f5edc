using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Npm;

/// <summary>
/// The package.json of an npm package. A package file is a gzipped tar whose package.json sits in
/// one top folder ("package/package.json"); the raw package.json is what is stored with the package.
/// </summary>
public sealed partial class NpmPackageManifest : IPackageManifest<NpmPackageManifest>
{
    private NpmPackageManifest(JsonElement data) => this.Data = data;

    public JsonElement Data { get; }

    /// <summary>
    /// The version is stored in its normalized form, so "1.0.0+build" and "1.0.0+other" do not
    /// give two packages.
    /// </summary>
    public PackageVersionId PUrl
    {
        get
        {
            var id = NpmPackageId.Parse(this.Data.GetProperty("name").GetString());
            var version = PackageVersion<SemanticVersion2>.Parse(this.Data.GetProperty("version").GetString()!);
            // For example, "1.0.0+build" and "1.0.0+other" give the same version id.
            return new PackageVersionId(new PackageNameId(FeedType.Npm, id.Name, id.Scope), version.ToNormalizedUniqueString());
        }
    }
    public PackageLicenseDeclaration LicenseDeclaration => INpmPackage.GetLicenseDeclaration(this.Data);
    PackageVersionId? IPackageManifest.PUrl => this.PUrl;
    PackageLicenseDeclaration? IPackageManifest.LicenseDeclaration => this.LicenseDeclaration;

    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value) => INpmPackage.TryGetProperty(this.Data, name, out value);

    public static (NpmPackageManifest, byte[]?) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        // With leaveOpen, the caller keeps ownership of packageStream; only the gzip and tar
        // readers are disposed here.
        using var gzip = new GZipStream(packageStream, CompressionMode.Decompress, leaveOpen: true);
        using var tar = new TarReader(gzip);
        // The first matching entry wins, and any later package.json entries are never read.
        while (tar.GetNextEntry() is { } entry)
        {
            if (PackageJsonRegex().IsMatch(entry.Name) && entry.DataStream != null)
            {
                using var buffer = new MemoryStream();
                entry.DataStream.CopyTo(buffer);
                var bytes = buffer.ToArray();
                return (Parse(bytes), bytes);
            }
        }

        throw new InvalidPackageException("The file is not an npm package: package.json was not found.");
    }
    /// <summary>
    /// A row with no stored bytes is rejected here.
    /// </summary>
    public static NpmPackageManifest ReadMetadataFromDataRow(IFeedPackageVersionTable row) => Parse(row.Manifest_Bytes ?? throw new InvalidPackageException("The package has no stored package.json."));

    /// <summary>
    /// Copies a package file with the version in its package.json set to newVersion; writeHistory
    /// adds the repackaging record to the new archive before it is closed.
    /// </summary>
    public static Stream Repackage(Stream source, string newVersion, Action<TarWriter> writeHistory)
    {
        var output = new TemporaryStream();
        using (var gzipOut = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var writer = new TarWriter(gzipOut, TarEntryFormat.Pax, leaveOpen: true))
        {
            using var gzipIn = new GZipStream(source, CompressionMode.Decompress, leaveOpen: true);
            using var reader = new TarReader(gzipIn);
            while (reader.GetNextEntry(copyData: true) is { } entry)
            {
                if (PackageJsonRegex().IsMatch(entry.Name) && entry.DataStream != null)
                {
                    using var original = new MemoryStream();
                    entry.DataStream.CopyTo(original);
                    // Unlike reading, this rewrites every matching package.json, not just the
                    // first.
                    entry.DataStream = new MemoryStream(SetVersion(original.ToArray(), newVersion));
                }

                writer.WriteEntry(entry);
            }

            // The history entries must go in before the TarWriter is disposed. Disposing it writes
            // the end-of-archive marker and closes the gzip stream, so nothing can be added after
            // that.
            writeHistory(writer);
        }

        // The gzip and tar writers were left open on output, so it can be rewound and handed back
        // to the caller, who owns it from here.
        output.Position = 0;
        return output;
    }

    private static NpmPackageManifest Parse(byte[] packageJson)
    {
        using var doc = JsonDocument.Parse(packageJson);
        // The clone is needed because the document is disposed when this method returns, and a
        // JsonElement taken from a disposed JsonDocument can no longer be read. Only the presence
        // of name and version is checked here, not their types.
        var root = doc.RootElement.Clone();
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("name", out _) || !root.TryGetProperty("version", out _))
            throw new InvalidPackageException("package.json must have a name and a version.");

        return new NpmPackageManifest(root);
    }
    private static byte[] SetVersion(byte[] packageJson, string newVersion)
    {
        using var doc = JsonDocument.Parse(packageJson);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            // Property order and all other values are kept; only "version" is replaced where it
            // stands. If there is no version property, none is added. The output is re-indented,
            // so the original formatting is lost.
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (property.NameEquals("version"))
                    writer.WriteString("version", newVersion);
                else
                    property.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// This matches a package.json exactly one folder deep, with an optional "./" prefix.
    /// "package/package.json" and "./pkg/package.json" match; "package.json" and
    /// "package/lib/package.json" do not.
    /// </summary>
    [GeneratedRegex(@"^(\./)?[^/]+/package\.json$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageJsonRegex();
}
