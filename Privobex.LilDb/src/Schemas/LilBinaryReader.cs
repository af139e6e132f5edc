namespace Privobex.LilDb.Schemas;

/// <summary>
/// Reader handed to ILilDataRowWithSchema.Read; no member of it is used by this assembly.
/// </summary>
public ref struct LilBinaryReader
{
}
