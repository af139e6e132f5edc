// Stands in for Privobex.IO.BigEndianBinaryReader from the maker's core library: a BinaryReader
// for big-endian (network order) data such as RPM headers.
using System.Buffers.Binary;
using System.Text;

namespace Privobex.IO;

public sealed class BigEndianBinaryReader(Stream stream, bool leaveOpen) : BinaryReader(stream, Encoding.UTF8, leaveOpen)
{
    public override short ReadInt16() => BinaryPrimitives.ReadInt16BigEndian(this.ReadBytesExactly(2));
    public override ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(this.ReadBytesExactly(2));
    public override int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(this.ReadBytesExactly(4));
    public override uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(this.ReadBytesExactly(4));
    public override long ReadInt64() => BinaryPrimitives.ReadInt64BigEndian(this.ReadBytesExactly(8));
    public override ulong ReadUInt64() => BinaryPrimitives.ReadUInt64BigEndian(this.ReadBytesExactly(8));

    /// <summary>
    /// Bytes up to (and past) the next zero byte, as Latin-1 text.
    /// </summary>
    public string ReadNullTerminatedString() => Encoding.Latin1.GetString(this.ReadUntilNull());
    public string ReadNullTerminatedUtf8String() => Encoding.UTF8.GetString(this.ReadUntilNull());

    private byte[] ReadBytesExactly(int count)
    {
        var bytes = this.ReadBytes(count);
        return bytes.Length == count ? bytes : throw new EndOfStreamException();
    }

    private byte[] ReadUntilNull()
    {
        var bytes = new List<byte>();
        byte b;
        while ((b = this.ReadByte()) != 0)
            bytes.Add(b);

        return [.. bytes];
    }
}
