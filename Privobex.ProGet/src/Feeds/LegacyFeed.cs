namespace Privobex.ProGet.Feeds;

/// <summary>
/// Shell class for legacy feed providers (feed types that don't support a provider system)
/// </summary>
public abstract class LegacyFeed : Feed
{
    /// <summary>
    /// Only derived types in this assembly can call this, so LegacyFeed cannot be subclassed
    /// elsewhere.
    /// </summary>
    private protected LegacyFeed(Privobex.ProGet.Data.Tables.Feeds f) : base(f)
    {
    }
}

/// <summary>
/// Shell class for legacy feed providers (feed types that don't support a provider system)
/// </summary>
/// <typeparam name="TConnector">Type of feed connectors.</typeparam>
public abstract class LegacyFeed<TConnector> : LegacyFeed
    where TConnector : Connector
{
    internal LegacyFeed(Privobex.ProGet.Data.Tables.Feeds f) : base(f)
    {
    }

    /// <summary>
    /// Gets the connectors for a feed
    /// </summary>
    public new System.Collections.ObjectModel.ReadOnlyCollection<TConnector> Connectors => Array.AsReadOnly(base.Connectors.Cast<TConnector>().ToArray());
}
