namespace Privobex.ProGet.Data;

/// <summary>
/// What a feed lets other instances do through its replication endpoint, as sent in the
/// X-ProGet-ServerSyncMode header: ReadOnly lets them only read (pull) from it, WriteOnly only
/// write (push) to it. None is the unset value of the older per-feed configuration.
/// </summary>
public enum ServerReplicationMode
{
    None,
    Disabled,
    ReadOnly,
    WriteOnly,
    ReadWrite
}
