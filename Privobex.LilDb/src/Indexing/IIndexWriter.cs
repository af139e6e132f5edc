namespace Privobex.LilDb.Indexing;

internal interface IIndexWriter<TKey> : IDisposable
{
    void Add(TKey key, long offset);

    /// <summary>
    /// Writes the index and returns the total length.
    /// </summary>
    long Complete();
    /// <summary>
    /// Copies the bytes produced for this index into the target stream.
    /// </summary>
    void CopyTo(Stream stream);
}
