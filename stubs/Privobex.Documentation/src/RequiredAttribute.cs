// Stand-in for the maker's documentation library: marks an input property that must be given a value.
namespace Privobex.Documentation;

[AttributeUsage(AttributeTargets.Property)]
public sealed class RequiredAttribute : Attribute
{
}
