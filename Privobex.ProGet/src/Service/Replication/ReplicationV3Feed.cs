/*
 * Holds one feed's replication settings and a source-generated System.Text.Json context that maps
 * them to camelCase JSON names, such as FeedName to feedName.
 */
using System.Text.Json.Serialization;

namespace Privobex.ProGet.Service.Replication;

internal sealed class ReplicationV3Feed
{
    public required string FeedName { get; init; }
    /// <summary>
    /// Nullable, so a missing state stays null rather than zero.
    /// </summary>
    public int? FeedState { get; init; }
    public bool PullContent { get; init; }
    public bool PullDeletes { get; init; }
    public bool PushContent { get; init; }
    public bool PushDeletes { get; init; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ReplicationV3Feed))]
internal sealed partial class ReplicationV3JsonContext : JsonSerializerContext;
