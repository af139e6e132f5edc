namespace Privobex.LilDb.Schemas;

/// <summary>
/// Writer handed to ILilDataRowWithSchema.Write; no member of it is used by this assembly.
/// </summary>
public ref struct LilBinaryWriter
{
}
