// Stands in for extension classes of the maker's core library (Privobex.DateTimeExtensions and
// Privobex.EnumerableExtensions).
namespace Privobex;

public static class DateTimeExtensions
{
    public static DateTime SetKind(this DateTime value, DateTimeKind kind) => DateTime.SpecifyKind(value, kind);
}

public static class EnumerableExtensions
{
    public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source) => new(source);

    /// <summary>
    /// The items by key; a repeated key throws, as SortedList.Add does.
    /// </summary>
    public static SortedList<TKey, T> ToSortedList<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) where TKey : notnull
        => source.ToSortedList(keySelector, x => x);

    public static SortedList<TKey, TValue> ToSortedList<T, TKey, TValue>(this IEnumerable<T> source, Func<T, TKey> keySelector, Func<T, TValue> valueSelector) where TKey : notnull
    {
        var list = new SortedList<TKey, TValue>();
        foreach (var item in source)
            list.Add(keySelector(item), valueSelector(item));
        return list;
    }

    /// <summary>
    /// Every item whose key equals the largest key (all the items that tie on it), in source order.
    /// </summary>
    public static IEnumerable<T> MaxByGroup<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
    {
        var comparer = Comparer<TKey>.Default;
        var best = new List<T>();
        TKey max = default!;
        foreach (var item in source)
        {
            var key = keySelector(item);
            int c = best.Count == 0 ? 1 : comparer.Compare(key, max);
            if (c > 0)
            {
                best.Clear();
                max = key;
            }
            if (c >= 0)
                best.Add(item);
        }

        return best;
    }

    /// <summary>
    /// Enumerates the source; an exception for which <paramref name="handler"/> returns true ends
    /// the sequence quietly, any other exception is rethrown.
    /// </summary>
    public static async IAsyncEnumerable<T> WithExceptionHandling<T>(this IAsyncEnumerable<T> source, Func<Exception, bool> handler, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var e = source.GetAsyncEnumerator(cancellationToken);
        while (true)
        {
            bool more;
            try
            {
                more = await e.MoveNextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (handler(ex))
            {
                more = false;
            }

            if (!more)
                yield break;

            yield return e.Current;
        }
    }

    public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> source)
    {
        foreach (var item in source)
            yield return item;

        await Task.CompletedTask;
    }
}
