/*
 * Wraps a 64-bit xxHash3 of key bytes (seed 0) as an index hash value, compared as an unsigned
 * number and serialized as 8 little-endian bytes.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;

namespace Privobex.LilDb.Indexing;

internal readonly struct AhXxHash3(ulong value) : IIndexHashValue<AhXxHash3>
{
    private readonly ulong value = value;

    public static int Size => 8;

    /// <summary>
    /// The low byte of the value, which Write stores first; for 0x0123456789ABCDEF it is 0xEF.
    /// </summary>
    public byte FirstByte => (byte)this.value;

    public static AhXxHash3 ComputeHash(ReadOnlySpan<byte> data)
    {
        return new(XxHash3.HashToUInt64(data, 0));
    }

    /// <summary>
    /// Keeps the upper seven bytes and replaces the low one, so 0x...ABCDEF with 0x00 becomes
    /// 0x...ABCD00.
    /// </summary>
    public AhXxHash3 WithFirstByte(byte value) => new(this.value & 0xFFFFFFFFFFFFFF00 | value);

    public void Write(Span<byte> buffer)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(buffer, this.value);
    }

    public readonly int CompareTo(AhXxHash3 other) => this.value.CompareTo(other.value);
    public bool Equals(AhXxHash3 other) => this.value == other.value;
    public override bool Equals([NotNullWhen(true)] object? obj) => obj is AhXxHash3 hash && this.Equals(hash);
    public override int GetHashCode() => (int)this.value;

    public override string ToString() => this.value.ToString("x16");
}
