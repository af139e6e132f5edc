/*
 * Opens a database file as a read-only memory-mapped file, checks its header and optional SHA-256
 * integrity hash, and loads the table directory into a frozen name-to-location map. Each Get*Table
 * call looks up a table by name and parses that table's preamble through a temporary view stream.
 * It then maps a separate view accessor over the row data and hands it, with the row count, flags,
 * index readers and schema metadata, to a table reader. Those accessors are disposed by the table
 * readers, not by this object, whose Dispose releases only the mapping.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Privobex.LilDb.Indexing;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb
{
    public sealed class DataReaderMan : DataMan
    {
        /// <summary>
        /// Offset and Size are absolute byte positions in the file, as recorded in the directory.
        /// RowCount is also taken from the directory, not from scanning rows.
        /// </summary>
        private sealed record TableInfo(int RowCount, long Offset, long Size);

        private readonly MemoryMappedFile file;
        private readonly FrozenDictionary<string, TableInfo> tables;
        private bool disposed;

        internal DataReaderMan(string fileName, LilDbOpenOptions options)
        {
            var size = new FileInfo(fileName).Length;
            this.file = MemoryMappedFile.CreateFromFile(fileName, FileMode.Open, null, size, MemoryMappedFileAccess.Read);

            try
            {
                // A view length of 0 maps from offset 0 to the end of the file. The using on the
                // stream closes the view, and the BinaryReader over it is never disposed
                // separately.
                using var fileStream = this.file.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);

                var reader = new BinaryReader(fileStream, Encoding.UTF8);
                if (new Guid(reader.ReadBytes(16)) != LilDbId)
                    throw new FormatException("File is not a valid AhDatabase.");

                this.Created = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                this.IntegrityHash = ImmutableCollectionsMarshal.AsImmutableArray(reader.ReadBytes(32).ToArray());

                // The hash covers everything from byte 56 to the end of the file, starting just
                // after the GUID, timestamp and stored hash, which matches what the writer hashes
                // on commit.
                if (!options.HasFlag(LilDbOpenOptions.SkipIntegrityCheck))
                {
                    byte[] actualHash;
                    // Files up to int.MaxValue bytes are hashed as one span over a view accessor.
                    // Larger ones are hashed by streaming from the view's current position, 56,
                    // which leaves the stream at the end, so the position is set back to 56 for
                    // the version read.
                    if (fileStream.Length <= int.MaxValue)
                    {
                        using var accessor = this.file.CreateViewAccessor(0, size, MemoryMappedFileAccess.Read);
                        actualHash = SHA256.HashData(accessor.AsSpan(56));
                    }
                    else
                    {
                        actualHash = SHA256.HashData(fileStream);
                        fileStream.Position = 56;
                    }

                    if (!this.IntegrityHash.AsSpan().SequenceEqual(actualHash))
                        throw new InvalidDataException("Database file failed integrity check.");
                }

                // Only format version 1 is accepted; any other value throws FormatException.
                var version = reader.ReadInt32();
                if (version != 1)
                    throw new FormatException();

                // The four-byte options word is read only to move past it.
                var _ = reader.ReadInt32(); // options flags (none currently)

                // A duplicate table name in the directory makes Add throw, which the catch turns
                // into disposing the mapping before rethrowing.
                var tables = new Dictionary<string, TableInfo>();
                var count = reader.Read7BitEncodedInt();
                for (int i = 0; i < count; i++)
                {
                    var name = reader.ReadString();
                    var rowCount = reader.ReadInt32();
                    var offset = reader.ReadInt64();
                    var length = reader.ReadInt64();
                    tables.Add(name, new TableInfo(rowCount, offset, length));
                }

                this.tables = tables.ToFrozenDictionary();
            }
            catch
            {
                // Any failure while parsing disposes the mapping so the file is not left open,
                // then rethrows the original exception.
                this.file?.Dispose();
                throw;
            }
        }

        public ImmutableArray<byte> IntegrityHash { get; }
        public DateTimeOffset Created { get; }

        /// <summary>
        /// Dispose can be called more than once. Table readers created earlier keep their own view
        /// accessors and are disposed separately.
        /// </summary>
        public override void Dispose()
        {
            if (!this.disposed)
            {
                this.file.Dispose();
                this.disposed = true;
            }
        }

        public DataTableReaderMan<TRow> GetTable<TRow>(string name) where TRow : ILilDataRow<TRow>
        {
            ArgumentException.ThrowIfNullOrEmpty(name);
            ObjectDisposedException.ThrowIf(this.disposed, this);

            // An unknown table name throws from the dictionary indexer.
            var info = this.tables[name];

            using var view = this.file.CreateViewStream(info.Offset, info.Size, MemoryMappedFileAccess.Read);
            var vreader = new BinaryReader(view);

            // Plain tables start with an index-count byte followed by index blocks prefixed with
            // an int32 length. These are skipped so the accessor starts at the first row, the
            // point that row references count from.
            var indexTypeCount = vreader.ReadByte();
            for (int i = 0; i < indexTypeCount; i++)
            {
                var len = vreader.ReadInt32();
                view.Seek(len, SeekOrigin.Current);
            }

            var offset = view.Position;

            // The table is read with SchemaTableFlags.None, no index readers and no metadata,
            // regardless of how it was written.
            var initializer = new TableReaderInitializer(this.file.CreateViewAccessor(info.Offset + offset, info.Size - offset, MemoryMappedFileAccess.Read), info.RowCount, SchemaTableFlags.None, [], null);
            return new DataTableReaderMan<TRow>(initializer);
        }

        public IndexedDataTableReaderMan<TRow, TKey> GetIndexedTable<TRow, TKey>(string name) where TRow : ILilDataRow<TRow>, IIndexedDataRow<TKey> where TKey : IIndexKey<TKey>, IEquatable<TKey>
        {
            ArgumentException.ThrowIfNullOrEmpty(name);
            ObjectDisposedException.ThrowIf(this.disposed, this);

            var info = this.tables[name];

            using var view = this.file.CreateViewStream(info.Offset, info.Size, MemoryMappedFileAccess.Read);
            var vreader = new BinaryReader(view);
            var indexTypeCount = vreader.ReadByte();

            // Exactly one index block is accepted; a count of zero or more than one throws
            // NotSupportedException.
            if (indexTypeCount != 1)
                throw new NotSupportedException("Multiple indexes are not currently supported.");

            var l1 = vreader.ReadInt32(); // index length
            var offset1 = view.Position + info.Offset;
            var offset2 = view.Position + l1;

            // The index type is the first int32 of the index block, and GetIndexReader maps the
            // block as its own accessor.
            var indexType = (IndexType)vreader.ReadInt32();
            var reader = this.GetIndexReader(indexType, offset1, l1);

            var indexes = ImmutableArray.Create(reader);
            var initializer = new TableReaderInitializer(this.file.CreateViewAccessor(info.Offset + offset2, info.Size - offset2, MemoryMappedFileAccess.Read), info.RowCount, SchemaTableFlags.None, indexes, null);
            return new IndexedDataTableReaderMan<TRow, TKey>(initializer);
        }

        /// <summary>
        /// A schema table is laid out as int32 flags, the stored schema, one index-count byte, then per
        /// index a header (7-bit header size, int32 index type, 7-bit index length) and the index,
        /// then the rows. The stored schema must match the row type's.
        /// </summary>
        public SchemaDataTableReaderMan<TRow> GetSchemaTable<TRow>(string name) where TRow : ILilDataRowWithSchema<TRow>
        {
            ArgumentException.ThrowIfNullOrEmpty(name);
            ObjectDisposedException.ThrowIf(this.disposed, this);

            var info = this.tables[name];

            using var view = this.file.CreateViewStream(info.Offset, info.Size, MemoryMappedFileAccess.Read);
            var vreader = new BinaryReader(view);
            var flags = (SchemaTableFlags)vreader.ReadInt32();
            var metadata = LilDataRowTableMetadata.Read(vreader);
            metadata.Validate(TRow.Metadata, name);

            // The array is sized by the stored index-count byte, so at most 255 indexes can be
            // read.
            var indexes = new IIndexReader[vreader.ReadByte()];
            for (int i = 0; i < indexes.Length; i++)
            {
                // The header size lets the reader skip header bytes after the index type: the
                // position jumps to the header start plus that size, where the index length
                // follows. Example: a header size of 4 holds only the type, while 6 would skip two
                // further bytes.
                var headerSize = vreader.Read7BitEncodedInt();
                var headerStart = view.Position;
                var indexType = (IndexType)vreader.ReadInt32();
                view.Position = headerStart + headerSize;
                var indexLength = vreader.Read7BitEncodedInt64();

                // The checked cast throws OverflowException for an index longer than int.MaxValue
                // bytes instead of truncating the view length. The position then skips the index
                // body to reach the next header or the rows.
                indexes[i] = this.GetIndexReader(indexType, info.Offset + view.Position, checked((int)indexLength));
                view.Position += indexLength;
            }

            var offset = view.Position;
            var initializer = new TableReaderInitializer(this.file.CreateViewAccessor(info.Offset + offset, info.Size - offset, MemoryMappedFileAccess.Read), info.RowCount, flags, ImmutableCollectionsMarshal.AsImmutableArray(indexes), metadata);
            return new SchemaDataTableReaderMan<TRow>(initializer);
        }

        /// <summary>
        /// Each index reader gets its own read-only accessor over the absolute file range; an
        /// unknown type throws NotSupportedException.
        /// </summary>
        private IIndexReader GetIndexReader(IndexType indexType, long indexOffset, int indexLength)
        {
            return indexType switch
            {
                IndexType.SortedXxHash3 => new SortedHashIndexReader<AhXxHash3>(this.file.CreateViewAccessor(indexOffset, indexLength, MemoryMappedFileAccess.Read)),
                IndexType.SortedXxHash3_32 => new SortedHashIndexReader<AhXxHash3_32>(this.file.CreateViewAccessor(indexOffset, indexLength, MemoryMappedFileAccess.Read)),
                _ => throw new NotSupportedException($"Index type {indexType} is not supported.")
            };
        }
    }
}
