/*
 * Parses one RPM header structure, an index of tagged entries followed by a data store, and
 * decodes tag values on demand. Open reads the index into a tag-sorted list and loads the store
 * into a private in-memory stream. Each read method then looks up the entry, seeks to its offset
 * within that store and decodes it according to the entry's type code. Every read repositions the
 * one shared stream, so each read holds a lock on the reader to keep concurrent seeks from
 * interleaving.
 */
namespace Privobex.ProGet.Feeds.Rpm.Metadata;

internal sealed class RpmHeaderReader
{
    /// <summary>
    /// Keyed by tag; when the input repeats a tag, only the last entry read for it is kept.
    /// </summary>
    private readonly SortedList<uint, IndexEntry> index;
    private readonly BigEndianBinaryReader reader;

    /// <summary>
    /// Index offsets are relative to the start of the store, which is why the reader wraps only the
    /// store bytes.
    /// </summary>
    private RpmHeaderReader(SortedList<uint, IndexEntry> index, byte[] data, int version)
    {
        this.index = index;
        this.reader = new BigEndianBinaryReader(new MemoryStream(data, false), false);
        this.HeaderVersion = version;
        this.StoreLength = data.Length;
    }

    public int HeaderVersion { get; }
    public int StoreLength { get; }

    /// <summary>
    /// Unless skipHeader is set, reads three magic bytes, a version byte and four ignored bytes. It
    /// then reads the entry count, the store length, 16 bytes per index entry and finally the
    /// store. The outer reader is left just past the store, with no alignment padding consumed.
    /// </summary>
    public static RpmHeaderReader Open(BigEndianBinaryReader reader, bool skipHeader = false)
    {
        int version = 0;
        if (!skipHeader)
        {
            byte emagic1 = reader.ReadByte();
            byte emagic2 = reader.ReadByte();
            byte emagic3 = reader.ReadByte();
            if (emagic1 != 0x8E || emagic2 != 0xAD || emagic3 != 0xE8)
                throw new InvalidDataException("Invalid header header.");

            version = reader.ReadByte();
            _ = reader.ReadUInt32();
        }

        uint indexLength = reader.ReadUInt32();
        int storeLength = reader.ReadInt32();

        var index = new SortedList<uint, IndexEntry>();
        for (uint i = 0; i < indexLength; i++)
        {
            var entry = new IndexEntry(reader);
            index[entry.Tag] = entry;
        }

        var data = reader.ReadBytes(storeLength);

        return new RpmHeaderReader(index, data, version);
    }

    /// <summary>
    /// Yields values in ascending tag order because the index is a SortedList; each value is read
    /// only when the sequence is enumerated.
    /// </summary>
    public IEnumerable<KeyValuePair<uint, object?>> ReadAllValues()
    {
        foreach (var tag in this.index.Keys)
        {
            yield return new(tag, this.ReadValue(tag));
        }
    }

    /// <summary>
    /// Reads only the first element of the entry even when Count is above one. Int8 and Int16
    /// values are read unsigned, so a stored 0xFF comes back as 255. A missing tag or a Null-typed
    /// entry gives null.
    /// </summary>
    public int? ReadInt32(uint tag)
    {
        if (this.index.TryGetValue(tag, out var entry))
        {
            lock (this.reader)
            {
                this.reader.BaseStream.Position = entry.Offset;
                return entry.Type switch
                {
                    IndexEntryType.Int8 => this.reader.ReadByte(),
                    IndexEntryType.Int16 => this.reader.ReadUInt16(),
                    IndexEntryType.Int32 => this.reader.ReadInt32(),
                    IndexEntryType.Null => null,
                    _ => throw new InvalidDataException($"Cannot convert {entry.Type} to Int32.")
                };
            }
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Behaves like ReadInt32 but also accepts Int64 entries; smaller types are widened to long.
    /// </summary>
    public long? ReadInt64(uint tag)
    {
        if (this.index.TryGetValue(tag, out var entry))
        {
            lock (this.reader)
            {
                this.reader.BaseStream.Position = entry.Offset;
                return entry.Type switch
                {
                    IndexEntryType.Int8 => this.reader.ReadByte(),
                    IndexEntryType.Int16 => this.reader.ReadUInt16(),
                    IndexEntryType.Int32 => this.reader.ReadInt32(),
                    IndexEntryType.Int64 => this.reader.ReadInt64(),
                    IndexEntryType.Null => null,
                    _ => throw new InvalidDataException($"Cannot convert {entry.Type} to Int64.")
                };
            }
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// String and Utf8String entries use different decoders, and numeric entries are formatted as
    /// decimal text, so an Int32 of 7 reads as "7". Char, Binary and StringArray entries throw.
    /// </summary>
    public string? ReadString(uint tag)
    {
        if (this.index.TryGetValue(tag, out var entry))
        {
            lock (this.reader)
            {
                this.reader.BaseStream.Position = entry.Offset;
                return entry.Type switch
                {
                    IndexEntryType.String => this.reader.ReadNullTerminatedString(),
                    IndexEntryType.Utf8String => this.reader.ReadNullTerminatedUtf8String(),
                    IndexEntryType.Int8 => this.reader.ReadByte().ToString(),
                    IndexEntryType.Int16 => this.reader.ReadUInt16().ToString(),
                    IndexEntryType.Int32 => this.reader.ReadInt32().ToString(),
                    IndexEntryType.Int64 => this.reader.ReadInt64().ToString(),
                    IndexEntryType.Null => null,
                    _ => throw new InvalidDataException($"Cannot convert {entry.Type} to String.")
                };
            }
        }
        else
        {
            return null;
        }
    }

    public string[]? ReadStringArray(uint tag)
    {
        if (this.index.TryGetValue(tag, out var entry))
        {
            lock (this.reader)
            {
                this.reader.BaseStream.Position = entry.Offset;

                if (entry.Type == IndexEntryType.Null)
                    return null;
                else if (entry.Type != IndexEntryType.StringArray)
                    throw new InvalidDataException($"Cannot convert {entry.Type} to StringArray.");

                // every string in the array takes at least its null terminator in the store
                if (entry.Count > this.RemainingStoreBytes(entry))
                    throw new InvalidDataException($"Entry {entry.Tag} count exceeds header store size.");

                // With a 100-byte store and an offset of 90, at most 10 strings can fit, so a
                // count of 11 is rejected before the array is allocated.
                var result = new string[(int)entry.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = this.reader.ReadNullTerminatedString();
                }

                return result;
            }
        }
        else
        {
            return null;
        }
    }

    public uint[]? ReadUInt32Array(uint tag)
    {
        if (this.index.TryGetValue(tag, out var entry))
        {
            lock (this.reader)
            {
                this.reader.BaseStream.Position = entry.Offset;

                if (entry.Type == IndexEntryType.Null)
                    return null;
                else if (entry.Type != IndexEntryType.Int32 && entry.Type != IndexEntryType.Int16)
                    throw new InvalidDataException($"Cannot convert {entry.Type} to Int32Array.");

                // Int16 entries are also accepted and zero-extended into uint. For example, 3
                // Int16 elements need 6 bytes from the offset, which are checked against the store
                // before allocation.
                long elementSize = entry.Type == IndexEntryType.Int32 ? 4 : 2;
                if ((long)entry.Count * elementSize > this.RemainingStoreBytes(entry))
                    throw new InvalidDataException($"Entry {entry.Tag} count exceeds header store size.");

                var result = new uint[(int)entry.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = entry.Type == IndexEntryType.Int32 ? this.reader.ReadUInt32() : this.reader.ReadUInt16();
                }

                return result;
            }
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// StringArray entries are delegated to ReadStringArray before this lock is taken, since that
    /// method takes its own. Char, Binary and unrecognized type codes return null without reading,
    /// unlike in the typed readers. Scalar types return only the first element.
    /// </summary>
    public object? ReadValue(uint tag)
    {
        if (this.index.TryGetValue(tag, out var entry))
        {
            if (entry.Type == IndexEntryType.StringArray)
                return this.ReadStringArray(tag);

            lock (this.reader)
            {
                this.reader.BaseStream.Position = entry.Offset;
                return entry.Type switch
                {
                    IndexEntryType.Int8 => this.reader.ReadByte(),
                    IndexEntryType.Int16 => this.reader.ReadUInt16(),
                    IndexEntryType.Int32 => this.reader.ReadInt32(),
                    IndexEntryType.Int64 => this.reader.ReadInt64(),
                    IndexEntryType.Null => null,
                    IndexEntryType.String => this.reader.ReadNullTerminatedString(),
                    IndexEntryType.Utf8String => this.reader.ReadNullTerminatedUtf8String(),
                    _ => null,
                };
            }
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Counts the bytes from the entry's offset to the store end, clamped at zero. For example, a
    /// store of 100 with offset 90 gives 10, and offset 120 gives 0.
    /// </summary>
    private long RemainingStoreBytes(IndexEntry entry) => Math.Max(0L, this.StoreLength - (long)entry.Offset);

    /// <summary>
    /// Each index entry is 16 bytes: four big-endian uint32 fields read in tag, type, offset, count
    /// order.
    /// </summary>
    private readonly struct IndexEntry
    {
        public IndexEntry(BigEndianBinaryReader reader)
        {
            this.Tag = reader.ReadUInt32();
            // The type code is cast without validation, so unknown values reach each reader's
            // default branch.
            this.Type = (IndexEntryType)reader.ReadUInt32();
            this.Offset = reader.ReadUInt32();
            this.Count = reader.ReadUInt32();
        }

        public uint Tag { get; }
        public IndexEntryType Type { get; }
        public uint Offset { get; }
        public uint Count { get; }

        public override string ToString() => $"{this.Tag}: {this.Type}";
    }

    /// <summary>
    /// The numeric values are the on-disk type codes that IndexEntry casts into this enum.
    /// </summary>
    private enum IndexEntryType
    {
        Null = 0,
        Char = 1,
        Int8 = 2,
        Int16 = 3,
        Int32 = 4,
        Int64 = 5,
        String = 6,
        Binary = 7,
        StringArray = 8,
        Utf8String = 9,
    }
}
