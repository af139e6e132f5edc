// Stands in for Privobex.UPack.Net.RemoteUniversalPackageVersion from the maker's UPack library:
// one package version as a feed lists it.
using System.Text.Json;

namespace Privobex.UPack.Net;

public sealed class RemoteUniversalPackageVersion
{
    private RemoteUniversalPackageVersion(string group, string name, UniversalPackageVersion version)
    {
        this.Group = group;
        this.Name = name;
        this.Version = version;
    }

    public string Group { get; }
    public string Name { get; }
    public UniversalPackageVersion Version { get; }

    /// <summary>
    /// Reads a feed's version object or a package's upack.json; property names match in any case.
    /// Returns null when there is no name or no valid version.
    /// </summary>
    internal static RemoteUniversalPackageVersion? FromJson(JsonElement obj)
    {
        string? read(string property) => obj.EnumerateObject()
            .Where(p => string.Equals(p.Name, property, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
            .Select(p => p.Value.GetString())
            .FirstOrDefault();

        var name = read("name");
        var version = UniversalPackageVersion.TryParse(read("version"));
        return string.IsNullOrEmpty(name) || version == null ? null : new RemoteUniversalPackageVersion(read("group") ?? string.Empty, name, version);
    }
}
