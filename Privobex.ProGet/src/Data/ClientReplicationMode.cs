namespace Privobex.ProGet.Data;

/// <summary>
/// What a replicating client does with the other instance: pull changes, push them, or both
/// (Mirror). None is the unset value of the older per-feed configuration.
/// </summary>
public enum ClientReplicationMode
{
    None,
    Disabled,
    PullOnly,
    PushOnly,
    Mirror
}
