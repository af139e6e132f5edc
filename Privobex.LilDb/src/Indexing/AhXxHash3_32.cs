/*
 * Plays the same role as the 64-bit variant but keeps only the low 32 bits of the xxHash3 result,
 * giving 4-byte values written little-endian.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;

namespace Privobex.LilDb.Indexing;

internal readonly struct AhXxHash3_32(uint value) : IIndexHashValue<AhXxHash3_32>
{
    private readonly uint value = value;

    public static int Size => 4;

    public byte FirstByte => (byte)this.value;

    public static AhXxHash3_32 ComputeHash(ReadOnlySpan<byte> data)
    {
        // The cast drops the high 32 bits, so keys whose 64-bit hashes differ only there collide
        // here.
        return new((uint)XxHash3.HashToUInt64(data, 0));
    }

    /// <summary>
    /// Replaces only the low byte, e.g. 0x12345678 with 0xFF becomes 0x123456FF.
    /// </summary>
    public AhXxHash3_32 WithFirstByte(byte value) => new(this.value & 0xFFFFFF00 | value);

    public void Write(Span<byte> buffer)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, this.value);
    }

    public readonly int CompareTo(AhXxHash3_32 other) => this.value.CompareTo(other.value);
    public bool Equals(AhXxHash3_32 other) => this.value == other.value;
    public override bool Equals([NotNullWhen(true)] object? obj) => obj is AhXxHash3_32 hash && this.Equals(hash);
    public override int GetHashCode() => (int)this.value;

    /// <summary>
    /// Always eight hex digits, zero-padded.
    /// </summary>
    public override string ToString() => this.value.ToString("x8");
}
