#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the FeedPackages_Table argument: a package's latest versions and total download
/// count in a feed.
/// </summary>
public sealed class FeedPackageEntry
{
    public int PackageName_Id { get; set; }
    public string? Latest_Package_Version { get; set; }
    public string? LatestStable_Package_Version { get; set; }
    public long Total_Download_Count { get; set; }
}
