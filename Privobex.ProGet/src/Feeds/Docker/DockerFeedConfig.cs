/*
 * Holds the persisted settings of a Docker feed: five on/off flags and an optional list of tag
 * names. Each property is marked [Persistent] so that it is stored with the rest of the feed
 * configuration.
 */
using Privobex.Extensibility.FileSystems;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Docker
{
    public sealed class DockerFeedConfig : FeedConfig
    {
        [Persistent]
        public bool UseCommonBlobStorage { get; set; }

        [Persistent]
        public bool EnableStrictVersioning { get; set; }

        [Persistent]
        public string[]? PermittedInformationalTags { get; set; }

        [Persistent]
        public bool BlockExternalLayers { get; set; }

        [Persistent]
        public bool EnableLayerScanning { get; set; }

        [Persistent]
        public bool DisableLatestTagGeneration { get; set; }
    }
}
