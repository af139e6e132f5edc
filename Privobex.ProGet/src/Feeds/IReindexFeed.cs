using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.HealthCheck;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// A feed that can check its stored packages against the database and repair what it finds.
/// </summary>
public interface IReindexFeed : IFeed
{
    /// <summary>
    /// Reports missing files, wrong hashes, bad names and duplicates without changing anything.
    /// </summary>
    Task<FeedHealthInfo> CheckHealthAsync(ILogSink log, CancellationToken cancellationToken);
    /// <summary>
    /// Repairs the feed's index; the context says what may be deleted and takes progress reports.
    /// </summary>
    Task ReindexFeedAsync(IReindexFeedExecutionContext context, CancellationToken cancellationToken);
}
