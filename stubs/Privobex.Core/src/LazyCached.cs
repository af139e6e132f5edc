// Stands in for Privobex.LazyCached<T> from the maker's core library: a value that is created on
// first use and created again once it is older than its lifetime or has been invalidated.
namespace Privobex;

public sealed class LazyCached<T>(Func<T> create, TimeSpan lifetime)
{
    private readonly object syncLock = new();
    private (T Value, DateTime Expires)? cached;

    /// <summary>
    /// The value is kept for one minute.
    /// </summary>
    public LazyCached(Func<T> create) : this(create, TimeSpan.FromMinutes(1))
    {
    }

    public T Value
    {
        get
        {
            lock (this.syncLock)
            {
                if (this.cached is not { } c || c.Expires <= DateTime.UtcNow)
                    this.cached = c = (create(), DateTime.UtcNow + lifetime);

                return c.Value;
            }
        }
    }

    /// <summary>
    /// The next read creates the value again.
    /// </summary>
    public void Invalidate()
    {
        lock (this.syncLock)
        {
            this.cached = null;
        }
    }
}
