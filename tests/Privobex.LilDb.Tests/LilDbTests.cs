using System.Buffers.Binary;
using System.Text;
using Privobex.LilDb;
using Privobex.LilDb.Indexing;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb.Tests;

public readonly record struct NameKey(string Value) : IIndexKey<NameKey>
{
    public void Write(ref LilKeyWriter writer) => writer.WriteString(this.Value);
}

public sealed record Item(string Name, int Size) : ILilDataRowWithSchema<Item>, IIndexedDataRow<NameKey>
{
    public NameKey Key => new(this.Name);

    public static LilDataRowTableMetadata Metadata => new([new("string", false), new("int", false)]);

    public static Item Read(ReadOnlySpan<byte> buffer) => new(Encoding.UTF8.GetString(buffer[4..]), BinaryPrimitives.ReadInt32LittleEndian(buffer));

    public bool TryGetBytes(Span<byte> buffer, out int length)
    {
        length = 4 + Encoding.UTF8.GetByteCount(this.Name);
        if (buffer.Length < length)
            return false;
        BinaryPrimitives.WriteInt32LittleEndian(buffer, this.Size);
        Encoding.UTF8.GetBytes(this.Name, buffer[4..]);
        return true;
    }

    public static IEnumerable<RowIndexer<Item>> GetIndexers() => [RowIndexer.Create<Item, NameKey>(IndexType.SortedXxHash3_32, false)];
    public static Item Read(ref LilBinaryReader reader) => throw new NotSupportedException();
    public void Write(ref LilBinaryWriter writer) => throw new NotSupportedException();
}

public sealed class LilDbTests : IDisposable
{
    private readonly string path = Path.GetTempFileName();

    public void Dispose() => File.Delete(this.path);

    private static Item[] MakeItems(int count) => [.. Enumerable.Range(0, count).Select(i => new Item("item" + i, i))];

    [Fact]
    public void WritesAndReadsPlainAndIndexedTables()
    {
        // A 3000-byte row outgrows the writer's first 1024-byte buffer.
        Item[] plain = [new("a", 1), new(new string('x', 3000), 2), new("", 3)];
        var items = MakeItems(300);
        using (var db = DataMan.Create(this.path))
        {
            var table = db.AddTable<Item>("plain");
            foreach (var item in plain)
                table.WriteRow(item);
            var indexed = db.AddIndexedTable<Item, NameKey>("indexed", IndexType.SortedXxHash3);
            foreach (var item in items)
                indexed.WriteRow(item);
        }

        var info = DataMan.GetDatabaseInfo(this.path)!;
        Assert.Equal(1, info.FormatVersion);

        using var reader = DataMan.OpenRead(this.path);
        Assert.Equal(info.IntegrityHash.ToArray(), reader.IntegrityHash.ToArray());
        using (var table = reader.GetTable<Item>("plain"))
            Assert.Equal(plain, table.EnumerateRows());

        using var indexedReader = reader.GetIndexedTable<Item, NameKey>("indexed");
        Assert.Equal(items, indexedReader.EnumerateRows());
        foreach (var item in items)
        {
            Assert.True(indexedReader.TryGetValue(item.Key, out var found));
            Assert.Equal(item, found);
        }
        Assert.False(indexedReader.TryGetValue(new NameKey("missing"), out _));

        var full = indexedReader.EnumerateFullRows().Last();
        Assert.Equal(items[^1], indexedReader[full.Reference]);
    }

    [Fact]
    public void SchemaTableCompressesRowsAndFindsEveryRowOfANonUniqueKey()
    {
        // Long compressible rows are stored compressed, short ones raw behind a 0 marker.
        Item[] items = [new(new string('z', 5000), 1), new("dup", 2), new("short", 3), new("dup", 4), new(new string('q', 40), 5)];
        using (var db = DataMan.Create(this.path))
        {
            var table = db.AddSchemaTable<Item>("schema", SchemaTableFlags.BrotliCompression);
            foreach (var item in items)
                table.WriteRow(item);
        }

        Assert.True(new FileInfo(this.path).Length < 1000);

        using var reader = DataMan.OpenRead(this.path);
        using var schemaReader = reader.GetSchemaTable<Item>("schema");
        Assert.Equal(items, schemaReader.EnumerateRows());
        Assert.Equal([2, 4], schemaReader.GetRowsWithIndex<NameKey, Item>(0, new NameKey("dup")).Select(r => r.Size));
        Assert.Equal(items[0], schemaReader.GetRowsWithIndex<NameKey, Item>(0, items[0].Key).Single());
        Assert.False(schemaReader.TryGetRowWithIndex<NameKey, Item>(0, new NameKey("none"), out _));
    }

    [Fact]
    public void UniqueIndexRejectsARepeatedKey()
    {
        using var db = DataMan.Create(new MemoryStream());
        var table = db.AddIndexedTable<Item, NameKey>("indexed", IndexType.SortedXxHash3_32);
        table.WriteRow(new Item("k", 1));
        Assert.Throws<ArgumentException>(() => table.WriteRow(new Item("k", 2)));
    }

    [Fact]
    public void DamagedFileFailsTheIntegrityCheckUnlessSkipped()
    {
        using (var db = DataMan.Create(this.path))
        {
            var table = db.AddTable<Item>("plain");
            table.WriteRow(new Item("abc", 1));
        }

        var bytes = File.ReadAllBytes(this.path);
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(this.path, bytes);

        Assert.Throws<InvalidDataException>(() => DataMan.OpenRead(this.path));
        using var reader = DataMan.OpenRead(this.path, LilDbOpenOptions.SkipIntegrityCheck);
        using var table2 = reader.GetTable<Item>("plain");
        Assert.Equal("ab", table2.EnumerateRows().Single().Name[..2]);

        Assert.Null(DataMan.GetDatabaseInfo(new MemoryStream(new byte[100])));
    }
}
