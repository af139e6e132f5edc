/*
 * Publisher details for an extension, where only the display name and publisher name are required.
 */
#nullable enable
namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

public sealed class MarketplacePublisher
{
    public required string DisplayName { get; init; }
    public string? Domain { get; init; }
    public string? Flags { get; init; }
    public bool? IsDomainVerified { get; init; }
    public string? PublisherId { get; init; }
    public required string PublisherName { get; init; }
}
