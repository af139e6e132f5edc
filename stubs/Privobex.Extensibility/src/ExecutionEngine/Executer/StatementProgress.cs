// Stand-in for the maker's execution engine: the progress of a single step of an execution.
namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Percentage and text of one step, e.g. 25 and "file.zip (3 MB remaining)".
/// </summary>
public sealed class StatementProgress(int? percent, string? message)
{
    public int? Percent { get; } = percent;
    public string? Message { get; } = message;
}
