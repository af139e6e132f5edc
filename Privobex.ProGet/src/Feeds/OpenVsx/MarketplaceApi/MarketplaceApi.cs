/*
 * Immutable record structs shaping marketplace API responses: a generic results array wrapper, a
 * named count metadata item, and a named numeric statistic.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public readonly record struct MarketplaceResultWrapper<TResults>(TResults[] Results);

public readonly record struct MarketplaceResultMetadataItem(string Name, long Count)
{

}

public readonly record struct MarketplaceStatistic(string StatisticName, double Value);
