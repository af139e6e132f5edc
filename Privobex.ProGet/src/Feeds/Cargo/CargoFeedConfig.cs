/*
 * Two persisted feed settings, surfaced by CargoFeed as its dependency-resolution override
 * properties.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Cargo
{
    public class CargoFeedConfig : FeedConfig 
    {
        [Persistent]
        public bool ForceUnspecifiedDependencyResolutionThroughFeed { get; set; }

        [Persistent]
        public bool OverrideAllDependencyResolutionThroughFeed { get; set; }
    }
}
