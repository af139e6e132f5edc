/*
 * Immutable pair of a message level and its text, one line of an execution log shown on the
 * executions pages.
 */
using Privobex.Diagnostics;

namespace Privobex.ProGet.WebApplication.Pages.Executions;

internal sealed class ExecutionLogEntry
{
    public ExecutionLogEntry(MessageLevel level, string message)
    {
        this.Level = level;
        this.Message = message;
    }

    public MessageLevel Level { get; }
    public string Message { get; }
}
