/*
 * A query request: filters select and page extensions, AssetTypes lists the asset types wanted,
 * and Flags adjusts the query.
 */
using System.Collections.Immutable;

#nullable enable
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public sealed class MarketplaceExtensionQuery
{
    public required ImmutableArray<MarketplaceExtensionQueryFilter> Filters { get; init; }
    public required ImmutableArray<string> AssetTypes { get; init; }
    public MarketplaceQueryFlags Flags { get; init; }
}
