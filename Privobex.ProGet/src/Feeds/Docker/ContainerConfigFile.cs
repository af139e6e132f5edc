/*
 * Reads a container image config JSON object into read-only properties: architecture, OS and
 * docker_version from the root, the image digest, exposed ports, environment, volumes and labels
 * from config, and the history list. All parsing happens once in the constructor. Sections that
 * are missing or of the wrong JSON type are skipped, and the closing null-coalescing assignments
 * leave every collection property non-null.
 */
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.Feeds.Docker;

public sealed class ContainerConfigFile // https://github.com/opencontainers/image-spec/blob/master/config.md
{
    public ContainerConfigFile(JObject root)
    {
        this.Architecture = (string)root.Property("architecture");

        var config = (JObject?)root.Property("config")?.Value;
        if (config != null)
        {
            // An absent or empty Image value leaves Image null instead of passing an empty string
            // to DockerDigest.Parse.
            var imageDigest = (string)config.Property("Image");
            if (!string.IsNullOrEmpty(imageDigest))
                this.Image = DockerDigest.Parse(imageDigest, null);

            // Ports and volumes are JSON objects whose keys carry the data, so only the names are
            // kept; {"80/tcp":{}} gives ["80/tcp"].
            var ports = config.Property("ExposedPorts")?.Value as JObject;
            if (ports != null)
                this.ExposedPorts = Array.AsReadOnly(ports.Properties().Select(p => p.Name).ToArray());

            var env = config.Property("Env")?.Value as JArray;
            if (env != null)
                this.Environment = parseEnvironment(env.Select(e => (string)e!));

            var volumes = config.Property("Volumes")?.Value as JObject;
            if (volumes != null)
                this.Volumes = Array.AsReadOnly(volumes.Properties().Select(p => p.Name).ToArray());

            var labels = config.Property("Labels")?.Value as JObject;
            if (labels != null)
                this.Labels = labels.Properties().ToDictionary(p => p.Name, p => p.Value.ToString());
        }

        this.DockerVersion = (string)root.Property("docker_version");

        var history = root.Property("history")?.Value as JArray;
        if (history != null)
            this.History = Array.AsReadOnly(history.OfType<JObject>().Select(h => new HistoryEntry(h)).ToArray());

        // Splits at the first '=' only, so "A=b=c" maps A to "b=c" and a bare "A" maps A to an
        // empty string; a repeated key keeps its last value.
        static Dictionary<string, string> parseEnvironment(IEnumerable<string> values)
        {
            Dictionary<string, string> retVal = new();
            foreach (string value in values)
            {
                var split = value.Split(['='], 2);
                if (split.Length > 1)
                    retVal[split[0]] = split[1];
                else
                    retVal[split[0]] = string.Empty;
            }
            return retVal;
        }

        this.OS = (string)root.Property("os");

        // Sections absent from the JSON become empty collections here.
        this.ExposedPorts ??= [];
        this.Environment ??= new Dictionary<string, string>();
        this.Volumes ??= [];
        this.History ??= [];
        this.Labels ??= new Dictionary<string, string>();

    }

    public string? Architecture { get; }

    public IReadOnlyList<string> ExposedPorts { get; }

    public IReadOnlyDictionary<string, string> Environment { get; }

    public IReadOnlyDictionary<string, string> Labels { get; }

    public DockerDigest? Image { get; }

    public IReadOnlyList<string> Volumes { get; }

    public string? DockerVersion { get; }

    public IReadOnlyList<HistoryEntry> History { get; }

    public string? OS { get; }

    public sealed class HistoryEntry
    {
        /// <summary>
        /// A missing created value becomes default(DateTimeOffset) and a missing empty_layer
        /// becomes false, which is why both properties are non-nullable.
        /// </summary>
        public HistoryEntry(JObject obj)
        {
            this.CreatedDate = (DateTimeOffset?)obj.Property("created") ?? default;
            this.Command = (string)obj.Property("created_by");
            this.EmptyLayer = (bool?)obj.Property("empty_layer") ?? false;
        }

        public DateTimeOffset CreatedDate { get; }

        public string? Command { get; }

        public bool EmptyLayer { get; }
    }
}
