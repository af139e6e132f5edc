/*
 * Works like the 64-bit variant but keeps only 32 bits of the XXH3 hash and writes four
 * little-endian bytes. Comparison, equality and ToString use the whole 32-bit value, including the
 * low byte that WithFirstByte replaces.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;

namespace Privobex.LilDb;

/// <summary>
/// XXH3 (with the least-significant byte replaced with collision information).
/// </summary>
internal readonly struct AhXxHash3_32
    : IIndexHashValue<AhXxHash3_32>
{
    /// <summary>Number of bytes in the hash.</summary>
    public static int Size => 4;

    private readonly uint value;

    public AhXxHash3_32(uint value) => this.value = value;

    public byte FirstByte => (byte)this.value;

    public static AhXxHash3_32 ComputeHash(ReadOnlySpan<byte> data)
        => new AhXxHash3_32((uint)XxHash3.HashToUInt64(data));

    public AhXxHash3_32 WithFirstByte(byte value)
        => new AhXxHash3_32((this.value & 0xFF_FF_FF_00) | value);

    public void Write(Span<byte> buffer)
        => BinaryPrimitives.WriteUInt32LittleEndian(buffer, this.value);

    public int CompareTo(AhXxHash3_32 other) => this.value.CompareTo(other.value);
    public bool Equals(AhXxHash3_32 other) => this.value == other.value;
    public override bool Equals([NotNullWhen(true)] object? obj) => obj is AhXxHash3_32 other && this.Equals(other);
    public override int GetHashCode() => (int)this.value;
    public override string ToString() => this.value.ToString("x8");
}
