/*
 * Wraps a 64-bit XXH3 hash of key bytes as an index hash value. WithFirstByte overwrites the
 * lowest byte, and Write stores the value little-endian, so that byte is written first.
 * Comparison, equality and ToString all use the full 64 bits, including the low byte.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;

namespace Privobex.LilDb;

/// <summary>
/// XXH3 (with the least-significant byte replaced with collision information).
/// </summary>
internal readonly struct AhXxHash3
    : IIndexHashValue<AhXxHash3>
{
    /// <summary>Number of bytes in the hash.</summary>
    public static int Size => 8;

    private readonly ulong value;

    public AhXxHash3(ulong value) => this.value = value;

    public byte FirstByte => (byte)this.value;

    public static AhXxHash3 ComputeHash(ReadOnlySpan<byte> data)
        => new AhXxHash3(XxHash3.HashToUInt64(data));

    public AhXxHash3 WithFirstByte(byte value)
        => new AhXxHash3((this.value & 0xFF_FF_FF_FF_FF_FF_FF_00) | value);

    public void Write(Span<byte> buffer)
        => BinaryPrimitives.WriteUInt64LittleEndian(buffer, this.value);

    public int CompareTo(AhXxHash3 other) => this.value.CompareTo(other.value);
    public bool Equals(AhXxHash3 other) => this.value == other.value;
    public override bool Equals([NotNullWhen(true)] object? obj) => obj is AhXxHash3 other && this.Equals(other);
    public override int GetHashCode() => (int)this.value;
    public override string ToString() => this.value.ToString("x16");
}
