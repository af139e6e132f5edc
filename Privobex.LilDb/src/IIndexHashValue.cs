using System.Diagnostics.CodeAnalysis;

namespace Privobex.LilDb;

internal interface IIndexHashValue<TSelf> : IComparable<TSelf>
    where TSelf : IIndexHashValue<TSelf>, IComparable<TSelf>
{
    /// <summary>Number of bytes that an index hash can be.</summary>
    static abstract int Size { get; }

    /// <summary>
    /// Low byte of the hash, used to choose one of the 256 buckets.
    /// </summary>
    byte FirstByte { get; }

    static abstract TSelf ComputeHash(ReadOnlySpan<byte> data);
    void Write(Span<byte> buffer);
    /// <summary>
    /// Returns a copy with only the low byte replaced; the remaining bits are left as they were.
    /// </summary>
    TSelf WithFirstByte(byte value);
}
