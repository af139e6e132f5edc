/*
 * Combinable table flags; BrotliCompression is the only non-zero flag defined.
 */
namespace Privobex.LilDb.Schemas;

[Flags]
public enum SchemaTableFlags
{
    None = 0,
    BrotliCompression = 1,
}
