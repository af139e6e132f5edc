using System.IO.Hashing;

namespace Privobex.LilDb.Indexing;

/// <summary>
/// Contract for hash types used in indexes.
/// </summary>
/// <typeparam name="TSelf">The implementing type.</typeparam>
internal interface IIndexHashValue<TSelf> : IComparable<TSelf>
    where TSelf : IIndexHashValue<TSelf>, IComparable<TSelf>
{
    /// <summary>
    /// Number of bytes in the serialized form.
    /// </summary>
    static abstract int Size { get; }

    /// <summary>
    /// Value of the first byte (used for bucket sharding).
    /// </summary>
    byte FirstByte { get; }

    /// <summary>
    /// Computes the hash of <paramref name="data"/>.
    /// </summary>
    static abstract TSelf ComputeHash(ReadOnlySpan<byte> data);

    /// <summary>
    /// Writes the hash bytes to <paramref name="buffer"/>.
    /// </summary>
    void Write(Span<byte> buffer);

    /// <summary>
    /// Returns a copy with <paramref name="value"/> replacing the first byte.
    /// </summary>
    TSelf WithFirstByte(byte value);
}
