// Stand-in for the maker's extensibility library: the base of the components that decide whether a
// package may be downloaded (Privobex.Extensibility.PackageAccessRules); the property editors
// take their editable settings from its subclasses.
namespace Privobex.Extensibility.PackageAccessRules;

public abstract class PackageAccessRule
{
}
