namespace Privobex.LilDb;

/// <summary>
/// A row together with the reference it was read from, so it can be read again later.
/// </summary>
public readonly record struct RowWithReference<TRow>(RowReference Reference, TRow Row);
