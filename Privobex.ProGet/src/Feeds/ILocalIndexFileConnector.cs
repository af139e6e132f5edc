namespace Privobex.ProGet.Feeds;

/// <summary>
/// A connector that keeps a local index file of its remote repository, refreshed in the
/// background when the connector has an index poll rate.
/// </summary>
public interface ILocalIndexFileConnector
{
    Task UpdateIndexAsync(CancellationToken cancellationToken);
}
