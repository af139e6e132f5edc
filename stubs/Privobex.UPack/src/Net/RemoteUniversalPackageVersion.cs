// Stands in for Privobex.UPack.Net.RemoteUniversalPackageVersion from the maker's UPack library:
// one package version as a feed lists it.
using System.Globalization;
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
    public string? Title { get; private init; }
    public string? Icon { get; private init; }
    public string? Description { get; private init; }
    public DateTimeOffset? Published { get; private init; }
    /// <summary>
    /// Every property of the version object, by name in any case.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> AllProperties { get; private init; } = new Dictionary<string, JsonElement>();

    /// <summary>
    /// Reads a feed's version object or a package's upack.json; property names match in any case.
    /// Returns null when there is no name or no valid version. A published date in the object wins
    /// over the one given.
    /// </summary>
    internal static RemoteUniversalPackageVersion? FromJson(JsonElement obj, DateTimeOffset? published = null)
    {
        string? read(string property) => obj.EnumerateObject()
            .Where(p => string.Equals(p.Name, property, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
            .Select(p => p.Value.GetString())
            .FirstOrDefault();

        var name = read("name");
        var version = UniversalPackageVersion.TryParse(read("version"));
        if (string.IsNullOrEmpty(name) || version == null)
            return null;

        return new RemoteUniversalPackageVersion(read("group") ?? string.Empty, name, version)
        {
            Title = read("title"),
            Icon = read("icon"),
            Description = read("description"),
            Published = DateTimeOffset.TryParse(read("published"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : published,
            AllProperties = obj.EnumerateObject().DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase)
        };
    }
}
