using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Connector_Id is nullable and forwarded unchanged, so nothing on this side keeps a null id
    /// from reaching the procedure.
    /// </summary>
    public static void ConnectorIndexFiles_DeleteEntry(int? Connector_Id, string Machine_Name)
        => Context.Default.ConnectorIndexFiles_DeleteEntry(Connector_Id, Machine_Name);

    public static Task ConnectorIndexFiles_DeleteEntryAsync(int? Connector_Id, string Machine_Name)
        => Context.Default.ConnectorIndexFiles_DeleteEntryAsync(Connector_Id, Machine_Name);

    /// <summary>
    /// ToList reads every row up front, so the lazy sequence from Context is never handed to
    /// callers.
    /// </summary>
    public static IList<Tables.ConnectorIndexFiles> ConnectorIndexFiles_GetConnectorIndexFiles()
        => Context.Default.ConnectorIndexFiles_GetConnectorIndexFiles().ToList();

    public static Task<IList<Tables.ConnectorIndexFiles>> ConnectorIndexFiles_GetConnectorIndexFilesAsync()
        => Context.Default.ConnectorIndexFiles_GetConnectorIndexFilesAsync();

    /// <summary>
    /// Whether the machine holds the lock on the connector's index file; given back in
    /// Locked_Indicator.
    /// </summary>
    public static YNIndicator? ConnectorIndexFiles_IsLockTaken(int? Connector_Id, string Machine_Name, YNIndicator? Locked_Indicator = null)
        => Context.Default.ConnectorIndexFiles_IsLockTaken(Connector_Id, Machine_Name, Locked_Indicator);

    public static void ConnectorIndexFiles_PurgeUnknownNodes()
        => Context.Default.ConnectorIndexFiles_PurgeUnknownNodes();

    /// <summary>
    /// Records the machine's index file of the connector as updated now, locked or not; a null
    /// status text keeps the last one.
    /// </summary>
    public static void ConnectorIndexFiles_UpdateStatus(int? Connector_Id, string Machine_Name, string? LastStatus_Text, YNIndicator Locked_Indicator)
        => Context.Default.ConnectorIndexFiles_UpdateStatus(Connector_Id, Machine_Name, LastStatus_Text, Locked_Indicator);

    public static Task ConnectorIndexFiles_PurgeUnknownNodesAsync()
        => Context.Default.ConnectorIndexFiles_PurgeUnknownNodesAsync();

    partial class Context
    {
        public void ConnectorIndexFiles_DeleteEntry(int? Connector_Id, string Machine_Name)
        {
            this.ExecuteNonQuery("ConnectorIndexFiles_DeleteEntry", ArgFactory.ConnectorIndexFiles_DeleteEntry(Connector_Id, Machine_Name));
        }
        public Task ConnectorIndexFiles_DeleteEntryAsync(int? Connector_Id, string Machine_Name)
        {
            return this.ExecuteNonQueryAsync("ConnectorIndexFiles_DeleteEntry", ArgFactory.ConnectorIndexFiles_DeleteEntry(Connector_Id, Machine_Name));
        }
        public IEnumerable<Tables.ConnectorIndexFiles> ConnectorIndexFiles_GetConnectorIndexFiles()
        {
            return this.EnumerateTable<Tables.ConnectorIndexFiles>("ConnectorIndexFiles_GetConnectorIndexFiles", ArgFactory.ConnectorIndexFiles_GetConnectorIndexFiles());
        }
        public Task<IList<Tables.ConnectorIndexFiles>> ConnectorIndexFiles_GetConnectorIndexFilesAsync()
        {
            return this.ExecuteTableAsync<Tables.ConnectorIndexFiles>("ConnectorIndexFiles_GetConnectorIndexFiles", ArgFactory.ConnectorIndexFiles_GetConnectorIndexFiles());
        }
        /// <summary>
        /// Locked_Indicator is optional on the way in and defaults to null, so a caller need not
        /// seed it before the call.
        /// </summary>
        public YNIndicator? ConnectorIndexFiles_IsLockTaken(int? Connector_Id, string Machine_Name, YNIndicator? Locked_Indicator = null)
        {
            // The trailing 2 matches the position of @Locked_Indicator, the only InputOutput
            // entry, in ArgFactory.ConnectorIndexFiles_IsLockTaken. If that array is reordered,
            // this number has to move with it.
            return this.ExecuteScalar<YNIndicator?>("ConnectorIndexFiles_IsLockTaken", ArgFactory.ConnectorIndexFiles_IsLockTaken(Connector_Id, Machine_Name, Locked_Indicator), 2);
        }
        public void ConnectorIndexFiles_PurgeUnknownNodes()
        {
            this.ExecuteNonQuery("ConnectorIndexFiles_PurgeUnknownNodes", ArgFactory.ConnectorIndexFiles_PurgeUnknownNodes());
        }
        public Task ConnectorIndexFiles_PurgeUnknownNodesAsync()
        {
            return this.ExecuteNonQueryAsync("ConnectorIndexFiles_PurgeUnknownNodes", ArgFactory.ConnectorIndexFiles_PurgeUnknownNodes());
        }
        public void ConnectorIndexFiles_UpdateStatus(int? Connector_Id, string Machine_Name, string? LastStatus_Text, YNIndicator Locked_Indicator)
        {
            this.ExecuteNonQuery("ConnectorIndexFiles_UpdateStatus", ArgFactory.ConnectorIndexFiles_UpdateStatus(Connector_Id, Machine_Name, LastStatus_Text, Locked_Indicator));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] ConnectorIndexFiles_DeleteEntry(
                int? Connector_Id,
                string Machine_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Machine_Name", DbType.String, -1, ParameterDirection.Input, Machine_Name),
                };
            }
            public static GenericDbParameter[] ConnectorIndexFiles_GetConnectorIndexFiles()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] ConnectorIndexFiles_IsLockTaken(
                int? Connector_Id,
                string Machine_Name,
                YNIndicator? Locked_Indicator)
            {
                // Order matters here: @Locked_Indicator must stay third to line up with the 2
                // passed to ExecuteScalar. It is typed Boolean here, while UpdateStatus sends the
                // same indicator as a fixed-length ANSI string, so each type has to agree with its
                // own procedure.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Machine_Name", DbType.String, -1, ParameterDirection.Input, Machine_Name),
                    new GenericDbParameter("@Locked_Indicator", DbType.Boolean, -1, ParameterDirection.InputOutput, Locked_Indicator),
                };
            }
            public static GenericDbParameter[] ConnectorIndexFiles_PurgeUnknownNodes()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] ConnectorIndexFiles_UpdateStatus(
                int? Connector_Id,
                string Machine_Name,
                string? LastStatus_Text,
                YNIndicator Locked_Indicator)
            {
                // All four values go as Input in this order. A null LastStatus_Text is sent as it
                // is, and the procedure decides what to keep.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Machine_Name", DbType.String, -1, ParameterDirection.Input, Machine_Name),
                    new GenericDbParameter("@LastStatus_Text", DbType.String, -1, ParameterDirection.Input, LastStatus_Text),
                    new GenericDbParameter("@Locked_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Locked_Indicator),
                };
            }
        }
    }
}
