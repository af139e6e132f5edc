// Stands in for Privobex.LazyAsync<T> from the maker's core library: a value created once on first
// use, either synchronously or asynchronously.
namespace Privobex;

public sealed class LazyAsync<T>(Func<T> create, Func<Task<T>> createAsync)
{
    private readonly object syncLock = new();
    private Task<T>? task;

    public T Value
    {
        get
        {
            lock (this.syncLock)
            {
                this.task ??= Task.FromResult(create());
            }

            return this.task.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// A failed creation is not kept, so the next read tries again.
    /// </summary>
    public Task<T> ValueAsync => this.GetValueAsync();

    private async Task<T> GetValueAsync()
    {
        Task<T> t;
        lock (this.syncLock)
        {
            t = this.task ??= createAsync();
        }

        try
        {
            return await t.ConfigureAwait(false);
        }
        catch
        {
            lock (this.syncLock)
            {
                if (this.task == t)
                    this.task = null;
            }

            throw;
        }
    }
}
