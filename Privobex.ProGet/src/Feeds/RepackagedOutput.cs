namespace Privobex.ProGet.Feeds;

/// <summary>
/// The package files a repackaging produced.
/// </summary>
public abstract class RepackagedOutput(IEnumerable<Stream> streams)
{
    public IReadOnlyList<Stream> Streams { get; } = streams.ToList();
}
