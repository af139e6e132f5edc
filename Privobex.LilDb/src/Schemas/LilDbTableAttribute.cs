/*
 * Marker attribute, allowed once on a class or struct, carrying no data.
 */
namespace Privobex.LilDb.Schemas;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
public sealed class LilDbTableAttribute : Attribute
{
}
