using System.IO.Compression;

namespace Privobex.ProGet.Feeds.NuGet.V2;

/// <summary>
/// A package entry of a NuGet v2 (OData) feed: the entry's properties by name (ignoring case), with
/// typed accessors for the ones the server reads. Version holds the parsed package version.
/// </summary>
public class NuGetPackageV2
{
    private readonly Dictionary<string, NuGetPackagePropertyInfo> properties = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first property of each name is kept.
    /// </summary>
    public NuGetPackageV2(IEnumerable<NuGetPackagePropertyInfo> properties)
    {
        foreach (var p in properties)
            this.properties.TryAdd(p.PropertyName, p);
    }

    public string Id => this.GetPropertyValueOrDefault<string>("Id")!;
    public PackageVersion<NuGetVersion> Version => this.GetPropertyValueOrDefault<PackageVersion<NuGetVersion>>("Version")!;
    public string? Title => this.GetPropertyValueOrDefault<string>("Title");
    /// <summary>
    /// The feed lists authors as one comma-separated value.
    /// </summary>
    public IReadOnlyList<string>? Authors => this.GetPropertyValueOrDefault<string>("Authors")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    public string? Summary => this.GetPropertyValueOrDefault<string>("Summary");
    public string? Description => this.GetPropertyValueOrDefault<string>("Description");
    public string? IconUrl => this.GetPropertyValueOrDefault<string>("IconUrl");
    public string? LicenseUrl => this.GetPropertyValueOrDefault<string>("LicenseUrl");
    /// <summary>
    /// The licence expression, when the feed gives one.
    /// </summary>
    public NuGetPackageLicense? License => this.GetPropertyValueOrDefault<string>("License") is { Length: > 0 } license ? new(license) : null;
    public string? ProjectUrl => this.GetPropertyValueOrDefault<string>("ProjectUrl");
    public string? ReleaseNotes => this.GetPropertyValueOrDefault<string>("ReleaseNotes");
    /// <summary>
    /// Null when the feed gives no repository URL.
    /// </summary>
    public NuGetRepository? Repository => this.GetPropertyValueOrDefault<string>("RepositoryUrl") is { Length: > 0 } url ? new(this.GetPropertyValueOrDefault<string>("RepositoryType"), url, null, null) : null;
    public string? Language => this.GetPropertyValueOrDefault<string>("Language");
    public string? Tags => this.GetPropertyValueOrDefault<string>("Tags");
    public bool IsPrerelease => this.GetPropertyValueOrDefault<bool>("IsPrerelease");
    public bool RequireLicenseAcceptance => this.GetPropertyValueOrDefault<bool>("RequireLicenseAcceptance");
    /// <summary>
    /// Feeds that omit the flag list every entry.
    /// </summary>
    public bool Listed => this.GetPropertyValueOrDefault<bool?>("IsListed") ?? this.GetPropertyValueOrDefault<bool?>("Listed") ?? true;
    public DateTime? Published => this.GetPropertyValueOrDefault<DateTime?>("Published");
    public long? DownloadCount => this.GetInt64("DownloadCount");
    public long VersionDownloadCount => this.GetInt64("VersionDownloadCount") ?? 0;
    public string? PackageHash => this.GetPropertyValueOrDefault<string>("PackageHash");
    public long? PackageSize => this.GetInt64("PackageSize");
    public byte[]? SHA1Hash => this.GetPropertyValueOrDefault<string>("SHA1Hash") is { Length: > 0 } s ? Convert.FromHexString(s) : null;
    public string? DownloadUrl => this.GetPropertyValueOrDefault<string>("DownloadUrl");
    /// <summary>
    /// Parsed from the feed's "id:range:framework|..." form; entries without an id (a framework
    /// with no dependencies) are left out.
    /// </summary>
    public IEnumerable<NuGetPackageDependency> Dependencies
    {
        get
        {
            var text = this.GetPropertyValueOrDefault<string>("Dependencies");
            if (string.IsNullOrWhiteSpace(text))
                yield break;

            foreach (var entry in text.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(':');
                if (parts[0].Trim().Length > 0)
                    yield return new NuGetPackageDependency(parts[0].Trim(), parts.Length > 1 ? new NuGetDependencyVersionRange(parts[1]) : null, parts.Length > 2 ? parts[2].Trim().NullIf(string.Empty) : null);
            }
        }
    }

    public IEnumerable<NuGetPackagePropertyInfo> GetAllProperties() => this.properties.Values;

    /// <summary>
    /// The entry of a package file (.nupkg), read from the .nuspec at its root; null when there is
    /// none. The stream is left open.
    /// </summary>
    public static NuGetPackageV2? ReadFromNupkgFile(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, true);
        var nuspecEntry = zip.Entries.FirstOrDefault(e => !e.FullName.Contains('/') && e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));
        if (nuspecEntry is null)
            return null;

        using var nuspecStream = nuspecEntry.Open();
        var metadata = NuGetPackageMetadata.ReadFromNuspecFile(nuspecStream);
        return new NuGetPackageV2(
        [
            new("Id", metadata.Id),
            new("Version", PackageVersion<NuGetVersion>.Parse(metadata.Version, null)),
            new("Title", typeof(string), metadata.Title),
            new("Description", typeof(string), metadata.Description),
            new("Summary", typeof(string), metadata.Summary),
            new("IconUrl", typeof(string), metadata.IconUrl)
        ]);
    }

    /// <summary>
    /// The default of <typeparamref name="T"/> when the property is absent, null or of another type.
    /// </summary>
    public T? GetPropertyValueOrDefault<T>(string name) => this.properties.TryGetValue(name, out var p) && p.PropertyValue is T value ? value : default;

    /// <summary>
    /// Feeds type counts and sizes as Edm.Int32 or Edm.Int64.
    /// </summary>
    private long? GetInt64(string name) => this.properties.TryGetValue(name, out var p) && p.PropertyValue is IConvertible c ? c.ToInt64(null) : null;
}

/// <summary>
/// The licence expression of a v2 feed entry.
/// </summary>
public sealed record NuGetPackageLicense(string Value);

/// <summary>
/// One dependency of a v2 feed entry.
/// </summary>
public sealed record NuGetPackageDependency(string PackageId, NuGetDependencyVersionRange? VersionRange, string? TargetFramework);
