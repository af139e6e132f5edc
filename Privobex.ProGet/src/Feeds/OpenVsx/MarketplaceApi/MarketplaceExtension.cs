/*
 * Immutable record for one extension entry in a marketplace query result, tying together
 * publisher, statistics and versions. Required members must be set at construction. The nullable
 * collections and publisher may be absent, so callers must check them for null before use.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

#nullable enable
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public sealed record MarketplaceExtension
{
    public ImmutableArray<string>? Categories { get; init; }
    /// <summary>
    /// Zero is the default for int, so a DeploymentType of 0 is left out when serializing; any
    /// other value is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DeploymentType { get; init; }
    public string? DisplayName { get; init; }
    public required string ExtensionId { get; init; }
    public required string ExtensionName { get; init; }
    public string? Flags { get; init; }
    public required DateTime LastUpdated { get; init; }
    public required DateTime PublishedDate { get; init; }
    public MarketplacePublisher? Publisher { get; init; }
    /// <summary>
    /// This has no backing field or setter, so it always returns PublishedDate and cannot differ
    /// from it.
    /// </summary>
    public DateTime ReleaseDate => this.PublishedDate;
    public string? ShortDescription { get; init; }
    public MarketplaceStatistic[]? Statistics { get; init; }
    public ImmutableArray<string>? Tags { get; init; }
    public MarketplaceExtensionVersion[]? Versions { get; init; }
}
