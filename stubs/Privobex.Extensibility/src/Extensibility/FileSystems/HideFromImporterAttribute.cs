// Stand-in for the maker's extensibility library: marks a file-system property that the asset
// import form leaves off.
namespace Privobex.Extensibility.FileSystems;

[AttributeUsage(AttributeTargets.Property)]
public sealed class HideFromImporterAttribute : Attribute
{
}
