namespace Privobex.ProGet.Feeds;

/// <summary>
/// Choices for adding a package file to a feed.
/// </summary>
[Flags]
public enum InstallPackageOptions
{
    None = 0,
    Default = None,
    /// <summary>
    /// The package is a cached copy of a connector's package rather than an upload.
    /// </summary>
    Cache = 1,
    /// <summary>
    /// Fail when the version is already in the feed.
    /// </summary>
    CreateOnly = 2,
    /// <summary>
    /// Replace the version when it is already in the feed.
    /// </summary>
    Overwrite = 4
}
