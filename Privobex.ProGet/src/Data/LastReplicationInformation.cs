using Privobex.Serialization;

namespace Privobex.ProGet.Data;

/// <summary>
/// A replication client's last execution as it reported it; stored as persisted XML with the
/// client's ReplicationClients row and shown on the edge node overview.
/// </summary>
public sealed class LastReplicationInformation
{
    [Persistent]
    public int ExecutionId { get; set; }

    [Persistent]
    public string? ExecutionState { get; set; }

    [Persistent]
    public string? ExecutionStatus { get; set; }

    [Persistent]
    public long ExecutionRunDateTicks { get; set; }

    [Persistent]
    public long? LastDownloadDateTicks { get; set; }

    public DateTime ExecutionRunDate => new(this.ExecutionRunDateTicks, DateTimeKind.Utc);
    public DateTime? LastDownloadDate => this.LastDownloadDateTicks is long ticks ? new DateTime(ticks, DateTimeKind.Utc) : null;
}
