// Stands in for Privobex.InstancePool<T> from the maker's core library: hands out one shared
// instance for each distinct value, so large lists repeat references instead of copies.
namespace Privobex;

public sealed class InstancePool<T> where T : notnull
{
    private readonly Dictionary<T, T> pool = [];

    /// <summary>
    /// The pooled instance equal to the value, which becomes the pooled one if there is none; null
    /// stays null.
    /// </summary>
    public T? Intern(T? value)
    {
        if (value is null)
            return value;

        if (this.pool.TryGetValue(value, out var pooled))
            return pooled;

        this.pool.Add(value, value);
        return value;
    }
}
