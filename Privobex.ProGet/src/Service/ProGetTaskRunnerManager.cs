/*
 * Builds the service's fixed set of task runners and reports whether this node acts as primary. It
 * does so when SetPrimary marked it or when high-availability mode is off, so a node without that
 * mode always counts as primary.
 */
using Privobex.ProGet.Service.TaskRunners;

namespace Privobex.ProGet.Service;

internal sealed class ProGetTaskRunnerManager : TaskRunnerManager
{
    private bool isPrimary;
    private bool isHighAvailability;

    private ProGetTaskRunnerManager(params TaskRunner[] taskRunners)
        : base(taskRunners)
    {
    }

    public override bool IsPrimary => this.isPrimary || !this.IsHighAvailabilityModeEnabled();

    public void SetPrimary(bool isPrimary) => this.isPrimary = isPrimary;

    public static ProGetTaskRunnerManager Create()
    {
        // The runners are handed to the base class in the order listed here.
        return new ProGetTaskRunnerManager(
            new ServiceHeartbeatRunner(),
            new FailoverDetectionRunner(),
            new ProxyConfigurationRunner(),
            new DropPathMonitorRunner(),
            new ScheduledJobDispatchRunner(),
            new ExecutionDispatcherRunner(),
            new FeedReplicationRunner(),
            new SystemReplicationRunner(),
            new DockerUploadCleanupRunner(),
            new ConnectorCacheCheckRunner(),
            new MultipartUploadCleanupRunner(),
            new PublishEdgeNodeDataTaskRunner(),
            new NodeMessageCleanupRunner(),
            new IndexFileUpdateTaskRunner(),
            new LocalDatabaseUpdateTaskRunner(),
            new UpdateCheckerRunner()
        );
    }

    private bool IsHighAvailabilityModeEnabled()
    {
        try
        {
            // The assignment keeps the last value read, so if reading the configuration throws,
            // the catch reuses it; before any successful read that value is false.
            return this.isHighAvailability = ProGetConfig.Service.HighAvailabilityMode;
        }
        catch
        {
            return this.isHighAvailability;
        }
    }
}
