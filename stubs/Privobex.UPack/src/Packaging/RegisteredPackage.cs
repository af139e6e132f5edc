// Stands in for Privobex.UPack.Packaging.RegisteredPackage from the maker's UPack library: one
// entry of a package registry, naming a package installed on this machine and where it went.
using System.Text.Json.Serialization;

namespace Privobex.UPack.Packaging;

public sealed class RegisteredPackage
{
    [JsonPropertyName("group")]
    public string? Group { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("version")]
    public string? Version { get; set; }
    [JsonPropertyName("path")]
    public string? InstallPath { get; set; }
}
