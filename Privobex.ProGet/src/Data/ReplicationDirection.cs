namespace Privobex.ProGet.Data;

/// <summary>
/// Which side of a feed replication this instance is. Outgoing connects to the other instance (at
/// RemoteUrl, with the sync token); Incoming waits for the other instance to connect here.
/// </summary>
public enum ReplicationDirection
{
    None,
    Outgoing,
    Incoming
}
