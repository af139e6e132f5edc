/*
 * Lets a key write its bytes into a caller-supplied buffer and report their length.
 */
using System.Buffers;

namespace Privobex.LilDb;

public interface IIndexKey<TSelf> where TSelf : IIndexKey<TSelf>, IEquatable<TSelf>
{
    bool TryGetBytes(Span<byte> buffer, out int length);
}
