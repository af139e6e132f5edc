/*
 * Holds the persisted universal-feed flag for caching constructed virtual packages.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Universal;

public sealed class UniversalFeedConfig : FeedConfig
{
    [Persistent]
    public bool CacheConstructedVirtualPackages { get; set; }
}
