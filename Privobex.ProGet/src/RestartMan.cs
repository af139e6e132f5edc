using System.Diagnostics.CodeAnalysis;
using System.Threading;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// Restarts the worker process. The worker run by SupervisorService stops its host when
/// RestartToken is cancelled and exits; the supervisor then starts a new worker.
/// </summary>
public static class RestartMan
{
    /// <summary>
    /// Exit code that tells the supervisor the worker asked for a database import. The file to
    /// import is written to stderr on a line starting with ImportFilePrefix.
    /// </summary>
    private const int ImportDatabaseExitCode = 0xDBFECE5;
    private const string ImportFilePrefix = "##proget-import-database-file:";

    private static readonly CancellationTokenSource restartSource = new();

    /// <summary>
    /// Cancelled once a restart has been requested.
    /// </summary>
    public static CancellationToken RestartToken => restartSource.Token;

    /// <summary>
    /// True when this process was started by the supervisor, which passes its process id with
    /// --supervisorPid; only then is a stopped worker started again.
    /// </summary>
    public static bool IsSupervisorAvailable => Environment.GetCommandLineArgs().Any(a => a.StartsWith("--supervisorPid=", StringComparison.OrdinalIgnoreCase));

    public static void RestartProcess() => restartSource.Cancel();

    /// <summary>
    /// Hands the file name to the supervisor on stderr, sets the exit code it looks for, and
    /// restarts; the next worker is started with --databaseImportFile.
    /// </summary>
    public static void RestartProcessAndBeginImport(string fileName)
    {
        Console.Error.WriteLine(ImportFilePrefix + fileName);
        Console.Error.Flush();
        Environment.ExitCode = ImportDatabaseExitCode;
        RestartProcess();
    }

    /// <summary>
    /// Reads a line of the worker's stderr; returns true and the file name when it is the line
    /// written by RestartProcessAndBeginImport.
    /// </summary>
    public static bool TryExtractImportFileName(string line, [NotNullWhen(true)] out string? fileName)
    {
        if (line is not null && line.StartsWith(ImportFilePrefix, StringComparison.Ordinal))
        {
            fileName = line[ImportFilePrefix.Length..].Trim();
            return fileName.Length > 0;
        }

        fileName = null;
        return false;
    }
}
