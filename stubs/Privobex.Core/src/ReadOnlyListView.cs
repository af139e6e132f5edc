// Stands in for Privobex.ReadOnlyListView<T> from the maker's core library: a read-only view over a
// list that reflects later changes to it.
using System.Collections;

namespace Privobex;

public sealed class ReadOnlyListView<T>(IList<T> list) : IReadOnlyList<T>
{
    public T this[int index] => list[index];
    public int Count => list.Count;
    public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
