namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

/// <summary>
/// Represents an error response from the Marketplace API.
/// </summary>
/// <param name="Timestamp">Timestamp in the ISO timestamp format.</param>
/// <param name="Status">HTTP status code.</param>
/// <param name="Error">HTTP error name based on the status code.</param>
/// <param name="Path">URL path.</param>
public sealed record MarketplaceErrorResponse(DateTime Timestamp, int Status, string? Error, string? Path);
