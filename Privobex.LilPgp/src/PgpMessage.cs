using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace Privobex.LilPgp;

/// <summary>
/// PGP message.
/// </summary>
public sealed partial class PgpMessage
{
    private readonly byte[] data;
    private readonly PacketData[] packets;

    /// <summary>
    /// Initializes a new instance of the <see cref="PgpMessage"/> given PGP message content.
    /// </summary>
    public PgpMessage(byte[] data)
    {
        // A null array is treated as an empty message with no packets.
        this.data = data ?? [];

        var packetDatas = new List<PacketData>();
        int offset = 0;
        while (offset < this.data.Length)
        {
            var ctb = this.data[offset++];

            // First bit must be 1 as per RFC 9580 4.2
            if ((ctb & 0x80) == 0)
                throw new InvalidDataException("Invalid CTB: First bit must be 1");

            int tag;
            int length;

            // In the new format, bit 6 is set and the tag takes the low six bits.
            if ((ctb & 0xC0) == 0xC0) // Bit 6 is 1: New Format
            {
                tag = ctb & 0x3F;
                length = ReadLength(this.data, ref offset);
            }
            else // Bit 6 is 0: Old Format
            {
                tag = (ctb >> 2) & 0x0F; // Bits 5-2 are the tag
                int lengthType = ctb & 0x03; // Bits 1-0 are the length type
                length = ReadOldFormatLength(this.data, lengthType, ref offset);
            }

            // Unsigned comparison also rejects negative lengths read from four-octet length
            // fields.
            if ((uint)length > (uint)(this.data.Length - offset))
                throw new InvalidDataException("Invalid packet length.");

            // Only tag, offset and length are stored; packet bodies are decoded when requested.
            packetDatas.Add(new(tag, offset, length));

            offset += length;
        }

        this.packets = packetDatas.ToArray();
    }

    /// <summary>
    /// Constructs a new instance of <see cref="PgpMessage"/> from the given packets.
    /// </summary>
    /// <param name="packets">Packets to construct the message with.</param>
    public static PgpMessage Create(params IPgpPacket[] packets)
    {
        ArgumentNullException.ThrowIfNull(packets);

        // per https://www.rfc-editor.org/rfc/rfc9580
        using var data = new MiniBufferWriter();
        using var packetData = new MiniBufferWriter();
        foreach (var packet in packets)
        {
            packetData.Reset();
            packet.Encode(packetData);

            // based on RFC 9580 4.2.1.1, and not using Partial Body Length, see 
            // https://www.rfc-editor.org/rfc/rfc9580.html#section-l-8
            int lengthType = packetData.Data.Length <= 0xFF ? 0
                : packetData.Data.Length <= 0xFFFF ? 1
                : 2;

            // Old-format tags have only four bits, so packets with a tag above 15 cannot be
            // encoded this way.
            int ctb = 0x80 | packet.InstanceTag << 2 | lengthType;

            // 5 bytes covers the CTB plus the largest, four-octet, length field.
            var tagBuffer = data.GetSpan(5);
            tagBuffer[0] = (byte)ctb;
            switch (lengthType)
            {
                case 0:
                    tagBuffer[1] = (byte)packetData.Data.Length;
                    data.Advance(2);
                    break;
                case 1:
                    BinaryPrimitives.WriteUInt16BigEndian(tagBuffer[1..], (ushort)packetData.Data.Length);
                    data.Advance(3);
                    break;
                case 2:
                    BinaryPrimitives.WriteInt32BigEndian(tagBuffer[1..], packetData.Data.Length);
                    data.Advance(5);
                    break;
                default:
                    throw new NotSupportedException();
            }

            var dataBuffer = data.GetSpan(packetData.Data.Length);
            packetData.Data.CopyTo(dataBuffer);
            data.Advance(packetData.Data.Length);
        }

        return new PgpMessage(data.Data.ToArray());
    }

    /// <summary>
    /// Attempts to read and get a <see langword="RawBytes"/> from the raw bytes of a PGP message.
    /// </summary>
    /// <param name="data">
    /// PGP message to load.
    /// </param>
    public static PgpMessage Load(byte[] data)
    {
        if (AsciiArmor.IsArmored(data))
            return new PgpMessage(AsciiArmor.Decode(data));
        else
            return new PgpMessage(data);
    }
    /// <summary>
    /// Attempts to read and get a <see langword="RawBytes"/> from the raw bytes of a PGP message.
    /// </summary>
    /// <param name="data">
    /// PGP message to load.
    /// </param>
    public static PgpMessage Load(ReadOnlySpan<byte> data)
    {
        if (AsciiArmor.IsArmored(data))
            return new PgpMessage(AsciiArmor.Decode(data));
        else
            return new PgpMessage(data.ToArray());
    }
    /// <summary>
    /// Attempts to read and get a <see langword="RawBytes"/> from the bytes of a PGP message
    /// in a stream.
    /// </summary>
    /// <param name="stream">
    /// Stream containing a PGP message to load.
    /// </param>
    public static PgpMessage Load(Stream stream)
    {
        using var dataBuffer = new MiniBufferWriter(8192);

        int count;
        // A size hint of 0 still ensures at least one free byte, so Read never gets an empty span
        // while data remains.
        while ((count = stream.Read(dataBuffer.GetSpan(0))) > 0)
            dataBuffer.Advance(count);

        // Armor detection only looks at the start of the data, so leading whitespace makes armored
        // input be parsed as binary.
        return Load(dataBuffer.Data);
    }

    /// <summary>
    /// Binary data of the PGP message.
    /// </summary>
    public ReadOnlyMemory<byte> RawBytes => this.data;

    /// <summary>
    /// Attempts to deserialize a PGP packet of the specified type from this message.
    /// </summary>
    /// <typeparam name="TPacket">
    /// Type of PGP packet to deserialize.
    /// </typeparam>
    /// <param name="packet">
    /// Deserialized packet if successful.
    /// </param>
    public bool TryGetPacket<TPacket>([MaybeNullWhen(false)] out TPacket packet) where TPacket : IPgpPacket<TPacket>
        => this.TryGetPacket(out packet, default);
    /// <summary>
    /// Attempts to deserialize the public key packet from this message.
    /// </summary>
    /// <param name="publicKeyPacket">
    /// Deserialized packet if successful.
    /// </param>
    /// <param name="fingerprint">
    /// Optional fingerprint to filter packets by. If empty, no filtering is applied.
    /// </param>
    public bool TryGetPublicKeyPacket([MaybeNullWhen(false)] out PgpRsaPublicKeyPacket publicKeyPacket, ReadOnlySpan<byte> fingerprint = default)
    {
        foreach (var packetData in packets)
        {
            if (packetData.Tag == PgpRsaPublicKeyPacket.Tag)
            {
                publicKeyPacket = PgpRsaPublicKeyPacket.Decode(this.data.AsSpan(packetData.Offset, packetData.Length));
                // An empty fingerprint returns the first public key packet; otherwise only a
                // packet whose fingerprint matches is returned.
                if (fingerprint.IsEmpty || publicKeyPacket.Fingerprint.SequenceEqual(fingerprint))
                    return true;
            }
        }

        publicKeyPacket = null;
        return false;
    }

    internal static int ReadLength(ReadOnlySpan<byte> data, ref int offset)
    {
        // we don't support counting something >= 4 GiB
        if (offset >= data.Length)
            throw new InvalidDataException();

        var lengthByte = data[offset++];

        // this logic taken from RFC 9580 4.2.1.3
        // < 192           : 1 octet
        // 192 to 8383     : 2 octets
        // > 8 383         : 5 octets
        if (lengthByte < 192)
            return lengthByte;
        else if (lengthByte != 255)
        {
            if (offset >= data.Length)
                throw new InvalidDataException();
            var nextByte = data[offset++];
            // Two-octet lengths cover 192 to 8383; for example, 0xC3 0x28 gives (3 << 8) + 40 +
            // 192 = 1000.
            return ((lengthByte - 192) << 8) + nextByte + 192;
        }
        else
        {
            // we only read the lower 4 bytes
            if (data.Length - offset < 4)
                throw new InvalidDataException();
            // Read as a signed value; a length with the top bit set becomes negative and is
            // rejected by the caller.
            var length = BinaryPrimitives.ReadInt32BigEndian(data[offset..]);
            offset += 4;
            return length;
        }
    }
    private static int ReadOldFormatLength(ReadOnlySpan<byte> data, int lengthType, ref int offset)
    {
        return lengthType switch
        {
            0 => ReadByte(data, ref offset),    // 1-octet length
            1 => ReadUInt16(data, ref offset),  // 2-octet length
            2 => ReadInt32(data, ref offset),   // 4-octet length
            _ => throw new InvalidDataException("Invalid length type")
        };
    }
    private static byte ReadByte(ReadOnlySpan<byte> data, ref int offset)
    {
        if (offset >= data.Length)
            throw new InvalidDataException();
        return data[offset++];
    }
    private static ushort ReadUInt16(ReadOnlySpan<byte> data, ref int offset)
    {
        if (data.Length - offset < 2)
            throw new InvalidDataException();
        var value = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
        offset += 2;
        return value;
    }
    private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
    {
        if (data.Length - offset < 4)
            throw new InvalidDataException();
        var value = BinaryPrimitives.ReadInt32BigEndian(data[offset..]);
        offset += 4;
        return value;
    }

    private readonly struct PacketData(int tag, int offset, int length)
    {
        public int Tag => tag;
        public int Offset => offset;
        public int Length => length;
    }
}
