/*
 * One filter block, grouping criteria with a page number, page size and sort settings.
 */
using System.Collections.Immutable;

#nullable enable
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public sealed record MarketplaceExtensionQueryFilter(
    ImmutableArray<MarketplaceExtensionQueryCriteria> Criteria,
    int PageNumber,
    int PageSize,
    int SortBy,
    int SortOrder
);
