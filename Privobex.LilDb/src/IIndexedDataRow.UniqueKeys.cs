/*
 * Exposes the key that a row is indexed and looked up under.
 */
namespace Privobex.LilDb;

public interface IIndexedDataRow<TKey>
{
    TKey Key { get; }
}
