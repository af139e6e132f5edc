/*
 * Runs the same executable as a child process with "run --unsupervised" and starts it again each
 * time it exits, until the host stops the service. A run shorter than 30 seconds counts as an
 * error and triggers a growing delay before the next start. Alongside this, a background loop
 * keeps the embedded PostgreSQL database running. On stop, the child is asked to shut down (a pipe
 * byte on Windows, SIGTERM on Linux), killed after 5 seconds if still running, and then the
 * database is stopped. Static fields pass an import request from one child run to the next launch.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.Embedded;
using Microsoft.Extensions.Hosting;

namespace Privobex.ProGet.Service;

internal sealed partial class SupervisorService : BackgroundService
{
    /// <summary>
    /// Outcome of one child run: OK means it ran at least 30 seconds, Error means it exited sooner,
    /// and Exit means the service is stopping and the loop must end.
    /// </summary>
    private enum ServiceState
    {
        OK,
        Error,
        Exit
    }

    /// <summary>
    /// Import file name taken from a child's stderr by HandleErrorLine; GetProGetProcess passes it
    /// on and clears it only when importDatabaseRequested is also set.
    /// </summary>
    private static string? importDatabaseFile;
    /// <summary>
    /// Set after every child exit to whether the exit code was 0xDBFECE5; cleared on cancellation
    /// or once the import argument has been added.
    /// </summary>
    private static bool importDatabaseRequested;
    /// <summary>
    /// Shared across restarts; EnsurePostgresMonitoring replaces it only when it is null or
    /// completed, so at most one monitor loop runs at a time.
    /// </summary>
    private static Task? monitorPostgresTask;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Counts consecutive quick exits. The first Error makes it 1 and restarts at once, the 2nd
        // to 5th wait 5 s, the 6th to 10th wait 15 s, and later ones 30 s; any OK run resets it to
        // 0.
        int stopCount = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Checked before every launch, so a monitor task that has ended is started again.
            EnsurePostgresMonitoring(stoppingToken);

            var state = await RunProGetAsync(stoppingToken);
            if (state == ServiceState.Exit)
                break;

            if (state == ServiceState.OK)
            {
                stopCount = 0;
            }
            else if (++stopCount > 1)
            {
                try
                {
                    await Task.Delay(stopCount <= 5 ? 5000 : stopCount <= 10 ? 15000 : 30_000, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the backoff skips straight to stopping the database.
                    break;
                }
            }
        }

        // shut down the DB during service stop
        try
        {
            // The status check keeps an unconfigured or already stopped database from being
            // stopped; failures are only logged so the service can still finish stopping.
            if (EmbeddedDatabaseMan.IsConfigured && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() == EmbeddedDatabaseStatus.OK)
            {
                await EmbeddedDatabaseMan.StopDatabaseAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Unable to shut down PostgreSQL: " + ex);
        }
    }

    private static async Task<ServiceState> RunProGetAsync(CancellationToken stoppingToken)
    {
        var startTime = DateTime.UtcNow;
        bool exit;

        if (OperatingSystem.IsWindows())
        {
            exit = await RunProGetWindowsAsync(stoppingToken);
        }
        else if (OperatingSystem.IsLinux())
        {
            exit = await RunProGetLinuxAsync(stoppingToken);
        }
        else
        {
            throw new PlatformNotSupportedException();
        }

        if (exit)
            return ServiceState.Exit;

        var runtime = DateTime.UtcNow - startTime;
        // A child that exits after 12 s yields Error and feeds the backoff; one that exits after
        // 45 s yields OK.
        if (runtime < TimeSpan.FromSeconds(30))
            return ServiceState.Error;

        return ServiceState.OK;
    }

    [SupportedOSPlatform("windows")]
    private static async Task<bool> RunProGetWindowsAsync(CancellationToken stoppingToken)
    {
        // Output-only pipe whose client handle is inheritable, so the child process can read the
        // control byte through it.
        using var pipeServer = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);

        using var process = GetProGetProcess();
        process.StartInfo.ArgumentList.Add($"--controlPipe={pipeServer.GetClientHandleAsString()}");
        process.Start();
        // Released only after Start, once the child has inherited its own copy of the handle.
        pipeServer.DisposeLocalCopyOfClientHandle();

        try
        {
            // Stdout lines are echoed to the console; stderr lines go to HandleErrorLine, which
            // may capture an import file name.
            await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, stoppingToken);
            importDatabaseRequested = process.ExitCode == 0xDBFECE5;
        }
        catch (OperationCanceledException)
        {
            // A service stop drops any pending database import.
            importDatabaseRequested = false;
            // Tell Program.cs to clean up gracefully.
            pipeServer.WriteByte((byte)'E');
            // Flushing ensures the 'E' reaches the child before the 5-second wait begins.
            pipeServer.Flush();
            // Wait 5 seconds for the process to terminate
            try
            {
                using var timeout = new CancellationTokenSource(5000);
                // A separate token is needed because stoppingToken is already cancelled; a timeout
                // or any other error leads to a hard kill.
                await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, timeout.Token);
            }
            catch
            {
                process.Kill();
            }

            return true;
        }

        return false;
    }

    [SupportedOSPlatform("linux")]
    private static async Task<bool> RunProGetLinuxAsync(CancellationToken stoppingToken)
    {
        using var process = GetProGetProcess();
        process.Start();

        try
        {
            await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, stoppingToken);
            importDatabaseRequested = process.ExitCode == 0xDBFECE5;
        }
        catch (OperationCanceledException)
        {
            importDatabaseRequested = false;
            // When running under *nix, send SIGTERM so that Program.cs shuts down gracefully.
            if (Kill(process.Id, 15 /* SIGTERM */) == 0)
            {
                // Wait 5 seconds for the process to terminate
                try
                {
                    using var timeout = new CancellationTokenSource(5000);
                    await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, timeout.Token);
                }
                catch
                {
                    process.Kill();
                }
            }
            else
            {
                // libc kill returns nonzero when the signal could not be sent, so the process is
                // killed at once without the grace period.
                process.Kill();
            }

            return true;
        }

        return false;
    }

    private static Process GetProGetProcess()
    {
        // Output is redirected so SafeWaitForExitAsync can forward each line to the console or to
        // HandleErrorLine.
        var info = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            UseShellExecute = false,
        };

        info.ArgumentList.Add("run");
        info.ArgumentList.Add("--unsupervised");
        info.ArgumentList.Add($"--supervisorPid={Environment.ProcessId}");

        // The import is passed only when the exit code flagged it and a file name was captured;
        // both are then cleared, so it reaches exactly one launch.
        if (importDatabaseRequested && !string.IsNullOrWhiteSpace(importDatabaseFile))
        {
            info.ArgumentList.Add("--databaseImportFile=" + importDatabaseFile);
            importDatabaseFile = null;
            importDatabaseRequested = false;
        }

        var process = new Process { StartInfo = info };
        return process;
    }

    private static void EnsurePostgresMonitoring(CancellationToken stoppingToken)
    {
        if (!SharedConfig.PostgresEnabled || !EmbeddedDatabaseMan.IsConfigured)
        {
            return;
        }

        if (monitorPostgresTask == null || monitorPostgresTask.IsCompleted)
        {
            monitorPostgresTask = Task.Run(() => MonitorPostgresAsync(stoppingToken), stoppingToken);
        }
    }

    /// <summary>
    /// The outer loop runs every 30 s. While the status is not OK, the inner loop starts the
    /// database: on a nonzero exit code it logs the output and retries after 5 s; otherwise it
    /// waits 30 s and checks again.
    /// </summary>
    private static async Task MonitorPostgresAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    while (!stoppingToken.IsCancellationRequested && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() != EmbeddedDatabaseStatus.OK)
                    {
                        var result = await EmbeddedDatabaseMan.StartDatabaseAsync();
                        if (result.ExitCode != 0)
                        {
                            Logger.Error("Unable to start PostgreSQL: " + string.Join(Environment.NewLine, result.Lines.Select(l => l.Text)));
                            await Task.Delay(5000, stoppingToken);
                            continue;
                        }

                        await Task.Delay(30_000, stoppingToken);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Other errors are logged and monitoring resumes after the 30 s delay;
                    // cancellation from any delay reaches the outer catch and ends the task
                    // quietly.
                    Logger.Error($"Unhandled exception monitoring PostgreSQL: {ex}");
                }

                await Task.Delay(30_000, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void HandleErrorLine(string s)
    {
        // Stderr lines that RestartMan recognises are captured instead of echoed, and the last one
        // seen wins.
        if (RestartMan.TryExtractImportFileName(s, out var file))
        {
            importDatabaseFile = file;
        }
        else
        {
            Console.Error.WriteLine(s);
        }
    }

    /// <summary>
    /// Direct call into libc kill, used on Linux to send SIGTERM to the child.
    /// </summary>
    [SupportedOSPlatform("linux")]
    [LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int Kill(int pid, int sig);
}
