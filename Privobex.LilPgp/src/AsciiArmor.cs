using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Privobex.LilPgp;

/// <summary>
/// Provides encoding and decoding for PGP ASCII Armor.
/// </summary>
public static class AsciiArmor
{
    /// <summary>
    /// Only spaces and tabs count as trim characters; line breaks are already removed by
    /// SpanByteLineEnumerator.
    /// </summary>
    private static ReadOnlySpan<byte> TrimBytes => " \t"u8;
    private static ReadOnlySpan<byte> BeginBytes => "-----BEGIN PGP"u8;
    private static ReadOnlySpan<byte> EndBytes => "-----END PGP"u8;
    private static ReadOnlySpan<byte> SignedMessageBytes => "-----BEGIN PGP SIGNED MESSAGE"u8;
    private static ReadOnlySpan<byte> CrcPrefix => "="u8;
    private static ReadOnlySpan<byte> CanonicalNewLine => "\r\n"u8;
    /// <summary>
    /// Written before any clear-text line that starts with '-', so that the line cannot be read as
    /// an armor header or footer.
    /// </summary>
    private static ReadOnlySpan<byte> DashEscapeSeqeuence => "- "u8; //if a line would be interpreted as a clear-text signature header, insert a dash and a space

    /// <summary>
    /// Tests whether the specified byte data is Base64 (ASCII)-encoded.
    /// </summary>
    /// <param name="data">Data to test.</param>
    public static bool IsArmored(ReadOnlySpan<byte> data) => data.StartsWith(BeginBytes);

    /// <summary>
    /// Decodes the specified Base64 (ASCII)-encoded PGP data.
    /// </summary>
    /// <param name="armoredData">
    /// Encoded PGP data.
    /// </param>
    public static byte[] Decode(ReadOnlySpan<byte> armoredData)
    {
        // The Base64 payload always decodes to fewer bytes than the armored text, so the input
        // length is enough capacity up front.
        using var writer = new MiniBufferWriter(armoredData.Length);
        AsciiArmor.Decode(armoredData, writer);
        return writer.Data.ToArray();
    }
    /// <summary>
    /// Decodes the specified Base64 (ASCII)-encoded PGP data.
    /// </summary>
    /// <param name="armoredData">
    /// Encoded PGP data.
    /// </param>
    /// <param name="writer">Buffer writer to write the decoded data.</param>
    public static void Decode(ReadOnlySpan<byte> armoredData, IBufferWriter<byte> writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // Becomes true once a BEGIN line has been seen; lines before it (such as a clear-text
        // body) are ignored, and a second BEGIN line before an END line throws.
        bool encodedRead = false;
        foreach (var line in new SpanByteLineEnumerator(armoredData))
        {
            // Blank and whitespace-only lines are skipped, so the empty line after the header
            // never reaches the Base64 decoder.
            var trimmedLineContent = line.Trim(TrimBytes);
            if (trimmedLineContent.IsEmpty)
                continue;

            // Header and footer tests use the untrimmed line, so a BEGIN or END marker with
            // leading whitespace is treated as payload.
            if (!encodedRead && line.StartsWith(SignedMessageBytes)) // Clear-text body follows
                continue;
            if (line.StartsWith(BeginBytes)) // Start of header
            {
                if (encodedRead)
                    throw new FormatException("Unexpected PGP armor header.");

                encodedRead = true;
            }
            else if (line.StartsWith(EndBytes)) // End of header
            {
                if (encodedRead)
                    break;
                else
                    throw new FormatException("Unexpected PGP armor footer.");
            }
            else if (encodedRead && !line.StartsWith(CrcPrefix) && trimmedLineContent.IndexOf((byte)':') < 0)
            {
                Span<byte> output = writer.GetSpan(Base64.GetMaxDecodedFromUtf8Length(trimmedLineContent.Length));
                // Each line is decoded as a final block, so every line must hold a whole number of
                // 4-character Base64 groups.
                if (Base64.DecodeFromUtf8(trimmedLineContent, output, out var _, out var written, true) != OperationStatus.Done)
                    throw new InvalidDataException();
                writer.Advance(written);
            }
        }
    }

    /// <summary>
    /// Encodes the PGP message as ASCII armor and writes it to the given stream.
    /// </summary>
    /// <param name="data">Data to encode.</param>
    /// <param name="stream">Stream to write to.</param>
    /// <exception cref="ArgumentNullException"><paramref name="stream"/> is <see langword="null"/>.</exception>
    public static void Encode(PgpMessage data, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(stream);

        // The first matching packet type, checked in the order private key, public key, signature,
        // decides the armor label; anything else is labeled MESSAGE.
        var dataType = ArmoredDataType.Message;
        if (data.TryGetPacket<PgpRsaPrivateKeyPacket>(out _))
            dataType = ArmoredDataType.PrivateKey;
        else if (data.TryGetPacket<PgpRsaPublicKeyPacket>(out _))
            dataType = ArmoredDataType.PublicKey;
        else if (data.TryGetPacket<PgpSignaturePacket>(out _))
            dataType = ArmoredDataType.Signature;

        AsciiArmor.Encode(data.RawBytes.Span, stream, dataType);
    }
    /// <summary>
    /// Encodes the PGP message as ASCII armor.
    /// </summary>
    /// <param name="data">Data to encode.</param>
    /// <param name="dataType">Type of data being encoded.</param>
    /// <returns>Base64-encoded PGP message.</returns>
    public static byte[] Encode(ReadOnlySpan<byte> data, ArmoredDataType dataType)
    {
        using var writer = new MiniBufferWriter(data.Length);
        AsciiArmor.Encode(data, writer, dataType);
        return writer.Data.ToArray();
    }
    /// <summary>
    /// Encodes the PGP message as ASCII armor and writes it to the given stream.
    /// </summary>
    /// <param name="data">Data to encode.</param>
    /// <param name="stream">Stream to write to.</param>
    /// <param name="dataType">Type of data being encoded.</param>
    public static void Encode(ReadOnlySpan<byte> data, Stream stream, ArmoredDataType dataType)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var writer = new StreamBufferWriter(stream);
        AsciiArmor.Encode(data, writer, dataType);
    }
    /// <summary>
    /// Encodes the PGP message as ASCII armor.
    /// </summary>
    /// <param name="data">Data to encode.</param>
    /// <param name="writer">Writer to write to.</param>
    /// <param name="dataType">Type of data being encoded.</param>
    public static void Encode(ReadOnlySpan<byte> data, IBufferWriter<byte> writer, ArmoredDataType dataType)
    {
        ArgumentNullException.ThrowIfNull(writer);

        ReadOnlySpan<byte> type = dataType switch
        {
            ArmoredDataType.PublicKey => "PUBLIC KEY BLOCK"u8,
            ArmoredDataType.PrivateKey => "PRIVATE KEY BLOCK"u8,
            ArmoredDataType.Signature => "SIGNATURE"u8,
            _ => "MESSAGE"u8
        };

        AsciiArmor.Encode(data, writer, type);
    }
    /// <summary>
    /// Base64-encodes raw data and returns it as ASCII, by prefacing it in
    /// Clear Text Signature Framework, used to sign the data using RSA.
    /// </summary>
    /// <param name="clearText">The data to be signed.</param>
    /// <param name="privateKey">Private key used to sign the data.</param>
    /// <param name="digestAlgorithm">The digest algorithm used to sign the data; SHA256 or better is recommended.-</param>
    /// <param name="creationTime">Creation timestamp of the signature; defaults to the time the method is called.</param>
    public static byte[] ClearTextSign(ReadOnlySpan<byte> clearText, PgpRsaPrivateKeyPacket privateKey, PgpHashAlgorithm digestAlgorithm, DateTimeOffset? creationTime = default)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        using var writer = new MiniBufferWriter(clearText.Length);
        AsciiArmor.ClearTextSign(clearText, writer, privateKey, digestAlgorithm, creationTime);
        return writer.Data.ToArray();
    }
    /// <summary>
    /// Base64-encodes raw data and returns it as ASCII, by prefacing it in
    /// Clear Text Signature Framework, used to sign the data using RSA, and
    /// writes the bytes to the provided stream.
    /// </summary>
    /// <param name="clearText">The data to be signed.</param>
    /// <param name="output">Stream to write the result to.</param>
    /// <param name="privateKey">Private key used to sign the data.</param>
    /// <param name="digestAlgorithm">The digest algorithm used to sign the data; SHA256 or better is recommended.-</param>
    /// <param name="creationTime">Creation timestamp of the signature; defaults to the time the method is called.</param>
    public static void ClearTextSign(ReadOnlySpan<byte> clearText, Stream output, PgpRsaPrivateKeyPacket privateKey, PgpHashAlgorithm digestAlgorithm, DateTimeOffset? creationTime = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(privateKey);

        using var writer = new StreamBufferWriter(output);
        AsciiArmor.ClearTextSign(clearText, writer, privateKey, digestAlgorithm, creationTime);
    }
    /// <summary>
    /// Base64-encodes raw data and returns it as ASCII, by prefacing it in
    /// Clear Text Signature Framework, used to sign the data using RSA, and
    /// writes the bytes ot the provided IBufferWriter&lt;byte&gt;.
    /// </summary>
    /// <param name="clearText">The data to be signed.</param>
    /// <param name="output">Buffer writer to write the result to.</param>
    /// <param name="privateKey">Private key used to sign the data.</param>
    /// <param name="digestAlgorithm">The digest algorithm used to sign the data; SHA256 or better is recommended.-</param>
    /// <param name="creationTime">Creation timestamp of the signature; defaults to the time the method is called.</param>
    public static void ClearTextSign(ReadOnlySpan<byte> clearText, IBufferWriter<byte> output, PgpRsaPrivateKeyPacket privateKey, PgpHashAlgorithm digestAlgorithm, DateTimeOffset? creationTime = default)
    {
        static ReadOnlySpan<byte> GetHashAlgorithmName(PgpHashAlgorithm hashAlgorithm) => hashAlgorithm switch
        {
            PgpHashAlgorithm.MD5 => "MD5"u8,
            PgpHashAlgorithm.SHA1 => "SHA1"u8,
            PgpHashAlgorithm.SHA256 => "SHA256"u8,
            PgpHashAlgorithm.SHA384 => "SHA384"u8,
            PgpHashAlgorithm.SHA512 => "SHA512"u8,
            _ => throw new ArgumentOutOfRangeException(nameof(hashAlgorithm))
        };

        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(privateKey);

        // The clear-text output uses bare LF line endings, while the signed bytes in buffer use
        // CRLF.
        output.Write("-----BEGIN PGP SIGNED MESSAGE-----\nHash: "u8);
        output.Write(GetHashAlgorithmName(digestAlgorithm));
        output.Write("\n\n"u8);

        // A separator is written before every line except the first, so the text never ends with
        // an extra line break that would change the signed content.
        bool first = true;
        using var buffer = new MiniBufferWriter(clearText.Length);
        foreach (var line in new SpanByteLineEnumerator(clearText))
        {
            // Trailing spaces and tabs are removed from both the displayed and the signed text, so
            // the two stay consistent.
            var trimmedLine = line.TrimEnd(TrimBytes);
            if (first)
                first = false;
            else
            {
                output.WriteByte(0x0A);
                // The signature is computed over the text with CRLF line endings and without
                // dash-escapes, so the signed bytes differ from the displayed bytes.
                buffer.Write(AsciiArmor.CanonicalNewLine);
            }

            // 0x2D is '-'. The escape is written to the output only and is not included in the
            // signed buffer.
            if (trimmedLine.Length > 0 && trimmedLine[0] == 0x2D)
                output.Write(AsciiArmor.DashEscapeSeqeuence);

            output.Write(trimmedLine);

            buffer.Write(trimmedLine);
        }
        // Ends the text with a newline so the signature armor starts on its own line.
        output.WriteByte(0x0A);

        // 0x01: a canonical text document, so a verifier that splits the message (as apt does)
        // and checks the text with LF line endings gets the same CRLF-hashed bytes.
        var sig = PgpSignaturePacket.Sign(buffer.Data, privateKey, digestAlgorithm, 0x01, signingTime: creationTime);
        AsciiArmor.Encode(PgpMessage.Create(sig).RawBytes.Span, output, ArmoredDataType.Signature);
    }

    private static void Encode(ReadOnlySpan<byte> data, IBufferWriter<byte> writer, ReadOnlySpan<byte> type)
    {
        // write header
        writer.Write(AsciiArmor.BeginBytes);
        writer.WriteByte(0x20);
        writer.Write(type);
        // Header ends with a newline plus an empty line, since no armor headers are written.
        writer.Write("-----\n\n"u8);

        // write encoded data
        var base64Encoded = ArrayPool<byte>.Shared.Rent(Base64.GetMaxEncodedToUtf8Length(data.Length));
        try
        {
            if (Base64.EncodeToUtf8(data, base64Encoded, out _, out var dataEncodedLength, isFinalBlock: true) != OperationStatus.Done)
                throw new InvalidOperationException();

            var encoded = base64Encoded.AsSpan(0, dataEncodedLength); // simplifies code below

            // Emits 64 Base64 characters per line; for example, 100 input bytes give 136
            // characters, split into lines of 64, 64 and 8.
            for (int i = 0; i < encoded.Length; i += 64)
            {
                // 65 is the largest chunk, 64, plus the trailing LF.
                var currentSpan = writer.GetSpan(65);
                var chunk = encoded.Slice(i, int.Min(64, encoded.Length - i));

                chunk.CopyTo(currentSpan);
                currentSpan[chunk.Length] = 0x0A; // line length not to exceed 76 characters
                writer.Advance(chunk.Length + 1);
            }

            // write CRC
            var crc = AsciiArmor.ComputeCrc24(data);
            // 10 bytes covers '=', four Base64 characters and the LF; the three CRC bytes are
            // encoded in place after the '='.
            var trailingLineSpan = writer.GetSpan(10);
            trailingLineSpan[0] = 0x3D;
            // The CRC is written big-endian, with the most significant of its three bytes first.
            trailingLineSpan[1] = (byte)(crc >> 16 & 0xFF);
            trailingLineSpan[2] = (byte)(crc >> 8 & 0xFF);
            trailingLineSpan[3] = (byte)(crc >> 0 & 0xFF);
            if (Base64.EncodeToUtf8InPlace(trailingLineSpan[1..], 3, out var crcEncodedLength) != OperationStatus.Done)
                throw new InvalidOperationException();
            trailingLineSpan[crcEncodedLength + 1] = 0x0A; // CRC line length should always be 8 characters
            writer.Advance(crcEncodedLength + 2);
        }
        finally
        {
            // The buffer is cleared on return because it held the encoded form of the data.
            ArrayPool<byte>.Shared.Return(base64Encoded, clearArray: true);
        }

        // write footer
        writer.Write(AsciiArmor.EndBytes);
        writer.WriteByte(0x20);
        writer.Write(type);
        writer.Write("-----\n"u8);
    }
    /// <summary>
    /// Bitwise CRC-24 checksum over the raw, unencoded data; the result always fits in 24 bits.
    /// </summary>
    private static uint ComputeCrc24(ReadOnlySpan<byte> data)
    {
        // per RFC 9580

        const uint CRC24_INIT = 0xB704CEu; // 11994318u;
        const uint CRC24_POLY = 0x864CFBu; // 8801531u;

        var crc = CRC24_INIT;
        foreach (var octet in data)
        {
            crc ^= (uint)octet << 16;
            for (int j = 0; j < 8; j++)
            {
                crc <<= 1;
                // Bit 24 is the bit shifted out of the 24-bit register; when it is set, the
                // register is masked back to 24 bits and XORed with the polynomial.
                if ((crc & 0x1000000) != 0)
                {
                    crc &= 0xFFFFFF;
                    crc ^= CRC24_POLY;
                }
            }
        }
        return crc & 0xFFFFFF;
    }

    /// <summary>
    /// Matchs lines in a ReadOnlySpan&lt;byte&gt; similar to TextReader.ReadLine
    /// </summary>
    private ref struct SpanByteLineEnumerator
    {
        public SpanByteLineEnumerator(ReadOnlySpan<byte> buffer)
        {
            this.remaining = buffer;
            this.Current = default;
            this.isEnumeratorActive = true;
        }

        /// <summary>
        /// Returning a copy lets the struct be used directly in foreach.
        /// </summary>
        public readonly SpanByteLineEnumerator GetEnumerator() => this; //used for iteration

        public bool MoveNext()
        {
            if (!this.isEnumeratorActive)
                return false;

            var buffer = this.remaining;
            var index = buffer.IndexOfAny(newLineBytes);
            // The unsigned compare also treats the -1 "not found" result as out of range.
            if ((uint)index < (uint)buffer.Length)
            {
                var length = 1;
                // A CR followed by LF is consumed as one line break; a lone CR or a lone LF also
                // ends a line.
                if (buffer[index] == '\r' && (uint)(index + 1) < (uint)buffer.Length && buffer[index + 1] == '\n')
                    length = 2;

                this.Current = buffer[..index];
                this.remaining = buffer.Slice(index + length);
            }
            else
            {
                // The text after the last line break, which is empty if the input ends with a
                // newline, is always returned as a final line.
                this.Current = buffer;
                this.remaining = default;
                this.isEnumeratorActive = false;
            }

            return true;
        }

        public ReadOnlySpan<byte> Current { readonly get; private set; }

        ReadOnlySpan<byte> remaining;
        bool isEnumeratorActive;
        static readonly SearchValues<byte> newLineBytes = SearchValues.Create("\n\r"u8);
    }
}
