// Stand-in for the maker's task runner library: the status a task runner reports to the service
// monitor and the health check.
namespace Privobex
{
    /// <summary>
    /// A runner's last and next run times (null when not known) and the subtasks running now. The
    /// parameterless constructor lets the binary formatter rebuild it when another node sends it.
    /// </summary>
    public sealed record TaskRunnerStatus(string TaskRunnerName, DateTimeOffset? LastRunTime, DateTimeOffset? NextRunTime, IEnumerable<TaskRunners.TaskRunnerSubtaskStatus> Subtasks)
    {
        private TaskRunnerStatus()
            : this(string.Empty, null, null, [])
        {
        }
    }
}

namespace Privobex.TaskRunners
{
    public sealed record TaskRunnerSubtaskStatus(string? Id, DateTimeOffset StartTime, string Description)
    {
        private TaskRunnerSubtaskStatus()
            : this(null, default, string.Empty)
        {
        }
    }
}
