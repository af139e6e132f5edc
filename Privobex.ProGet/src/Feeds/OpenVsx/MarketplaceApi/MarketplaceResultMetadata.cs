/*
 * A named metadata group in query results, holding its metadata items.
 */
using System.Collections.Immutable;

#nullable enable
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
public sealed record MarketplaceResultMetadata(string MetadataType, ImmutableArray<MarketplaceResultMetadataItem> MetadataItems);
