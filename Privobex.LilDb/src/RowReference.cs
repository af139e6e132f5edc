namespace Privobex.LilDb;

/// <summary>
/// Position of a row's length prefix, relative to the first row of its table.
/// </summary>
public readonly record struct RowReference(long Offset);
