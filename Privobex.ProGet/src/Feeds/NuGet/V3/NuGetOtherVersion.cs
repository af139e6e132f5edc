namespace Privobex.ProGet.Feeds.NuGet.V3;

/// <summary>
/// One version of a package as a v3 search result lists it, with that version's download count.
/// </summary>
public sealed record NuGetOtherVersion(PackageVersion<NuGetVersion> Version, long Downloads);
