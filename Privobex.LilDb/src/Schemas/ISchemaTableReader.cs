namespace Privobex.LilDb.Schemas;

/// <summary>
/// Provides access to a database table's rows via its schema definition.
/// </summary>
/// <typeparam name="TRow">A type implementing <see cref="ILilDataRowWithSchema{TRow}"/>.</typeparam>
public interface ISchemaTableReader<TRow> : IDisposable
    where TRow : ILilDataRowWithSchema<TRow>
{
    /// <summary>
    /// Row references come from EnumerateFullRows or from index lookups on this table.
    /// </summary>
    TRow this[RowReference rowReference] { get; }
    int RowCount { get; }

    IEnumerable<TRow> EnumerateRows();
    IEnumerable<RowWithReference<TRow>> EnumerateFullRows();
}
