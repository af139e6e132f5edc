#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the package argument of DockerBlobs_RecordScanData: a package version found in an
/// image layer, and the path of the package database that lists it.
/// </summary>
public interface IDockerBlobPackageEntry
{
    string DatabasePath_Text { get; }
    int PackageVersion_Id { get; }
}

public sealed class DockerBlobPackageEntry : IDockerBlobPackageEntry
{
    public required string DatabasePath_Text { get; set; }
    public int PackageVersion_Id { get; set; }
}
