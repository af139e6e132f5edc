#nullable enable

namespace Privobex.ProGet.Data;

/// <summary>
/// Read-only view of the feeds a replication covers; RemoteFeedNames pair with FeedIds by position.
/// </summary>
public interface IReplicationConfiguration
{
    IReadOnlyList<int>? FeedIds { get; }
    IReadOnlyList<string>? RemoteFeedNames { get; }
}
