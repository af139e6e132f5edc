// Stand-in for the maker's execution engine: the error a script step raises to fail with a message.
namespace Privobex.ExecutionEngine.Executer;

public class ExecutionFailureException(string message) : Exception(message)
{
}
