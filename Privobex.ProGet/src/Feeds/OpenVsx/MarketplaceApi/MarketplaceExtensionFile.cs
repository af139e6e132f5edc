/*
 * A file entry in an extension version, pairing an asset type with its source.
 */
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public readonly record struct MarketplaceExtensionFile(string AssetType, string Source);
