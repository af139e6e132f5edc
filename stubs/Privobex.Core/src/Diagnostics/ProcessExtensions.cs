// Stands in for the process helpers of the maker's core library (Privobex.Diagnostics): waiting for
// a started process while passing on its redirected output line by line.
using System.Diagnostics;

namespace Privobex.Diagnostics;

public static class ProcessExtensions
{
    /// <summary>
    /// Completes when the process has exited and its output has been passed on (at most 1 s more); cancelling
    /// stops the wait (the process keeps running) with an OperationCanceledException.
    /// </summary>
    public static async Task SafeWaitForExitAsync(this Process process, Action<string> outputLine, Action<string> errorLine, CancellationToken cancellationToken = default)
    {
        using var pumps = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var output = PumpAsync(process.StartInfo.RedirectStandardOutput ? process.StandardOutput : null, outputLine, pumps.Token);
        var error = PumpAsync(process.StartInfo.RedirectStandardError ? process.StandardError : null, errorLine, pumps.Token);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // A child left running (pg_ctl start's server) keeps the pipes open, so reading stops 1 s after exit.
        pumps.CancelAfter(1000);
        try { await Task.WhenAll(output, error).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }

        static async Task PumpAsync(StreamReader? reader, Action<string> line, CancellationToken cancellationToken)
        {
            if (reader is null)
                return;

            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } text)
                line(text);
        }
    }
}
