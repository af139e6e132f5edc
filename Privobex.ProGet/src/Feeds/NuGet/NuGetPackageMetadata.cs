using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// A package's .nuspec manifest. The stored manifest bytes are the .nuspec document itself, so they
/// are served back unchanged. Elements are matched by local name, whatever nuspec schema version
/// the namespace names.
/// </summary>
public class NuGetPackageMetadata : IPackageManifest<NuGetPackageMetadata>
{
    private readonly byte[] nuspec;

    /// <summary>
    /// Throws FormatException when the document has no package/metadata element or no id/version.
    /// </summary>
    public NuGetPackageMetadata(byte[] nuspecBytes)
    {
        // The array is kept as given, not copied, and is what WriteAsync and the package read
        // return byte for byte.
        this.nuspec = nuspecBytes;
        XDocument xdoc;
        using (var stream = new MemoryStream(nuspecBytes, false))
            xdoc = XDocument.Load(stream);

        // The first element named "metadata" under the root is used, whatever the root element is
        // called or which namespace it is in.
        var metadata = xdoc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata") ?? throw new FormatException("The .nuspec file has no metadata element.");
        // Only the first element with that name counts. Its text is trimmed, and an empty or
        // whitespace-only value becomes null.
        string? get(string name) => metadata.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim().NullIf(string.Empty);
        XElement? element(XElement parent, string name) => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        // Empty pieces are dropped after trimming, so "a, ,b" gives ["a", "b"], and a missing
        // value gives an empty array.
        static string[] list(string? value, params char[] separators) => value?.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

        this.Id = get("id") ?? throw new FormatException("The .nuspec file has no id.");
        this.Version = get("version") ?? throw new FormatException("The .nuspec file has no version.");
        this.Title = get("title");
        this.Authors = list(get("authors"), ',');
        this.Owners = list(get("owners"), ',');
        this.Description = get("description");
        this.Summary = get("summary");
        this.ReleaseNotes = get("releaseNotes");
        this.Copyright = get("copyright");
        this.Icon = get("icon");
        this.IconUrl = get("iconUrl");
        this.Language = get("language");
        this.ProjectUrl = get("projectUrl");
        this.LicenseUrl = get("licenseUrl");
        var license = element(metadata, "license");
        this.License = license?.Value.Trim().NullIf(string.Empty);
        this.LicenseType = (string?)license?.Attribute("type");
        // A missing or unparsable value counts as false; only "true" in any case gives true.
        this.RequireLicenseAcceptance = bool.TryParse(get("requireLicenseAcceptance"), out var rla) && rla;
        this.MinClientVersion = (string?)metadata.Attribute("minClientVersion");
        // For example, "json, xml;web" gives ["json", "xml", "web"].
        this.Tags = list(get("tags"), ' ', '\t', '\r', '\n', ',', ';');

        if (element(metadata, "repository") is { } repository)
            this.Repository = new NuGetRepository((string?)repository.Attribute("type"), (string?)repository.Attribute("url"), (string?)repository.Attribute("branch"), (string?)repository.Attribute("commit"));

        // Dependencies are either grouped by target framework or, in older manifests, one flat
        // list that applies to every framework.
        var groups = new List<NuGetPackageDependencyGroup>();
        if (element(metadata, "dependencies") is { } dependencies)
        {
            IReadOnlyList<NuGetPackageDependencyV3> read(XElement parent) => parent.Elements()
                .Where(e => e.Name.LocalName == "dependency" && !string.IsNullOrWhiteSpace((string?)e.Attribute("id")))
                .Select(e => new NuGetPackageDependencyV3(((string)e.Attribute("id")!).Trim(), new NuGetDependencyVersionRange((string?)e.Attribute("version")), null))
                .ToList();

            foreach (var group in dependencies.Elements().Where(e => e.Name.LocalName == "group"))
                groups.Add(new NuGetPackageDependencyGroup(((string?)group.Attribute("targetFramework")).NullIf(string.Empty), read(group)));

            // Only direct dependency children of the dependencies element count here, so those
            // inside groups are not read twice. The flat list is added last, as a group with no
            // framework.
            var ungrouped = read(dependencies);
            if (ungrouped.Count > 0)
                groups.Add(new NuGetPackageDependencyGroup(null, ungrouped));
        }
        this.DependencyGroups = groups;
    }

    public string Id { get; }
    public string Version { get; }
    public string? Title { get; }
    public IReadOnlyList<string> Authors { get; }
    public IReadOnlyList<string> Owners { get; }
    public string? Description { get; }
    public string? Summary { get; }
    public string? ReleaseNotes { get; }
    public string? Copyright { get; }
    public string? Icon { get; }
    public string? IconUrl { get; }
    public string? Language { get; }
    public string? ProjectUrl { get; }
    public string? LicenseUrl { get; }
    /// <summary>
    /// "expression" or "file" when the manifest has a license element.
    /// </summary>
    public string? LicenseType { get; }
    public string? License { get; }
    public bool RequireLicenseAcceptance { get; }
    public string? MinClientVersion { get; }
    public IReadOnlyList<string> Tags { get; }
    public NuGetRepository? Repository { get; }
    public IReadOnlyList<NuGetPackageDependencyGroup> DependencyGroups { get; }

    public PackageVersionId PUrl => NuGetFeed.CreatePUrl(this.Id, PackageVersion<NuGetVersion>.Parse(this.Version, null));

    PackageLicenseDeclaration IPackageManifest.LicenseDeclaration
    {
        get
        {
            // The order is expression, then file, then URL. A license element with an empty value
            // falls through to the URL check.
            if (string.Equals(this.LicenseType, "expression", StringComparison.OrdinalIgnoreCase) && this.License != null)
                return new PackageLicenseDeclaration.Spdx([this.License]);
            if (string.Equals(this.LicenseType, "file", StringComparison.OrdinalIgnoreCase) && this.License != null)
                return new PackageLicenseDeclaration.File(this.License);
            // aka.ms/deprecateLicenseUrl is the placeholder packers write beside a license element.
            if (!string.IsNullOrEmpty(this.LicenseUrl) && this.LicenseUrl != "https://aka.ms/deprecateLicenseUrl")
                return new PackageLicenseDeclaration.Url(this.LicenseUrl);
            return new PackageLicenseDeclaration.None();
        }
    }

    public static NuGetPackageMetadata ReadFromNuspecFile(Stream nuspecStream)
    {
        using var buffer = new MemoryStream();
        nuspecStream.CopyTo(buffer);
        return new NuGetPackageMetadata(buffer.ToArray());
    }
    /// <summary>
    /// Reads the whole .nupkg (see <see cref="ParsedNuGetPackage"/>); the returned bytes are its
    /// .nuspec file.
    /// </summary>
    public static (NuGetPackageMetadata, byte[]) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata? installMetadata)
    {
        var package = ParsedNuGetPackage.Read(packageStream);
        // The bytes returned are the instance's own array, not a copy.
        return (package, ((NuGetPackageMetadata)package).nuspec);
    }
    public static NuGetPackageMetadata ReadMetadataFromDataRow(IFeedPackageVersionTable row) => new(row.Manifest_Bytes);

    /// <summary>
    /// Writes the .nuspec document.
    /// </summary>
    public Task WriteAsync(Stream stream) => stream.WriteAsync(this.nuspec, 0, this.nuspec.Length);

    /// <summary>
    /// The lookup is by exact, case-sensitive public property name. Values that are not strings,
    /// bools or string lists, such as Repository or DependencyGroups, give false.
    /// </summary>
    bool IPackageManifest.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        // Lists are joined as "a, b" because their own ToString would not show the items.
        var v = typeof(NuGetPackageMetadata).GetProperty(name)?.GetValue(this);
        value = v is IReadOnlyList<string> items ? string.Join(", ", items) : v is string or bool ? v : null;
        return value != null;
    }
}

/// <summary>
/// The source repository a .nuspec names.
/// </summary>
public sealed record NuGetRepository(string? Type, string? Url, string? Branch, string? Commit);
