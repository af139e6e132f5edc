/*
 * Describes a row table's columns and the layout derived from them: a bitmask of nullable columns,
 * how many bytes of null flags precede the column data, and where the first column starts.
 * Instances are built from a column list or read back from a length-prefixed stream record, and a
 * stored schema can be checked against the expected one.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Privobex.LilDb.Schemas;

public sealed class LilDataRowTableMetadata
{
    public LilDataRowTableMetadata(ImmutableArray<LilDataRowColumnInfo> columns)
    {
        this.Columns = columns;
        this.NullableColumnMap = ComputeNullMap(columns);
        this.NullableColumnCount = BitOperations.PopCount(this.NullableColumnMap);
        // The flag area grows in steps of 0, 1, 2 or 4 bytes; 10 nullable columns need 2, and 17
        // need 4.
        this.NullBytes = this.NullableColumnCount switch
        {
            0 => 0,
            <= 8 => 1,
            <= 16 => 2,
            _ => 4
        };

        this.FirstColumnOffset = this.NullBytes;
    }
    /// <summary>
    /// Used by Read to replace the default offset with the stored one.
    /// </summary>
    private LilDataRowTableMetadata(ImmutableArray<LilDataRowColumnInfo> columns, int firstColumnOffset)
        : this(columns)
    {
        this.FirstColumnOffset = firstColumnOffset;
    }
    public ImmutableArray<LilDataRowColumnInfo> Columns { get; }
    internal uint NullableColumnMap { get; }
    internal int NullableColumnCount { get; }
    internal int NullBytes { get; }

    internal int FirstColumnOffset { get; }

    internal void Validate(LilDataRowTableMetadata expected, string table)
    {
        // Extra trailing stored columns are allowed; only the first expected.Columns.Length are
        // compared, by type name with "?" appended for nullable ones.
        if (this.Columns.Length < expected.Columns.Length)
            throw new InvalidDataException($"Table schema mismatch in {table}: expected {expected.Columns.Length} but there were only {this.Columns.Length}");

        for (int i = 0; i < expected.Columns.Length; i++)
        {
            var cc = this.Columns[i];
            var ec = expected.Columns[i];

            var cutn = cc.Type;
            if (cc.Nullable) cutn += "?";
            var ecutn = ec.Type;
            if (ec.Nullable) ecutn += "?";

            if (cutn != ecutn)
                throw new InvalidDataException($"Table schema mismatch in {table} column {i + 1}: expected {ecutn}, actual {cutn}");
        }
    }
    internal static LilDataRowTableMetadata Read(BinaryReader reader)
    {
        long size = reader.Read7BitEncodedInt();
        var basePos = reader.BaseStream.Position;
        var columns = new LilDataRowColumnInfo[reader.Read7BitEncodedInt()];
        for (int i = 0; i < columns.Length; i++)
            columns[i] = LilDataRowColumnInfo.Read(reader);

        var offset = reader.Read7BitEncodedInt();

        // Seeking to the recorded end skips any bytes of the record beyond those read above.
        reader.BaseStream.Position = basePos + size;

        return new(ImmutableCollectionsMarshal.AsImmutableArray(columns.ToArray()), offset);
    }

    internal bool IsColumnNullable(int column)
    {
        return (this.NullableColumnMap & (1 << column)) != 0;
    }

    private static uint ComputeNullMap(ImmutableArray<LilDataRowColumnInfo> columns)
    {
        uint map = 0;
        for (int i = 0; i < columns.Length; i++)
        {
            if (columns[i].Nullable)
                map |= 1u << i;
        }

        return map;
    }
}
