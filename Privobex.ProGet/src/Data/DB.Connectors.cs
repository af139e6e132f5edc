using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// ConnectorId maps by position onto ArgFactory's Connector_Id, the InputOutput parameter, and
    /// defaults to null. The int? returned is read by ExecuteScalar using that parameter's index.
    /// </summary>
    public static int? Connectors_CreateOrUpdateConnector(string FeedType_Name, string Connector_Name, string Connector_Url, string ConnectorConfiguration_Xml, int? ConnectorId = null)
        => Context.Default.Connectors_CreateOrUpdateConnector(FeedType_Name, Connector_Name, Connector_Url, ConnectorConfiguration_Xml, ConnectorId);

    public static Task<int?> Connectors_CreateOrUpdateConnectorAsync(string FeedType_Name, string Connector_Name, string Connector_Url, string ConnectorConfiguration_Xml, int? ConnectorId = null)
        => Context.Default.Connectors_CreateOrUpdateConnectorAsync(FeedType_Name, Connector_Name, Connector_Url, ConnectorConfiguration_Xml, ConnectorId);

    /// <summary>
    /// Populated_Date and Request_Count default to null but are still added to the parameter array,
    /// so the procedure always receives all three values.
    /// </summary>
    public static void Connectors_DeleteCachedResponse(int? ConnectorResponse_Id, DateTime? Populated_Date = null, int? Request_Count = null)
        => Context.Default.Connectors_DeleteCachedResponse(ConnectorResponse_Id, Populated_Date, Request_Count);

    public static Task Connectors_DeleteCachedResponseAsync(int? ConnectorResponse_Id, DateTime? Populated_Date = null, int? Request_Count = null)
        => Context.Default.Connectors_DeleteCachedResponseAsync(ConnectorResponse_Id, Populated_Date, Request_Count);

    /// <summary>
    /// Url_Hash is raw bytes sent as DbType.Binary. The lookup takes the connector id together with
    /// the hash.
    /// </summary>
    public static Tables.ConnectorResponses Connectors_GetCachedResponse(int? Connector_Id, byte[] Url_Hash)
        => Context.Default.Connectors_GetCachedResponse(Connector_Id, Url_Hash);

    public static Task<Tables.ConnectorResponses> Connectors_GetCachedResponseAsync(int? Connector_Id, byte[] Url_Hash)
        => Context.Default.Connectors_GetCachedResponseAsync(Connector_Id, Url_Hash);

    public static IList<Tables.ConnectorResponses_Slim> Connectors_GetCachedResponses(int? Connector_Id = null)
        => Context.Default.Connectors_GetCachedResponses(Connector_Id).ToList();

    public static Task<IList<Tables.ConnectorResponses_Slim>> Connectors_GetCachedResponsesAsync(int? Connector_Id = null)
        => Context.Default.Connectors_GetCachedResponsesAsync(Connector_Id);

    /// <summary>
    /// Both the id and the name are always sent, and either may be null. Nothing here requires one
    /// or the other; which one the lookup uses is left to the procedure.
    /// </summary>
    public static Tables.Connectors Connectors_GetConnector(int? Connector_Id, string Connector_Name = null)
        => Context.Default.Connectors_GetConnector(Connector_Id, Connector_Name);

    public static Task<Tables.Connectors> Connectors_GetConnectorAsync(int? Connector_Id, string Connector_Name = null)
        => Context.Default.Connectors_GetConnectorAsync(Connector_Id, Connector_Name);

    public static IList<Tables.Connectors> Connectors_GetConnectors(int? Feed_Id = null)
        => Context.Default.Connectors_GetConnectors(Feed_Id).ToList();

    public static Task<IList<Tables.Connectors>> Connectors_GetConnectorsAsync(int? Feed_Id = null)
        => Context.Default.Connectors_GetConnectorsAsync(Feed_Id);

    public static IList<Tables.FeedConnectors_Extended> Connectors_GetFeeds(int? Connector_Id)
        => Context.Default.Connectors_GetFeeds(Connector_Id).ToList();

    public static Task<IList<Tables.FeedConnectors_Extended>> Connectors_GetFeedsAsync(int? Connector_Id)
        => Context.Default.Connectors_GetFeedsAsync(Connector_Id);

    /// <summary>
    /// Connector_Url arrives as a byte array rather than a string, so the caller does any encoding
    /// of the URL. UncompressedLength is forwarded as given, with no check against Compressed_Data.
    /// </summary>
    public static void Connectors_UpdateCachedResponse(int? Connector_Id, byte[] Connector_Hash, byte[] Connector_Url, string Content_Type, int? UncompressedLength, byte[] Compressed_Data)
        => Context.Default.Connectors_UpdateCachedResponse(Connector_Id, Connector_Hash, Connector_Url, Content_Type, UncompressedLength, Compressed_Data);

    public static Task Connectors_UpdateCachedResponseAsync(int? Connector_Id, byte[] Connector_Hash, byte[] Connector_Url, string Content_Type, int? UncompressedLength, byte[] Compressed_Data)
        => Context.Default.Connectors_UpdateCachedResponseAsync(Connector_Id, Connector_Hash, Connector_Url, Content_Type, UncompressedLength, Compressed_Data);

    partial class Context
    {
        public int? Connectors_CreateOrUpdateConnector(string FeedType_Name, string Connector_Name, string Connector_Url, string ConnectorConfiguration_Xml, int? ConnectorId = null)
        {
            // The trailing 4 matches the position of @Connector_Id, the only InputOutput entry, in
            // ArgFactory.Connectors_CreateOrUpdateConnector. Reordering that array means changing
            // this number too.
            return this.ExecuteScalar<int?>("Connectors_CreateOrUpdateConnector", ArgFactory.Connectors_CreateOrUpdateConnector(FeedType_Name, Connector_Name, Connector_Url, ConnectorConfiguration_Xml, ConnectorId), 4);
        }
        public Task<int?> Connectors_CreateOrUpdateConnectorAsync(string FeedType_Name, string Connector_Name, string Connector_Url, string ConnectorConfiguration_Xml, int? ConnectorId = null)
        {
            // This uses the same index 4 as the sync form, since both read the array built by the
            // same ArgFactory method.
            return this.ExecuteScalarAsync<int?>("Connectors_CreateOrUpdateConnector", ArgFactory.Connectors_CreateOrUpdateConnector(FeedType_Name, Connector_Name, Connector_Url, ConnectorConfiguration_Xml, ConnectorId), 4);
        }
        public void Connectors_DeleteCachedResponse(int? ConnectorResponse_Id, DateTime? Populated_Date = null, int? Request_Count = null)
        {
            this.ExecuteNonQuery("Connectors_DeleteCachedResponse", ArgFactory.Connectors_DeleteCachedResponse(ConnectorResponse_Id, Populated_Date, Request_Count));
        }
        public Task Connectors_DeleteCachedResponseAsync(int? ConnectorResponse_Id, DateTime? Populated_Date = null, int? Request_Count = null)
        {
            return this.ExecuteNonQueryAsync("Connectors_DeleteCachedResponse", ArgFactory.Connectors_DeleteCachedResponse(ConnectorResponse_Id, Populated_Date, Request_Count));
        }
        /// <summary>
        /// This sends the id alone, null included.
        /// </summary>
        public void Connectors_DeleteConnector(int? Connector_Id)
        {
            this.ExecuteNonQuery("Connectors_DeleteConnector", ArgFactory.Connectors_DeleteConnector(Connector_Id));
        }
        public Task Connectors_DeleteConnectorAsync(int? Connector_Id)
        {
            return this.ExecuteNonQueryAsync("Connectors_DeleteConnector", ArgFactory.Connectors_DeleteConnector(Connector_Id));
        }
        public Tables.ConnectorResponses Connectors_GetCachedResponse(int? Connector_Id, byte[] Url_Hash)
        {
            return this.ExecuteRow<Tables.ConnectorResponses>("Connectors_GetCachedResponse", ArgFactory.Connectors_GetCachedResponse(Connector_Id, Url_Hash));
        }
        public Task<Tables.ConnectorResponses> Connectors_GetCachedResponseAsync(int? Connector_Id, byte[] Url_Hash)
        {
            return this.ExecuteRowAsync<Tables.ConnectorResponses>("Connectors_GetCachedResponse", ArgFactory.Connectors_GetCachedResponse(Connector_Id, Url_Hash));
        }
        public IEnumerable<Tables.ConnectorResponses_Slim> Connectors_GetCachedResponses(int? Connector_Id = null)
        {
            return this.EnumerateTable<Tables.ConnectorResponses_Slim>("Connectors_GetCachedResponses", ArgFactory.Connectors_GetCachedResponses(Connector_Id));
        }
        public Task<IList<Tables.ConnectorResponses_Slim>> Connectors_GetCachedResponsesAsync(int? Connector_Id = null)
        {
            return this.ExecuteTableAsync<Tables.ConnectorResponses_Slim>("Connectors_GetCachedResponses", ArgFactory.Connectors_GetCachedResponses(Connector_Id));
        }
        /// <summary>
        /// This returns a single Tables.Connectors row; both lookup values are passed through
        /// untouched.
        /// </summary>
        public Tables.Connectors Connectors_GetConnector(int? Connector_Id, string Connector_Name = null)
        {
            return this.ExecuteRow<Tables.Connectors>("Connectors_GetConnector", ArgFactory.Connectors_GetConnector(Connector_Id, Connector_Name));
        }
        public Task<Tables.Connectors> Connectors_GetConnectorAsync(int? Connector_Id, string Connector_Name = null)
        {
            return this.ExecuteRowAsync<Tables.Connectors>("Connectors_GetConnector", ArgFactory.Connectors_GetConnector(Connector_Id, Connector_Name));
        }
        public IEnumerable<Tables.Connectors> Connectors_GetConnectors(int? Feed_Id = null)
        {
            return this.EnumerateTable<Tables.Connectors>("Connectors_GetConnectors", ArgFactory.Connectors_GetConnectors(Feed_Id));
        }
        public Task<IList<Tables.Connectors>> Connectors_GetConnectorsAsync(int? Feed_Id = null)
        {
            return this.ExecuteTableAsync<Tables.Connectors>("Connectors_GetConnectors", ArgFactory.Connectors_GetConnectors(Feed_Id));
        }
        public IEnumerable<Tables.FeedConnectors_Extended> Connectors_GetFeeds(int? Connector_Id)
        {
            return this.EnumerateTable<Tables.FeedConnectors_Extended>("Connectors_GetFeeds", ArgFactory.Connectors_GetFeeds(Connector_Id));
        }
        public Task<IList<Tables.FeedConnectors_Extended>> Connectors_GetFeedsAsync(int? Connector_Id)
        {
            return this.ExecuteTableAsync<Tables.FeedConnectors_Extended>("Connectors_GetFeeds", ArgFactory.Connectors_GetFeeds(Connector_Id));
        }
        public void Connectors_UpdateCachedResponse(int? Connector_Id, byte[] Connector_Hash, byte[] Connector_Url, string Content_Type, int? UncompressedLength, byte[] Compressed_Data)
        {
            this.ExecuteNonQuery("Connectors_UpdateCachedResponse", ArgFactory.Connectors_UpdateCachedResponse(Connector_Id, Connector_Hash, Connector_Url, Content_Type, UncompressedLength, Compressed_Data));
        }
        public Task Connectors_UpdateCachedResponseAsync(int? Connector_Id, byte[] Connector_Hash, byte[] Connector_Url, string Content_Type, int? UncompressedLength, byte[] Compressed_Data)
        {
            return this.ExecuteNonQueryAsync("Connectors_UpdateCachedResponse", ArgFactory.Connectors_UpdateCachedResponse(Connector_Id, Connector_Hash, Connector_Url, Content_Type, UncompressedLength, Compressed_Data));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Connectors_CreateOrUpdateConnector(
                string FeedType_Name,
                string Connector_Name,
                string Connector_Url,
                string ConnectorConfiguration_Xml,
                int? Connector_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedType_Name", DbType.String, -1, ParameterDirection.Input, FeedType_Name),
                    new GenericDbParameter("@Connector_Name", DbType.String, -1, ParameterDirection.Input, Connector_Name),
                    new GenericDbParameter("@Connector_Url", DbType.String, -1, ParameterDirection.Input, Connector_Url),
                    new GenericDbParameter("@ConnectorConfiguration_Xml", DbType.String, -1, ParameterDirection.Input, ConnectorConfiguration_Xml),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Connector_Id),
                };
            }
            public static GenericDbParameter[] Connectors_DeleteCachedResponse(
                int? ConnectorResponse_Id,
                DateTime? Populated_Date = null,
                int? Request_Count = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ConnectorResponse_Id", DbType.Int32, -1, ParameterDirection.Input, ConnectorResponse_Id),
                    new GenericDbParameter("@Populated_Date", DbType.DateTime, -1, ParameterDirection.Input, Populated_Date),
                    new GenericDbParameter("@Request_Count", DbType.Int32, -1, ParameterDirection.Input, Request_Count),
                };
            }
            public static GenericDbParameter[] Connectors_DeleteConnector(
                int? Connector_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                };
            }
            public static GenericDbParameter[] Connectors_GetCachedResponse(
                int? Connector_Id,
                byte[] Url_Hash)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Url_Hash", DbType.Binary, -1, ParameterDirection.Input, Url_Hash),
                };
            }
            public static GenericDbParameter[] Connectors_GetCachedResponses(
                int? Connector_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                };
            }
            public static GenericDbParameter[] Connectors_GetConnector(
                int? Connector_Id,
                string Connector_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Connector_Name", DbType.String, -1, ParameterDirection.Input, Connector_Name),
                };
            }
            public static GenericDbParameter[] Connectors_GetConnectors(
                int? Feed_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Connectors_GetFeeds(
                int? Connector_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                };
            }
            /// <summary>
            /// The six values go in a fixed order, and three of them are binary: the hash, the URL
            /// bytes and the compressed body. Content_Type is the only string.
            /// </summary>
            public static GenericDbParameter[] Connectors_UpdateCachedResponse(
                int? Connector_Id,
                byte[] Connector_Hash,
                byte[] Connector_Url,
                string Content_Type,
                int? UncompressedLength,
                byte[] Compressed_Data)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Connector_Hash", DbType.Binary, -1, ParameterDirection.Input, Connector_Hash),
                    new GenericDbParameter("@Connector_Url", DbType.Binary, -1, ParameterDirection.Input, Connector_Url),
                    new GenericDbParameter("@Content_Type", DbType.String, -1, ParameterDirection.Input, Content_Type),
                    new GenericDbParameter("@UncompressedLength", DbType.Int32, -1, ParameterDirection.Input, UncompressedLength),
                    new GenericDbParameter("@Compressed_Data", DbType.Binary, -1, ParameterDirection.Input, Compressed_Data),
                };
            }
        }
    }
}
