// Stands in for Privobex.Romp.RompDeploymentEngine, the maker's deployment engine (a host program
// that runs a product package's install plan). This stand-in deploys nothing: an install copies
// the package's content into the TargetDirectory variable and records the package in the machine
// package registry; an uninstall removes that record and leaves the files. Any failure ends the
// job with a result that is not Succeeded and carries the exception. Each job is an execution with
// a number and a log kept in memory (WriteExecutionLog).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Privobex.UPack.Packaging;

namespace Privobex.Romp;

public static class RompDeploymentEngine
{
    private static readonly ConcurrentDictionary<int, StringWriter> executionLogs = new();
    private static int lastExecutionId;

    public static Task<RompJob> InstallPackageAsync(string packageFileName, IReadOnlyDictionary<string, string> variables) => Start(async log =>
    {
        if (!variables.TryGetValue("TargetDirectory", out var targetDirectory) || string.IsNullOrWhiteSpace(targetDirectory))
            throw new ArgumentException("The TargetDirectory variable is required.");

        var target = Path.GetFullPath(targetDirectory);
        log("INFO: Installing " + Path.GetFileName(packageFileName) + " to " + target);
        using var zip = ZipFile.OpenRead(packageFileName);
        JsonNode manifest;
        using (var stream = zip.GetEntry("upack.json")?.Open() ?? throw new InvalidDataException("The package has no upack.json."))
            manifest = JsonNode.Parse(stream)!;

        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("package/", StringComparison.Ordinal) && e.Name.Length > 0))
        {
            var path = Path.GetFullPath(Path.Combine(target, entry.FullName["package/".Length..]));
            if (!path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException($"The package entry {entry.FullName} points outside the target directory.");

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, true);
        }

        await PackageRegistry.GetRegistry(true).RegisterPackageAsync(new RegisteredPackage
        {
            Group = (string?)manifest["group"],
            Name = (string?)manifest["name"],
            Version = (string?)manifest["version"],
            InstallPath = target
        });
    });

    public static Task<RompJob> UninstallPackageAsync(string group, string name) => Start(async log =>
    {
        log("INFO: Uninstalling " + name);
        var registry = PackageRegistry.GetRegistry(true);
        var package = (await registry.GetInstalledPackagesAsync()).FirstOrDefault(
            p => string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
        ) ?? throw new InvalidOperationException($"{name} is not registered as installed.");

        await registry.UnregisterPackageAsync(package);
    });

    /// <summary>
    /// Writes the log of an execution of this process; an unknown number writes nothing.
    /// </summary>
    public static void WriteExecutionLog(int executionId, TextWriter writer)
    {
        if (executionLogs.TryGetValue(executionId, out var log))
        {
            lock (log)
                writer.Write(log.ToString());
        }
    }

    private static Task<RompJob> Start(Func<Action<string>, Task> run)
    {
        var id = Interlocked.Increment(ref lastExecutionId);
        var log = executionLogs[id] = new StringWriter();
        void Log(string line)
        {
            lock (log)
                log.WriteLine(line);
        }

        return Task.FromResult(new RompJob(RunAsync(() => run(Log), Log, id)));
    }

    private static async Task<RompResult> RunAsync(Func<Task> run, Action<string> log, int executionId)
    {
        try
        {
            await Task.Run(run);
            return new RompResult(true, ExecutionId: executionId);
        }
        catch (Exception ex)
        {
            log("ERROR: " + ex.Message);
            return new RompResult(false, ex, executionId);
        }
    }
}

/// <summary>
/// A started deployment; WaitAsync completes with its result.
/// </summary>
public sealed class RompJob
{
    private readonly Task<RompResult> result;

    internal RompJob(Task<RompResult> result) => this.result = result;

    public Task<RompResult> WaitAsync() => this.result;
}

public sealed record RompResult(bool Succeeded, Exception? Exception = null, int? ExecutionId = null);
