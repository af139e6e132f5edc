/*
 * Shapes for reading an Artifact Hub package search response: a list of charts, each with its own
 * version, its repository, descriptive text and optional other versions.
 */
namespace Privobex.ProGet.Feeds.Helm;

internal sealed class ArtifactHubPackagesResponse
{
    public required IEnumerable<ArtifactHubChart2> Packages { get; init; }
}

internal readonly record struct ArtifactHubRepository(string Name, string Url);
internal class ArtifactHubChartVersion
{
    public required string Version { get; init; }
    public long? Ts { get; init; }
}
/// <summary>
/// Inherits Version and Ts, so a chart entry is itself a version record; AvailableVersions can list
/// other versions that carry only those two fields.
/// </summary>
internal sealed class ArtifactHubChart2 : ArtifactHubChartVersion
{
    public required string Name { get; init; }
    public required ArtifactHubRepository Repository { get; init; }
    public string? Readme { get; init; }
    public string? Description { get; init; }
    public string? License { get; init; }
    public bool Deprecated { get; init; }
    public string? LogoImageId { get; init; }
    public IEnumerable<ArtifactHubChartVersion>? AvailableVersions { get; init; }
}
