namespace Privobex.ProGet.Feeds;

/// <summary>
/// What a feed is serving when its connectors are asked whether a package is included.
/// </summary>
public enum ConnectorFilterUsage
{
    ApiRequest,
    BrowseFeedPage,
    PackageDetailsPage
}
