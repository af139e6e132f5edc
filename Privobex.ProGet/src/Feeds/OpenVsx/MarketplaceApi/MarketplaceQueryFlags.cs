namespace Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

/// <summary>
/// The flags a client sends with a query; they are read but not acted on.
/// </summary>
[Flags]
public enum MarketplaceQueryFlags
{
}
