/*
 * Disposable index lookup that yields the row references stored under a key.
 */
namespace Privobex.LilDb.Indexing;

internal interface IIndexReader : IDisposable
{
    IEnumerable<RowReference> GetValues<TKey>(TKey key)
        where TKey : IIndexKey<TKey>, IEquatable<TKey>;
}
