/*
 * Adds two persisted on/off settings, case-sensitive mode and versioning, to the shared feed
 * configuration.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Assets;

public sealed class AssetFeedConfig : FeedConfig
{
    [Persistent]
    public bool CaseSensitiveMode { get; set; }
    [Persistent]
    public bool VersioningEnabled { get; set; }
}
