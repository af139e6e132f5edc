#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the package stats an edge node reports: a package version by its package URL parts,
/// how often it was downloaded there, and when it was last downloaded.
/// </summary>
public interface IEdgeNodePackageStatEntry
{
    string? PackageGroup_Name { get; }
    string Package_Name { get; }
    string? Package_Version { get; }
    string? Qualifier_Text { get; }
    long Download_Count { get; }
    DateTime? LastDownloaded_Date { get; }
}
