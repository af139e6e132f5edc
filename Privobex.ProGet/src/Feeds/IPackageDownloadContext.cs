namespace Privobex.ProGet.Feeds;

/// <summary>
/// Who downloads a package, recorded with the download statistics of a feed.
/// </summary>
public interface IPackageDownloadContext
{
    string UserName { get; }
    string ClientIPAddress { get; }
    string UserAgent { get; }

    /// <summary>
    /// The deployment the download is for, or null when the client named none.
    /// </summary>
    IPackageDeploymentData? GetDeploymentData();
}

/// <summary>
/// A deployment a package was downloaded for, recorded when the feed keeps deployment records.
/// </summary>
public interface IPackageDeploymentData
{
    string? Application { get; }
    string? Url { get; }
    string? Target { get; }
    string? UserName { get; }
    string? Description { get; }
    DateTimeOffset Date { get; }
}
