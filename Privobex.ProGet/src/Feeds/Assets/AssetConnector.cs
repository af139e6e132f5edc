/*
 * Connector for asset feeds with no behaviour of its own: both constructors pass a stored
 * connector row, or a URL and feed type, straight to the base class.
 */
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Assets
{
    public sealed class AssetConnector : Connector
    {
        public AssetConnector(Connectors data) : base(data)
        {
        }
        public AssetConnector(string url, FeedType feedType) : base(url, feedType)
        {
        }
    }
}
