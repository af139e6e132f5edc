/*
 * Collapses the package records of one version into a single row: downloads are summed, the row is
 * listed or deprecated if any record is, and the connector is the first non-null one. PUrl and
 * Metadata come from the first record, so an empty sequence makes packageList[0] throw.
 */
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions;

internal sealed class VersionEntry
{
    public VersionEntry(PackageVersion version, IEnumerable<IPackageMetadata> packages)
    {
        var packageList = packages.ToList();

        this.Version = version;
        this.Downloads = packageList.Sum(p => p.Downloads);
        this.Connector = packageList.FirstOrDefault(p => p.Connector != null)?.Connector;
        this.Listed = packageList.Any(p => p.Listed);
        this.Deprecated = packageList.Any(p => p.Deprecated);
        this.PUrl = packageList[0].PUrl.WithoutQualifier();
        this.Metadata = packageList[0];
    }

    public PackageVersion Version { get; }
    public long? Downloads { get; }
    public Connector Connector { get; }
    public bool Listed { get; }
    public bool Deprecated { get; }
    public PackageVersionId PUrl { get; }
    public IPackageMetadata Metadata { get; }
}
