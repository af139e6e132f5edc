using System.IO;
using System.IO.Compression;
using Privobex.Romp;

#nullable enable

namespace TordeLin.Data;

/// <summary>
/// A failed install, upgrade or uninstall, as the error page shows it and saves or submits it.
/// </summary>
public sealed class ErrorReport(RompResult rompResult)
{
    public RompResult RompResult { get; } = rompResult;

    /// <summary>
    /// Writes a zip holding log.txt: the execution's log, then the exception; the stream stays
    /// open.
    /// </summary>
    public void WriteToZip(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
        using var writer = new StreamWriter(zip.CreateEntry("log.txt").Open());
        if (this.RompResult.ExecutionId is int executionId)
            RompDeploymentEngine.WriteExecutionLog(executionId, writer);
        if (this.RompResult.Exception != null)
            writer.WriteLine("Unhandled exception: " + this.RompResult.Exception);
    }
}
