/*
 * Parses a VSIX extension manifest from XML into immutable identity and display fields, accepting
 * both the PackageManifest and Vsix root schemas. Stream and byte loads wrap any parse failure in
 * InvalidPackageException. Reading a package opens the .vsix zip, copies extension.vsixmanifest
 * into memory, and returns the parsed manifest with its raw bytes. Stored rows are reparsed from
 * those bytes, and TryGetProperty exposes fields by name.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Xml.Linq;
using System.Xml.XPath;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Vsix;

public sealed class VsixManifest : IPackageManifest<VsixManifest>
{
    /// <summary>
    /// Both schemas need an Id and a parseable version and throw FormatException when either is
    /// missing. Every other field stays null when its element or attribute is absent. Elements are
    /// looked up in the root's namespace, so a default namespace matches.
    /// </summary>
    private VsixManifest(XDocument xdoc)
    {
        var root = xdoc.Root ?? throw new FormatException("Root element was not expected.");
        var ns = root.Name.Namespace;
        switch (root.Name.LocalName)
        {
            case "PackageManifest":
                var metadata = root.Element(ns + "Metadata") ?? throw new FormatException("Expected Metadata element in PackageManifest element.");
                var identity = metadata.Element(ns + "Identity") ?? throw new FormatException("Expected Identity element in Metadata element.");

                this.Id = (string?)identity.Attribute("Id")!;
                if (string.IsNullOrEmpty(this.Id))
                    throw new FormatException("Missing Id attribute on Identity element.");

                var sVersion = (string?)identity.Attribute("Version")!;
                if (string.IsNullOrEmpty(sVersion))
                    throw new FormatException("Missing Version attribute on Identity element.");
                this.Version = PackageVersion<VsixVersion>.Parse(sVersion);

                this.Publisher = (string?)identity.Attribute("Publisher");
                this.DisplayName = (string?)metadata.Element(ns + "DisplayName");
                this.Description = (string?)metadata.Element(ns + "Description");
                this.GettingStartedUrl = (string?)metadata.Element(ns + "GettingStartedGuide");
                this.ReleaseNotesUrl = (string?)metadata.Element(ns + "ReleaseNotes");
                this.MoreInfoUrl = (string?)metadata.Element(ns + "MoreInfo");
                this.License = (string?)metadata.Element(ns + "License");
                this.Icon = (string?)metadata.Element(ns + "Icon");
                this.PreviewImage = (string?)metadata.Element(ns + "PreviewImage");
                // Tags is one comma-separated element, and entries are trimmed with blanks
                // dropped. So "a, ,b " becomes ["a", "b"], and a missing element gives an empty
                // list.
                this.Tags = (((string?)metadata.Element(ns + "Tags")) ?? string.Empty).Split(',')
                    .Select(t => (t, trimmed: t.Trim()))
                    .Where(a => !string.IsNullOrEmpty(a.trimmed))
                    .Select(a => a.trimmed)
                    .ToList()
                    .AsReadOnly();
                break;
            // The Vsix schema keeps identity and display data as children of Identifier. It has no
            // tags, getting-started or release-notes fields, so those stay empty or null.
            case "Vsix":
                var identifier = root.Element(ns + "Identifier") ?? throw new FormatException("Expected Identifier element in Vsix element.");

                this.Id = (string?)identifier.Attribute("Id")!;
                if (string.IsNullOrEmpty(this.Id))
                    throw new FormatException("Missing Id attribute on Identifier element.");

                var sVersion1 = (string?)identifier.Element(ns + "Version"); // this is what VS does, not Version attribute
                if (string.IsNullOrEmpty(sVersion1))
                    throw new FormatException("Missing Version element in Identifier element.");
                this.Version = PackageVersion<VsixVersion>.Parse(sVersion1);

                this.DisplayName = (string?)identifier.Element(ns + "Name");
                this.Publisher = (string?)identifier.Element(ns + "Author");
                this.Description = (string?)identifier.Element(ns + "Description");
                this.Icon = (string?)identifier.Element(ns + "Icon");
                this.PreviewImage = (string?)identifier.Element(ns + "PreviewImage");
                this.License = (string?)identifier.Element(ns + "License");
                this.MoreInfoUrl = (string?)identifier.Element(ns + "MoreInfoUrl");
                this.Tags = ReadOnlyCollection<string>.Empty;
                break;
            default:
                throw new FormatException("Root element " + root.Name.LocalName + " was not expected.");
        }
    }

    public string Id { get; }
    public PackageVersion<VsixVersion> Version { get; }
    public string? Publisher { get; }
    public string? DisplayName { get; }
    public string? Description { get; }
    public string? GettingStartedUrl { get; }
    public string? ReleaseNotesUrl { get; }
    public string? MoreInfoUrl { get; }
    public string? License { get; }
    public string? Icon { get; }
    public string? PreviewImage { get; }
    public ReadOnlyCollection<string> Tags { get; }
    /// <summary>
    /// Set only by Load(row) from the row's Allow_Indicator. It is null for manifests parsed from
    /// streams, bytes or packages.
    /// </summary>
    public bool? AllowDownloadOverride { get; private set; }

    /// <summary>
    /// Identity uses the Vsix feed type with no group, and the version in its string form.
    /// </summary>
    public PackageVersionId PUrl => new(new(FeedType.Vsix, this.Id, null), this.Version.ToString());

    PackageLicenseDeclaration IPackageManifest.LicenseDeclaration => new PackageLicenseDeclaration.None();

    /// <summary>
    /// The null check runs before the try, so a null stream still throws ArgumentNullException. Any
    /// later exception from XML parsing or validation, FormatException included, is rethrown as
    /// InvalidPackageException with the same message and the original as inner exception.
    /// </summary>
    public static VsixManifest Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        try
        {
            var xdoc = XDocument.Load(stream);
            return new VsixManifest(xdoc);
        }
        catch (Exception ex)
        {
            throw new InvalidPackageException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Same wrapping as the stream overload, over a MemoryStream on the given bytes.
    /// </summary>
    public static VsixManifest Load(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        try
        {
            using var stream = new MemoryStream(data);
            var xdoc = XDocument.Load(stream);
            return new VsixManifest(xdoc);
        }
        catch (Exception ex)
        {
            throw new InvalidPackageException(ex.Message, ex);
        }
    }
    public static VsixManifest Load(FeedPackageVersions_Extended row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row without stored manifest bytes returns null despite the non-nullable return type,
        // so callers must check.
        if (row.Manifest_Bytes == null)
            return null!;

        using var stream = new MemoryStream(row.Manifest_Bytes, false);
        var manifest = Load(stream);
        manifest.AllowDownloadOverride = (bool?)row.Allow_Indicator;
        return manifest;
    }

    static (VsixManifest, byte[]) IPackageManifest<VsixManifest>.ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        ArgumentNullException.ThrowIfNull(packageStream);

        // leaveOpen is true, so disposing the archive leaves packageStream open for the caller.
        // The manifest entry must sit at the archive root under exactly this name.
        using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, true);
        var metaEntry = archive.GetEntry("extension.vsixmanifest")
            ?? throw new InvalidPackageException("Package does not contain extension.vsixmanifest file.");

        using var entryStream = metaEntry.Open();
        using var manifestData = new MemoryStream();
        entryStream.CopyTo(manifestData);
        // Rewind so Load reads from the start. ToArray copies the whole buffer whatever the
        // position, so the returned bytes match what was parsed.
        manifestData.Position = 0;
        return (Load(manifestData), manifestData.ToArray());
    }

    static VsixManifest IPackageManifest<VsixManifest>.ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        // Reparses the stored bytes through the byte-array overload, and AllowDownloadOverride
        // stays null here.
        return Load(row.Manifest_Bytes);
    }

    /// <summary>
    /// "Tags" matches case-insensitively and joins with ", ", so ["a","b"] gives "a, b". Other
    /// names are matched case-sensitively against public properties by reflection, and the value is
    /// returned as its string. An unknown name, a null value or any exception from the lookup
    /// returns false.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        if (string.Equals(name, "Tags", StringComparison.OrdinalIgnoreCase))
        {
            value = string.Join(", ", this.Tags);
            return true;
        }

        try
        {
            var p = typeof(VsixManifest).GetProperty(name);
            value = p?.GetValue(this)?.ToString();
            if (value == null)
                return false;

            return true;
        }
        catch
        {
            value = null;
            return false;
        }
    }
}
