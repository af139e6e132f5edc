// Stand-in for the maker's core library: a read-only list built from a params argument list.
using System.Collections;

namespace Privobex;

public sealed class ParamsReadOnlyList<T>(params T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
