/*
 * Rows that expose a key of a chosen type through a read-only property.
 */
namespace Privobex.LilDb;

public interface IIndexedDataRow<TKey>
{
    TKey Key { get; }
}
