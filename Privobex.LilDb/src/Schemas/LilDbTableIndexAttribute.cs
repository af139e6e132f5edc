/*
 * Declares an index on a class or struct; it may repeat, Id is required and Unique defaults to
 * false.
 */
namespace Privobex.LilDb.Schemas;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public sealed class LilDbTableIndexAttribute : Attribute
{
    public required int Id { get; set; }
    public IndexType Type { get; set; }
    public bool Unique { get; set; }
}
