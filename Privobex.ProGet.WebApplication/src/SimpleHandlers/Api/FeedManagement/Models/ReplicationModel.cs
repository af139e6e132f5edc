/*
 * Defines the JSON shape of a feed's replication settings. One constructor fills it from a
 * FeedReplicationConfiguration, writing the mode names in lower case. GetReplicationXml goes the
 * other way: it parses the modes back, rebuilds the configuration, validates it and serializes it
 * to persisted-object XML.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models
{
    /// <summary>
    /// Properties that are null are left out of the serialized JSON instead of being written as
    /// null.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal sealed class ReplicationModel
    {
        /// <summary>
        /// Lets the model be created empty when JSON is read; every property starts as null.
        /// </summary>
        public ReplicationModel()
        {
        }

        public ReplicationModel(FeedReplicationConfiguration config)
        {
            // Mode names are lower-cased, so Mirror becomes mirror; GetReplicationXml parses them
            // back without regard to case.
            this.ClientMode = config.ClientMode.ToString().ToLower();
            this.ServerMode = config.ServerMode.ToString().ToLower();
            this.ClientToken = config.ClientToken;
            this.ServerToken = config.ServerToken;
            this.SourceUrl = config.SourceUrl;
        }

        [JsonProperty("clientMode")]
        public string ClientMode { get; set; }
        [JsonProperty("serverMode")]
        public string ServerMode { get; set; }
        [JsonProperty("clientToken")]
        public string ClientToken { get; set; }
        [JsonProperty("serverToken")]
        public string ServerToken { get; set; }
        [JsonProperty("sourceUrl")]
        public string SourceUrl { get; set; }

        public string GetReplicationXml()
        {
            // The TryParse results are ignored: an unrecognised or null mode leaves the enum at
            // its default value. Parsing ignores case, so lower-cased names such as
            // "mirror" parse to their enum values.
            Enum.TryParse<ClientReplicationMode>(this.ClientMode, true, out var clientMode);
            // The server mode follows the same default fallback as the client mode.
            Enum.TryParse<ServerReplicationMode>(this.ServerMode, true, out var serverMode);
            var config = new FeedReplicationConfiguration
            {
                ClientMode = clientMode,
                ServerMode = serverMode,
                ClientToken = this.ClientToken,
                ServerToken = this.ServerToken,
                SourceUrl = this.SourceUrl
            };

            // Validate is called on the rebuilt configuration before it is serialized.
            config.Validate();

            return Persistence.SerializeToPersistedObjectXml(config);
        }
    }
}
