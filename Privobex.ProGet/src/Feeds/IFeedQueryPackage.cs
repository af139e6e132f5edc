namespace Privobex.ProGet.Feeds;

/// <summary>
/// One package version as the query API reports it.
/// </summary>
public interface IFeedQueryPackage
{
    PackageVersionId PUrl { get; }
    long TotalDownloads { get; }
    long Downloads { get; }
    DateTime Published { get; }
    string? PublishedBy { get; }
    long Size { get; }
    bool Listed { get; }
    byte[]? MD5 { get; }
    byte[]? SHA1 { get; }
    byte[]? SHA256 { get; }
    byte[]? SHA512 { get; }
    /// <summary>
    /// True or false when downloads are explicitly allowed or blocked; null otherwise.
    /// </summary>
    bool? Allow { get; }
    bool Deprecated { get; }
    string? DeprecationReason { get; }
}
