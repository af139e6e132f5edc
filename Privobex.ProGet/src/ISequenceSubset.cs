#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// One page of a longer sequence, with the length of the whole sequence when the source knows it.
/// </summary>
public interface ISequenceSubset<out T> : IEnumerable<T>
{
    int? TotalCount { get; }
}

/// <summary>
/// A page of items with a total count given by whoever paged them.
/// </summary>
public sealed class SimpleResultSet<T>(IEnumerable<T> items, int? totalCount) : ISequenceSubset<T>
{
    public int? TotalCount { get; } = totalCount;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
}
