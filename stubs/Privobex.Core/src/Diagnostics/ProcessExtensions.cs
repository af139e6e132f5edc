// Stands in for the process helpers of the maker's core library (Privobex.Diagnostics): waiting for
// a started process while passing on its redirected output line by line.
using System.Diagnostics;

namespace Privobex.Diagnostics;

public static class ProcessExtensions
{
    /// <summary>
    /// Completes when the process has exited and all of its output has been passed on; cancelling
    /// stops the wait (the process keeps running) with an OperationCanceledException.
    /// </summary>
    public static async Task SafeWaitForExitAsync(this Process process, Action<string> outputLine, Action<string> errorLine, CancellationToken cancellationToken = default)
    {
        var output = PumpAsync(process.StartInfo.RedirectStandardOutput ? process.StandardOutput : null, outputLine, cancellationToken);
        var error = PumpAsync(process.StartInfo.RedirectStandardError ? process.StandardError : null, errorLine, cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await Task.WhenAll(output, error).ConfigureAwait(false);

        static async Task PumpAsync(StreamReader? reader, Action<string> line, CancellationToken cancellationToken)
        {
            if (reader is null)
                return;

            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } text)
                line(text);
        }
    }
}
