using Privobex.Diagnostics;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Options and progress reporting for <see cref="IReindexFeed.ReindexFeedAsync"/>; log messages
/// go to the execution log.
/// </summary>
public interface IReindexFeedExecutionContext : ILogSink
{
    bool DeleteMissing { get; }
    bool DeleteCorrupt { get; }
    bool Deduplicate { get; }

    void ReportTotalItemCount(int packageCount);
    void ReportCurrentItem(int packageIndex, string packageName);
}
