/*
 * Keys that write themselves through a LilKeyWriter and support equality comparison.
 */
namespace Privobex.LilDb.Indexing;

public interface IIndexKey<TSelf>
    where TSelf : IIndexKey<TSelf>, IEquatable<TSelf>
{
    void Write(ref LilKeyWriter writer);
}
