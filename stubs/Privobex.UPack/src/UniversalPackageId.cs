// Stands in for Privobex.UPack.UniversalPackageId from the maker's UPack library: a package's
// group and name.
namespace Privobex.UPack;

public sealed class UniversalPackageId
{
    public UniversalPackageId(string? group, string name)
    {
        this.Group = group ?? string.Empty;
        this.Name = name;
    }

    public string Group { get; }
    public string Name { get; }
}
