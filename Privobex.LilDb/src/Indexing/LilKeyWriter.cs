/*
 * Serializes key fields into bytes, writing into a caller-supplied span until it runs out and then
 * moving everything into an array rented from the shared pool. Each Write method reserves room
 * through EnsureCapacity, fills the returned span, then advances writePos; TryCopyTo hands out the
 * result.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Privobex.LilDb.Indexing;

public ref struct LilKeyWriter
{
    private readonly Span<byte> initialBuffer;
    private int writePos;
    private byte[]? extraBuffer;

    public LilKeyWriter(Span<byte> initialBuffer)
    {
        this.writePos = 0;
        this.extraBuffer = null;
        this.initialBuffer = initialBuffer;
    }

    public void WriteInteger<T>(T value)
        where T : IBinaryInteger<T>
    {
        var buffer = this.EnsureCapacity(Unsafe.SizeOf<T>());
        value.WriteLittleEndian(buffer);

        this.writePos += Unsafe.SizeOf<T>();
    }

    public void WriteString(ReadOnlySpan<char> value)
    {
        var bytesNeeded = Encoding.UTF8.GetByteCount(value);
        // Five extra bytes cover the 7-bit length prefix, the most a 32-bit length can take. For
        // "héllo", 6 UTF-8 bytes plus a 1-byte prefix advance writePos by 7.
        var buffer = this.EnsureCapacity(bytesNeeded + 5);
        int bytesWritten = buffer.Write7BitEncodedInt(bytesNeeded);
        bytesWritten += Encoding.UTF8.GetBytes(value, buffer[bytesWritten..]);

        this.writePos += bytesWritten;
    }

    public void WriteDateTime(DateTime value)
    {
        // Only Ticks is stored, so values differing only in DateTimeKind give identical bytes.
        this.WriteInteger(value.Ticks);
    }

    public bool TryCopyTo(Span<byte> buffer, out int bytesWritten)
    {
        // Fails without copying anything when the target is smaller than the bytes written.
        if (buffer.Length < this.writePos)
        {
            bytesWritten = 0;
            return false;
        }

        if (this.extraBuffer == null)
        {
            this.initialBuffer[..this.writePos].CopyTo(buffer);
        }
        else
        {
            var written = this.extraBuffer.AsSpan(0, this.writePos);
            written.CopyTo(buffer);
        }

        bytesWritten = this.writePos;
        return true;
    }

    private Span<byte> EnsureCapacity(int needed)
    {
        if (this.extraBuffer == null)
        {
            if (this.initialBuffer.Length - this.writePos >= needed)
                return this.initialBuffer[this.writePos..];

            // On the first overflow, e.g. a 64-byte span with writePos 60 and 13 bytes needed, at
            // least 1024 bytes are rented and the 60 written bytes copied; the initial span is not
            // used after this.
            this.extraBuffer = ArrayPool<byte>.Shared.Rent(Math.Max(1024, this.writePos + needed));
            this.initialBuffer[..this.writePos].CopyTo(this.extraBuffer);
        }
        else if (this.extraBuffer.Length - this.writePos < needed)
        {
            // Later growth at least doubles the rented size.
            var newBuffer = ArrayPool<byte>.Shared.Rent(Math.Max(this.extraBuffer.Length * 2, this.writePos + needed));
            var written = this.extraBuffer.AsSpan(0, this.writePos);
            written.CopyTo(newBuffer);

            ArrayPool<byte>.Shared.Return(this.extraBuffer);
            this.extraBuffer = newBuffer;
        }

        return this.extraBuffer.AsSpan(this.writePos);
    }
}
