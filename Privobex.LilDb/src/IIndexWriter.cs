/*
 * Collects key and offset pairs, then Complete finishes the index before CopyTo writes it.
 */
namespace Privobex.LilDb;

internal interface IIndexWriter<TKey> : IDisposable
{
    void Add(TKey key, long offset);
    long Complete();
    void CopyTo(Stream stream);
}
