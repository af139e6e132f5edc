/*
 * Maps a Docker image's JSON description onto typed properties by Newtonsoft.Json key. It holds
 * the id and parent as hex strings, the creation time, author, architecture, OS and size, and
 * keeps config as a raw JObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.Feeds.Docker
{
    public sealed class DockerImageDetails
    {
        [JsonProperty("id")]
        public HexString Id { get; set; }

        [JsonProperty("parent")]
        public HexString Parent { get; set; }

        [JsonProperty("created")]
        public DateTimeOffset Created { get; set; }

        [JsonProperty("author")]
        public string? Author { get; set; }

        [JsonProperty("architecture")]
        public string? Architecture { get; set; }

        [JsonProperty("os")]
        public string? OS { get; set; }

        /// <summary>
        /// Unlike the other keys, this one is written as "Size" with a capital letter when
        /// serialized.
        /// </summary>
        [JsonProperty("Size")]
        public long Size { get; set; }

        [JsonProperty("config")]
        public JObject? Config { get; set; }
    }
}
