namespace Privobex.ProGet.Feeds.NuGet.V2.OData;

/// <summary>
/// The properties of a V2FeedPackage entry, as the $metadata document declares them and $filter
/// and $orderby name them. Local packages are described with it for query evaluation.
/// </summary>
public sealed class Metadata
{
    public required string Id { get; init; }
    public required string Version { get; init; }
    public required string NormalizedVersion { get; init; }
    public string? Title { get; init; }
    public string? Authors { get; init; }
    public string? Icon { get; init; }
    public string? IconUrl { get; init; }
    public string? License { get; init; }
    public string? LicenseUrl { get; init; }
    public string? ProjectUrl { get; init; }
    public string? ReportAbuseUrl { get; init; }
    public string? GalleryDetailsUrl { get; init; }
    public int DownloadCount { get; init; }
    public int VersionDownloadCount { get; init; }
    public bool RequireLicenseAcceptance { get; init; }
    public string? Description { get; init; }
    public string? Language { get; init; }
    public string? Summary { get; init; }
    public string? ReleaseNotes { get; init; }
    public DateTime Published { get; init; }
    public DateTime Created { get; init; }
    public DateTime LastUpdated { get; init; }
    /// <summary>
    /// "id:range:framework" items separated by "|".
    /// </summary>
    public string? Dependencies { get; init; }
    public string? PackageHash { get; init; }
    public long PackageSize { get; init; }
    public string? PackageHashAlgorithm { get; init; }
    public string? Copyright { get; init; }
    public string? Tags { get; init; }
    public bool IsAbsoluteLatestVersion { get; init; }
    public bool IsLatestVersion { get; init; }
    public bool IsPrerelease { get; init; }
    public bool Listed { get; init; }
}
