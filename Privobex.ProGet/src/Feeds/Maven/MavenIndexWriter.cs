using System.Buffers.Binary;
using System.Globalization;

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// Writes an uncompressed Nexus-format Maven repository index: the 9-byte header (format
    /// version 1, timestamp in Java milliseconds) on creation, then one document per call.
    /// </summary>
    public sealed class MavenIndexWriter : IDisposable
    {
        /// <summary>
        /// Field of the OSGi bundle license, the one license field Nexus indexes carry.
        /// </summary>
        internal const string LicenseField = "Bundle-License";

        // Lucene field flags stored with each field.
        private const byte Indexed = 1, Tokenized = 2, Stored = 4;

        private readonly Stream stream;
        private readonly bool leaveOpen;
        private readonly byte[] buffer = new byte[8];

        public MavenIndexWriter(Stream stream, DateTime timestamp, bool leaveOpen)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.leaveOpen = leaveOpen;
            this.stream.WriteByte(1);
            BinaryPrimitives.WriteInt64BigEndian(this.buffer, ToJavaTime(timestamp));
            this.stream.Write(this.buffer, 0, 8);
        }

        public void WriteDocument(MavenIndexDocument doc)
        {
            ArgumentNullException.ThrowIfNull(doc);

            long modified = doc.LastModified == default ? -1 : ToJavaTime(doc.LastModified);
            var fields = new List<(byte flags, string name, string? value)>
            {
                (Indexed | Stored, "u", doc.UInfo),
                (Indexed | Stored, "m", modified.ToString(CultureInfo.InvariantCulture)),
                (Stored, "i", string.Join('|', doc.Packaging, modified.ToString(CultureInfo.InvariantCulture), doc.Size.ToString(CultureInfo.InvariantCulture), "0", "0", "0", doc.Packaging)),
                (Indexed | Tokenized | Stored, "n", doc.Name),
                (Indexed | Tokenized | Stored, "d", doc.Description),
                (Indexed | Stored, "1", doc.Hash),
                (Indexed | Stored, LicenseField, doc.License)
            };
            fields.RemoveAll(f => f.value is null);

            BinaryPrimitives.WriteInt32BigEndian(this.buffer, fields.Count);
            this.stream.Write(this.buffer, 0, 4);
            foreach (var (flags, name, value) in fields)
            {
                this.stream.WriteByte(flags);
                var nameBytes = ToModifiedUtf8(name);
                BinaryPrimitives.WriteUInt16BigEndian(this.buffer, (ushort)nameBytes.Length);
                this.stream.Write(this.buffer, 0, 2);
                this.stream.Write(nameBytes);
                var valueBytes = ToModifiedUtf8(value!);
                BinaryPrimitives.WriteInt32BigEndian(this.buffer, valueBytes.Length);
                this.stream.Write(this.buffer, 0, 4);
                this.stream.Write(valueBytes);
            }
        }

        public void Dispose()
        {
            this.stream.Flush();
            if (!this.leaveOpen)
                this.stream.Dispose();
        }

        // Times without a kind are taken as UTC, as the database keeps them.
        private static long ToJavaTime(DateTime time) => (long)((time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time) - DateTime.UnixEpoch).TotalMilliseconds;

        /// <summary>
        /// Java's modified UTF-8: each UTF-16 char on its own (so surrogates take 3 bytes each) and
        /// NUL as C0 80.
        /// </summary>
        private static byte[] ToModifiedUtf8(string s)
        {
            var bytes = new List<byte>(s.Length);
            foreach (var c in s)
            {
                if (c is > '\0' and < '\u0080')
                {
                    bytes.Add((byte)c);
                }
                else if (c < '\u0800')
                {
                    bytes.Add((byte)(0xC0 | (c >> 6)));
                    bytes.Add((byte)(0x80 | (c & 0x3F)));
                }
                else
                {
                    bytes.Add((byte)(0xE0 | (c >> 12)));
                    bytes.Add((byte)(0x80 | ((c >> 6) & 0x3F)));
                    bytes.Add((byte)(0x80 | (c & 0x3F)));
                }
            }

            return [.. bytes];
        }
    }
}
