/*
 * Maps the package.json fields that the manifest reads, with camelCase JSON mapped by the
 * OpenVsxJsonContext.
 */
using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.OpenVsx;

internal sealed class PackageJson
{
    public required string Name { get; init; }
    /// <summary>
    /// DisplayName and Description are settable so that %key% placeholders can be replaced after
    /// deserialization.
    /// </summary>
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public required string Version { get; init; }
    public required string Publisher { get; init; }
    public string? License { get; init; }
    public string? Icon { get; init; }
    public string[]? Categories { get; init; }
    public string[]? Tags { get; init; }
    public VsxEngines? Engines { get; init; }
};
public readonly record struct VsxEngines(string? Vscode);
