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

    public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> source)
    {
        foreach (var item in source)
            yield return item;

        await Task.CompletedTask;
    }
}
