using Privobex.ExecutionEngine;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.FeedImporters;

/// <summary>
/// What an import service works with while it runs: the destination feed, the options chosen in
/// the import wizard, the execution's log, and the counters the execution reports as progress.
/// </summary>
public sealed class FeedImportExecutionContext
{
    private int totalPackages;
    private int downloadIndex;
    private string? downloadName;

    public FeedImportExecutionContext(Feed feed, object? importOptions, ManualExecutionLogScope log, CancellationToken cancellationToken)
    {
        this.Feed = feed;
        this.ImportOptions = importOptions;
        this.Log = log;
        this.CancellationToken = cancellationToken;
    }

    public Feed Feed { get; }
    public object? ImportOptions { get; }
    public ManualExecutionLogScope Log { get; }
    public CancellationToken CancellationToken { get; }

    public void SetTotalPackages(int total) => this.totalPackages = total;
    public void SetDownloadName(string name) => this.downloadName = name;
    public void IncrementDownloadIndex() => Interlocked.Increment(ref this.downloadIndex);

    /// <summary>
    /// The name of the package being imported, and the share of the total counted so far; until a
    /// total is set, no percentage is given.
    /// </summary>
    public ActiveExecutionStatus GetProgress()
    {
        int total = this.totalPackages;
        int index = Volatile.Read(ref this.downloadIndex);
        var message = this.downloadName == null ? "Importing..." : $"Importing {this.downloadName}...";
        return new ActiveExecutionStatus(message, total > 0 ? Math.Clamp(index * 100 / total, 0, 100) : null);
    }
}
