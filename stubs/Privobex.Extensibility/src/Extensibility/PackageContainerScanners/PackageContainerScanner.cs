// Stand-in for the maker's extensibility library: the base of the components that collect
// package and container usage from an external system (Privobex.Extensibility.PackageContainerScanners).
using Privobex.Documentation;

namespace Privobex.Extensibility.PackageContainerScanners;

/// <summary>
/// A scanner is saved as persisted object XML and listed by its description.
/// </summary>
public abstract class PackageContainerScanner
{
    public abstract RichDescription GetDescription();
}
