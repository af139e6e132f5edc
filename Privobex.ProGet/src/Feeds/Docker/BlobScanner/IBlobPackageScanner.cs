namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

/// <summary>
/// Reads the installed-package database of one package manager from a file in an image layer.
/// </summary>
internal interface IBlobPackageScanner
{
    string IndexTypeDisplayName { get; }

    /// <summary>
    /// A cheap test on the entry's path; the file is read only when this returns true.
    /// </summary>
    bool IsMaybePackageIndexFile(string name);
    IEnumerable<PackageVersionId> GetInstalledPackages(Stream source);
}
