/*
 * Keeps ProGet running as a child process of this hosted service, relaunching the same executable
 * with "run" each time it exits until the host stops. On Windows a stop is requested by writing a
 * byte to an anonymous pipe, on Linux by SIGTERM; either way the child is killed if it has not
 * exited within five seconds. A child that exits within 30 seconds of starting counts as a
 * failure, and consecutive failures lengthen the delay before relaunch. When embedded PostgreSQL
 * is configured, a side loop keeps it started, and the database is stopped once supervision ends.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Privobex.DbUpdater;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.Embedded;

namespace Privobex.ProGet.Service;

/// <summary>
/// Supervisor for ProGet service, restarting it when it crashes.
/// </summary>
internal sealed partial class SupervisorService : BackgroundService
{
    /// <summary>
    /// OK means the child ran at least 30 seconds, Error means it exited sooner, Exit means the
    /// host asked to stop.
    /// </summary>
    private enum ServiceState
    {
        OK = 0,
        Error = 1,
        Exit = 2
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (SharedConfig.PostgresEnabled && EmbeddedDatabaseMan.IsConfigured)
        {
            // Not awaited; MonitorPostgresAsync catches its own exceptions and ends on
            // cancellation.
            _ = Task.Run(() => MonitorPostgresAsync(stoppingToken), stoppingToken);
        }

        // Counts consecutive quick exits; any run of 30 seconds or more resets it.
        var stopCount = 0;

        while (!stoppingToken.IsCancellationRequested)
        {
            var state = await RunProGetAsync(stoppingToken);
            if (state == ServiceState.Exit)
                break;

            if (state == ServiceState.OK)
            {
                stopCount = 0;
            }
            else
            {
                // Implement exponential back-off - 5 seconds, 15 seconds, 30 seconds.
                // If it runs successfully, above code resets stop count to zero.
                if (++stopCount > 1)
                {
                    // The first quick exit relaunches at once; the 2nd to 5th wait 5 s, the 6th to
                    // 10th 15 s, later ones 30 s, e.g. a 6th consecutive failure waits 15000 ms.
                    var restartDelay = stopCount <= 5 ? 5000 : stopCount <= 10 ? 15000 : 30000;
                    try
                    {
                        await Task.Delay(restartDelay, stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // A stop during the delay ends supervision without another launch.
                        break;
                    }
                }
            }
        }

        try
        {
            // Reached after an Exit or cancellation; the embedded database is stopped only if it
            // reports Started, and any error is just logged.
            if (EmbeddedDatabaseMan.IsConfigured && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() == EmbeddedDatabaseStatus.Started)
            {
                await EmbeddedDatabaseMan.StopDatabaseAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Unable to shut down PostgreSQL: {ex}");
        }
    }

    private static async Task<ServiceState> RunProGetAsync(CancellationToken stoppingToken)
    {
        var startTime = DateTime.UtcNow;

        bool canContinue;
        // Only Windows and Linux are handled; elsewhere the exception escapes ExecuteAsync.
        if (OperatingSystem.IsWindows())
        {
            canContinue = await RunProGetWindowsAsync(stoppingToken);
        }
        else if (OperatingSystem.IsLinux())
        {
            canContinue = await RunProGetLinuxAsync(stoppingToken);
        }
        else
        {
            throw new PlatformNotSupportedException();
        }

        if (!canContinue)
            return ServiceState.Exit;

        // Even a clean exit counts as Error when short; e.g. a child that exits after 12 seconds
        // returns Error.
        if (DateTime.UtcNow - startTime < new TimeSpan(0, 0, 30))
            return ServiceState.Error;

        return ServiceState.OK;
    }

    [SupportedOSPlatform("windows")]
    private static async Task<bool> RunProGetWindowsAsync(CancellationToken stoppingToken)
    {
        // The client handle is inheritable so the child can open the pipe from the handle string
        // passed in --controlPipe.
        using var pipeServer = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);

        using var process = GetProGetProcess();
        process.StartInfo.ArgumentList.Add("--controlPipe=" + pipeServer.GetClientHandleAsString());
        process.Start();
        // After Start the child has inherited its own copy, so the parent drops its client handle
        // and the child holds the only one.
        pipeServer.DisposeLocalCopyOfClientHandle();

        try
        {
            // Child output is forwarded to this console; an exit for any reason without
            // cancellation returns true, meaning relaunch.
            await process.SafeWaitForExitAsync(Console.WriteLine, Console.Error.WriteLine, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // stop requested for service, use pipe to ask ProGet to stop gracefully and escalate if it doesn't
            pipeServer.WriteByte((byte)'E'); // 'E' for "exit"
            pipeServer.Flush();

            try
            {
                // Any exception here, including the five-second timeout, ends in Kill.
                using var timeout = new CancellationTokenSource(5000);
                await process.SafeWaitForExitAsync(Console.WriteLine, Console.Error.WriteLine, timeout.Token);
            }
            catch
            {
                process.Kill();
            }

            // False tells the supervisor loop to stop relaunching.
            return false;
        }

        return true;
    }

    [SupportedOSPlatform("linux")]
    private static async Task<bool> RunProGetLinuxAsync(CancellationToken stoppingToken)
    {
        using var process = GetProGetProcess();
        process.Start();

        try
        {
            await process.SafeWaitForExitAsync(Console.WriteLine, Console.Error.WriteLine, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // stop requested for service, use SIGTERM to ask ProGet to stop gracefully and SIGKILL if it doesn't
            if (Kill(process.Id, 15) == 0)
            {
                try
                {
                    // Reached only when kill with signal 15 returned 0; the child then gets five
                    // seconds before Kill.
                    using var timeout = new CancellationTokenSource(5000);
                    await process.SafeWaitForExitAsync(Console.WriteLine, Console.Error.WriteLine, timeout.Token);
                }
                catch
                {
                    process.Kill();
                }
            }
            else
            {
                // The signal could not be sent, so the child is killed at once.
                process.Kill();
            }

            return false;
        }

        return true;
    }

    private static Process GetProGetProcess()
    {
        // Relaunches the current executable; UseShellExecute must be false for output redirection.
        var startInfo = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            UseShellExecute = false
        };

        startInfo.ArgumentList.Add("run");
        // The child is told this supervisor's process id.
        startInfo.ArgumentList.Add($"--supervisorPid={Environment.ProcessId}");

        return new Process
        {
            StartInfo = startInfo
        };
    }

    private static async Task MonitorPostgresAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Polls status and starts the database whenever it is not Started; a failed
                    // start logs its output and retries after 5 s, a successful one waits 30 s
                    // before checking again.
                    while (!stoppingToken.IsCancellationRequested && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() != EmbeddedDatabaseStatus.Started)
                    {
                        var p = await EmbeddedDatabaseMan.StartDatabaseAsync();
                        if (p.ExitCode != 0)
                        {
                            Logger.Error("Unable to start PostgreSQL: " + string.Join(Environment.NewLine, p.Lines.Select(l => l.Text)));
                            await Task.Delay(5000, stoppingToken);
                        }
                        else
                        {
                            await Task.Delay(30000, stoppingToken);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Errors other than cancellation are logged and monitoring resumes after the
                    // 30-second wait below.
                    Logger.Error($"Unhandled exception monitoring PostgreSQL: {ex}");
                }

                await Task.Delay(30000, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Calls libc kill directly; it returns 0 on success and -1 otherwise, with errno kept as the
    /// last error.
    /// </summary>
    [SupportedOSPlatform("linux")]
    [LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int Kill(int pid, int sig);
}
