using System.Collections.ObjectModel;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// The members every feed has, whatever it stores; implemented by <see cref="Feed"/>.
/// </summary>
public interface IFeed : IDisposable
{
    int FeedId { get; }
    string FeedName { get; }
    FeedType FeedType { get; }
    Data.Tables.Feeds Data { get; }
    FeedTypeInfo TypeInfo { get; }
    FeedConfig FeedConfig { get; }
    ReadOnlyCollection<Connector> Connectors { get; }
    /// <summary>
    /// Which filter rules the connectors apply; set by a page before it searches.
    /// </summary>
    ConnectorFilterUsage ConnectorFilterUsage { get; set; }
    string RelativeFeedApiUrl { get; }
    string ApiEndpointUrl { get; }
    FileSystem FileSystem { get; }
    bool RequiresCaseSensitiveFileSystem { get; }

    /// <summary>
    /// Sends the feed's log messages to <paramref name="logger"/> instead of the default log.
    /// </summary>
    void SetLogger(ILogSink logger);
}
