#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the Downloads_Table argument: how many downloads to add to a package version in a
/// feed, and when the last one happened.
/// </summary>
public interface IPackageDownloadEntry
{
    int Feed_Id { get; }
    int PackageVersion_Id { get; }
    int PackageName_Id { get; }
    int IncrementBy_Count { get; }
    DateTime LastDownloaded_Date { get; }
}

public sealed class PackageDownloadEntry : IPackageDownloadEntry
{
    public int Feed_Id { get; set; }
    public int PackageVersion_Id { get; set; }
    public int PackageName_Id { get; set; }
    public int IncrementBy_Count { get; set; }
    public DateTime LastDownloaded_Date { get; set; }
}
