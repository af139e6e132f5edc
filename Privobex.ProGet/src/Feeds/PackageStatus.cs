#nullable enable

namespace Privobex.ProGet.Feeds;

/// <summary>
/// The status of a package version. When setting it, a null Allow, Listed or Deprecated leaves that
/// field as it is; ClearAllowed drops an allow/block override. The download and publish fields are
/// only read.
/// </summary>
public sealed record PackageStatus(
    bool? Allow = null,
    bool? Listed = null,
    bool? Deprecated = null,
    string? DeprecationReason = null,
    bool ClearAllowed = false,
    int? DownloadCount = null,
    string? PublishedBy = null,
    DateTime? PublishedDate = null,
    DateTime? DownloadDate = null)
{
    public bool? Allow { get; set; } = Allow;
    public bool ClearAllowed { get; set; } = ClearAllowed;
}
