/*
 * Read-only holder for a package's optional release notes and repository details, set at
 * construction.
 */
#nullable enable

namespace Privobex.ProGet.Feeds.NuGet;

public sealed class ExtendedNuGetPackageInfo(string? releaseNotes, NuGetRepository? repository)
{
    public string? ReleaseNotes { get; } = releaseNotes;
    public NuGetRepository? Repository { get; } = repository;
}
