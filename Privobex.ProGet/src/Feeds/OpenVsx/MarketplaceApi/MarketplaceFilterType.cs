namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

/// <summary>
/// The kind of a query criterion; the numbers are the ones clients send.
/// </summary>
public enum MarketplaceFilterType
{
    ExtensionId = 4,
    Category = 5,
    ExtensionName = 7,
    SearchText = 10
}
