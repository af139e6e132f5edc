/*
 * One filter condition, matching a filter type against a string value.
 */
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public readonly record struct MarketplaceExtensionQueryCriteria(MarketplaceFilterType FilterType, string Value);
