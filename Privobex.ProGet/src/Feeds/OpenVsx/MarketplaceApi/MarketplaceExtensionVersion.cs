/*
 * One published version of an extension, with its asset locations, files, target platform and
 * optional properties.
 */
using System;
using System.Collections.Generic;

#nullable enable
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public sealed class MarketplaceExtensionVersion
{
    public required string AssetUri { get; init; }
    /// <summary>
    /// This is optional, unlike AssetUri, which is required.
    /// </summary>
    public string? FallbackAssetUri { get; init; }
    public required MarketplaceExtensionFile[] Files { get; init; }
    public string? Flags { get; init; }
    public required DateTime LastUpdated { get; init; }
    public required string TargetPlatform { get; init; }
    public required string Version { get; init; }
    /// <summary>
    /// Stored as an array of pairs rather than a dictionary, so duplicate keys are allowed.
    /// </summary>
    public System.Collections.Generic.KeyValuePair<string, string>[]? Properties { get; init; }
}
