/*
 * Runs system-wide at midnight each day, by the attribute's Quartz-style cron schedule, and hands
 * the work to DockerFeed.GarbageCollectAsync, passing this task and a progress callback.
 */
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.ScheduledTasks;

namespace Privobex.ProGet.ScheduledTasks.Docker;

[ScheduledTaskProperties(
    "DockerGarbageCollection",
    "Deletes unreferenced Docker blobs.",
    "0 0 0 * * ?",
    ScheduledTaskScope.System
)]
public sealed class DockerGarbageCollectionTask : ScheduledTaskBase
{
    public override Task ExecuteAsync(ScheduledTaskContext context)
    {
        // Each progress value the collection reports is written straight into PercentComplete
        // through the lambda.
        return DockerFeed.GarbageCollectAsync(
            null,
            this,
            p => this.PercentComplete = p
        );
    }
}
