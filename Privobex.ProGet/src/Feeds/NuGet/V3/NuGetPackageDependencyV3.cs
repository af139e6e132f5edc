namespace Privobex.ProGet.Feeds.NuGet.V3;

/// <summary>
/// One dependency of a package as the v3 API lists it: id, version range and, when known, the
/// registration URL of the dependency.
/// </summary>
public sealed record NuGetPackageDependencyV3(string Id, NuGetDependencyVersionRange Range, string? Registration);

/// <summary>
/// The dependencies declared for one target framework; a null framework means any framework.
/// </summary>
public sealed class NuGetPackageDependencyGroup(string? targetFramework, IReadOnlyList<NuGetPackageDependencyV3>? dependencies)
{
    public string? TargetFramework { get; } = targetFramework;
    public IReadOnlyList<NuGetPackageDependencyV3> Dependencies { get; } = dependencies ?? [];
}

/// <summary>
/// Why a package version is deprecated, and which package to use instead.
/// </summary>
public sealed class PackageDeprecationData
{
    public IReadOnlyList<string>? Reasons { get; init; }
    public string? Message { get; init; }
    public string? AlternateName { get; init; }
    public string? AlternateVersions { get; init; }
}
