#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// The results of querying one package source; a source that failed gives no items and its error.
/// </summary>
public interface IPackageQueryResults<out T> : ISequenceSubset<T>
{
    Exception? Error { get; }
}

/// <summary>
/// The results of querying several package sources together, with the errors of the sources that
/// failed.
/// </summary>
public interface ICombinedQueryResults<out T> : ISequenceSubset<T>
{
    IEnumerable<Exception> Errors { get; }
}

/// <summary>
/// Query results of one source, or the error that source gave instead.
/// </summary>
public sealed class CheckedQueryResults<T> : IPackageQueryResults<T>
{
    private readonly IEnumerable<T> results;

    public CheckedQueryResults(IEnumerable<T> results, int? totalCount)
    {
        this.results = results;
        this.TotalCount = totalCount;
    }
    public CheckedQueryResults(Exception error)
    {
        this.results = [];
        this.TotalCount = 0;
        this.Error = error;
    }

    public int? TotalCount { get; }
    public Exception? Error { get; }

    public IEnumerator<T> GetEnumerator() => this.results.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
}
