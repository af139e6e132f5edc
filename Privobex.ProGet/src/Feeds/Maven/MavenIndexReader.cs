using System.Buffers.Binary;
using System.Globalization;

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// Reads the documents of a decompressed Nexus-format Maven repository index: a 9-byte header
    /// (format version, timestamp) followed by documents of big-endian length-prefixed fields in
    /// Java's modified UTF-8.
    /// </summary>
    public sealed class MavenIndexReader : IDisposable
    {
        private readonly Stream stream;
        private readonly byte[] buffer = new byte[8];

        /// <summary>
        /// Reads the header from <paramref name="stream"/>, which is disposed with the reader.
        /// </summary>
        public MavenIndexReader(Stream stream)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.stream.ReadExactly(this.buffer.AsSpan(0, 1));
            if (this.buffer[0] != 1)
                throw new InvalidDataException($"Unsupported Maven index format version {this.buffer[0]}.");

            this.stream.ReadExactly(this.buffer.AsSpan(0, 8));
        }

        /// <summary>
        /// Reads the next document; returns false at the end of the index.
        /// </summary>
        public bool ReadDocument(out MavenIndexDocument doc)
        {
            doc = null!;
            if (this.stream.ReadAtLeast(this.buffer.AsSpan(0, 4), 4, false) < 4)
                return false;

            int fieldCount = BinaryPrimitives.ReadInt32BigEndian(this.buffer);
            var fields = new Dictionary<string, string>(fieldCount);
            for (int i = 0; i < fieldCount; i++)
            {
                this.stream.ReadExactly(this.buffer.AsSpan(0, 3));
                var name = this.ReadModifiedUtf8(BinaryPrimitives.ReadUInt16BigEndian(this.buffer.AsSpan(1)));
                this.stream.ReadExactly(this.buffer.AsSpan(0, 4));
                fields[name] = this.ReadModifiedUtf8(BinaryPrimitives.ReadInt32BigEndian(this.buffer));
            }

            // "i" is packaging|lastModified|size|sourcesExists|javadocExists|signatureExists|extension,
            // with the time in Java milliseconds and -1 for an unknown size.
            var info = fields.GetValueOrDefault("i")?.Split('|');
            var lastModified = default(DateTime);
            long size = -1;
            if (info?.Length > 2)
            {
                if (long.TryParse(info[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var millis) && millis > 0)
                    lastModified = DateTime.UnixEpoch.AddMilliseconds(millis);
                if (!long.TryParse(info[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
                    size = -1;
            }

            doc = new MavenIndexDocument(
                fields.GetValueOrDefault("u"),
                fields.GetValueOrDefault("n"),
                fields.GetValueOrDefault("d"),
                fields.GetValueOrDefault("1"),
                lastModified,
                size,
                info?[0],
                fields.GetValueOrDefault(MavenIndexWriter.LicenseField)
            );
            return true;
        }

        public void Dispose() => this.stream.Dispose();

        private string ReadModifiedUtf8(int length)
        {
            var bytes = new byte[length];
            this.stream.ReadExactly(bytes);

            // Each char is one to three bytes; supplementary characters come as two 3-byte
            // surrogates and NUL as C0 80, which standard UTF-8 decoding would reject.
            var chars = new char[length];
            int count = 0;
            for (int i = 0; i < length; count++)
            {
                int b = bytes[i];
                if (b < 0x80)
                {
                    chars[count] = (char)b;
                    i++;
                }
                else if ((b & 0xE0) == 0xC0 && i + 1 < length)
                {
                    chars[count] = (char)(((b & 0x1F) << 6) | (bytes[i + 1] & 0x3F));
                    i += 2;
                }
                else if ((b & 0xF0) == 0xE0 && i + 2 < length)
                {
                    chars[count] = (char)(((b & 0x0F) << 12) | ((bytes[i + 1] & 0x3F) << 6) | (bytes[i + 2] & 0x3F));
                    i += 3;
                }
                else
                {
                    throw new InvalidDataException("Invalid modified UTF-8 text in Maven index.");
                }
            }

            return new string(chars, 0, count);
        }
    }
}
