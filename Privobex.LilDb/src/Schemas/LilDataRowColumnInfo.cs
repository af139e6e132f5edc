namespace Privobex.LilDb.Schemas;

/// <summary>
/// One column of a table schema: its type name and whether it may hold null.
/// </summary>
public sealed record LilDataRowColumnInfo(string Type, bool Nullable)
{
    internal static LilDataRowColumnInfo Read(BinaryReader reader)
    {
        var type = reader.ReadString();
        return new(type, reader.ReadBoolean());
    }

    /// <summary>
    /// Writes the fields in the order Read expects.
    /// </summary>
    internal void Write(BinaryWriter writer)
    {
        writer.Write(this.Type);
        writer.Write(this.Nullable);
    }
}
