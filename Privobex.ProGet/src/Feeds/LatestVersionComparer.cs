namespace Privobex.ProGet.Feeds;

/// <summary>
/// Orders package versions for the latest version of a package: a missing version (null) is
/// lower than any version, so the first version seen always becomes the latest.
/// </summary>
internal sealed class LatestVersionComparer<TVersion> : IComparer<PackageVersion<TVersion>?> where TVersion : IPackageVersion<TVersion>
{
    public static LatestVersionComparer<TVersion> Default { get; } = new();

    public int Compare(PackageVersion<TVersion>? x, PackageVersion<TVersion>? y) => Comparer<PackageVersion?>.Default.Compare(x, y);
}
