/*
 * A query response, holding matched extensions alongside metadata groups describing the results.
 */
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public sealed record MarketplaceExtensionQueryResults(
    MarketplaceExtension[] Extensions,
    MarketplaceResultMetadata[] ResultMetadata
);
