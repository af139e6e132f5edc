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

    public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> source)
    {
        foreach (var item in source)
            yield return item;

        await Task.CompletedTask;
    }
}
