namespace Privobex.ProGet.Feeds;

/// <summary>
/// Orders package versions for the latest stable version of a package: a prerelease counts as no
/// version at all (like null), so it never wins over a stable version or over nothing.
/// </summary>
internal sealed class IgnoreLatestPrereleasePackageComparer<TVersion> : IComparer<PackageVersion<TVersion>?> where TVersion : IPackageVersion<TVersion>
{
    public static IgnoreLatestPrereleasePackageComparer<TVersion> Default { get; } = new();

    public int Compare(PackageVersion<TVersion>? x, PackageVersion<TVersion>? y)
        => LatestVersionComparer<TVersion>.Default.Compare(x?.IsPrerelease == true ? null : x, y?.IsPrerelease == true ? null : y);
}
