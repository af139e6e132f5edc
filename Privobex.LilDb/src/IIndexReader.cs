/*
 * Looks up a key in an index; getValue turns a stored long offset into a row.
 */
using System.Diagnostics.CodeAnalysis;

namespace Privobex.LilDb;

internal interface IIndexReader<TKey> : IDisposable
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
{
    bool TryGetValue<TRow>(TKey key, Func<long, TRow> getValue, [MaybeNullWhen(false)] out TRow row)
        where TRow : IIndexedDataRow<TKey>;
}
