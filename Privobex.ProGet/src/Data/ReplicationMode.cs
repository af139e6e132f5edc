namespace Privobex.ProGet.Data;

/// <summary>
/// The named pull/push patterns of a replication (see ReplicationConfiguration.GetMode); any other
/// pattern is Custom. Unspecified marks a configuration that has no mode chosen yet.
/// </summary>
public enum ReplicationMode
{
    Unspecified,
    None,
    MirrorContent,
    PullContent,
    PushContent,
    Custom
}
