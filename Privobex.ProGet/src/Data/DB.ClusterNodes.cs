using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// ClusterNode_Id is optional and last, so a caller without an id can omit it and pass null.
    /// </summary>
    public static int? ClusterNodes_CreateOrUpdate(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
        => Context.Default.ClusterNodes_CreateOrUpdate(Node_Name, NodeType_Code, Node_Configuration, ClusterNode_Id);

    public static Task<int?> ClusterNodes_CreateOrUpdateAsync(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
        => Context.Default.ClusterNodes_CreateOrUpdateAsync(Node_Name, NodeType_Code, Node_Configuration, ClusterNode_Id);

    /// <summary>
    /// The primary claim is offered as an async call, on DB and Context alike.
    /// </summary>
    public static Task<bool?> ClusterNodes_ClaimPrimaryAsync(int? ClusterNode_Id, int? Stale_Minutes)
        => Context.Default.ClusterNodes_ClaimPrimaryAsync(ClusterNode_Id, Stale_Minutes);

    public static void ClusterNodes_DeleteNode(string Server_Name, string Node_Type)
        => Context.Default.ClusterNodes_DeleteNode(Server_Name, Node_Type);

    public static Task ClusterNodes_DeleteNodeAsync(string Server_Name, string Node_Type)
        => Context.Default.ClusterNodes_DeleteNodeAsync(Server_Name, Node_Type);

    public static IList<Tables.ClusterNodes2> ClusterNodes_GetNodes(string NodeType_Code = null)
        => Context.Default.ClusterNodes_GetNodes(NodeType_Code).ToList();

    public static Task<IList<Tables.ClusterNodes2>> ClusterNodes_GetNodesAsync(string NodeType_Code = null)
        => Context.Default.ClusterNodes_GetNodesAsync(NodeType_Code);

    public static void ClusterNodes_SetMessengerEndpoint(int? ClusterNode_Id, string MessengerEndpointAddress_Text)
        => Context.Default.ClusterNodes_SetMessengerEndpoint(ClusterNode_Id, MessengerEndpointAddress_Text);

    public static Task ClusterNodes_SetMessengerEndpointAsync(int? ClusterNode_Id, string MessengerEndpointAddress_Text)
        => Context.Default.ClusterNodes_SetMessengerEndpointAsync(ClusterNode_Id, MessengerEndpointAddress_Text);

    partial class Context
    {
        public int? ClusterNodes_CreateOrUpdate(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
        {
            // The 3 is the zero-based position of @ClusterNode_Id, the InputOutput parameter. The
            // int? returned is what the procedure leaves there. Adding or reordering parameters
            // must keep this index pointing at it.
            return this.ExecuteScalar<int?>("ClusterNodes_CreateOrUpdate", ArgFactory.ClusterNodes_CreateOrUpdate(Node_Name, NodeType_Code, Node_Configuration, ClusterNode_Id), 3);
        }
        public Task<int?> ClusterNodes_CreateOrUpdateAsync(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("ClusterNodes_CreateOrUpdate", ArgFactory.ClusterNodes_CreateOrUpdate(Node_Name, NodeType_Code, Node_Configuration, ClusterNode_Id), 3);
        }
        public Task<bool?> ClusterNodes_ClaimPrimaryAsync(int? ClusterNode_Id, int? Stale_Minutes)
        {
            // The 2 points at @Primary_Indicator, the third parameter. The bool? result is read
            // from it, not from the first column of a result set.
            return this.ExecuteScalarAsync<bool?>("ClusterNodes_ClaimPrimary", ArgFactory.ClusterNodes_ClaimPrimary(ClusterNode_Id, Stale_Minutes), 2);
        }
        /// <summary>
        /// The node is identified by server name and type rather than by ClusterNode_Id. The
        /// parameter names differ from Node_Name and NodeType_Code used in CreateOrUpdate.
        /// </summary>
        public void ClusterNodes_DeleteNode(string Server_Name, string Node_Type)
        {
            this.ExecuteNonQuery("ClusterNodes_DeleteNode", ArgFactory.ClusterNodes_DeleteNode(Server_Name, Node_Type));
        }
        public Task ClusterNodes_DeleteNodeAsync(string Server_Name, string Node_Type)
        {
            return this.ExecuteNonQueryAsync("ClusterNodes_DeleteNode", ArgFactory.ClusterNodes_DeleteNode(Server_Name, Node_Type));
        }
        public IEnumerable<Tables.ClusterNodes2> ClusterNodes_GetNodes(string NodeType_Code = null)
        {
            return this.EnumerateTable<Tables.ClusterNodes2>("ClusterNodes_GetNodes", ArgFactory.ClusterNodes_GetNodes(NodeType_Code));
        }
        public Task<IList<Tables.ClusterNodes2>> ClusterNodes_GetNodesAsync(string NodeType_Code = null)
        {
            return this.ExecuteTableAsync<Tables.ClusterNodes2>("ClusterNodes_GetNodes", ArgFactory.ClusterNodes_GetNodes(NodeType_Code));
        }
        public void ClusterNodes_SetMessengerEndpoint(int? ClusterNode_Id, string MessengerEndpointAddress_Text)
        {
            this.ExecuteNonQuery("ClusterNodes_SetMessengerEndpoint", ArgFactory.ClusterNodes_SetMessengerEndpoint(ClusterNode_Id, MessengerEndpointAddress_Text));
        }
        public Task ClusterNodes_SetMessengerEndpointAsync(int? ClusterNode_Id, string MessengerEndpointAddress_Text)
        {
            return this.ExecuteNonQueryAsync("ClusterNodes_SetMessengerEndpoint", ArgFactory.ClusterNodes_SetMessengerEndpoint(ClusterNode_Id, MessengerEndpointAddress_Text));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] ClusterNodes_CreateOrUpdate(
                string Node_Name,
                string NodeType_Code,
                string Node_Configuration,
                int? ClusterNode_Id = null)
            {
                // @ClusterNode_Id is InputOutput, so the same parameter carries any given id in
                // and the procedure's value back out.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Node_Name", DbType.String, -1, ParameterDirection.Input, Node_Name),
                    new GenericDbParameter("@NodeType_Code", DbType.String, -1, ParameterDirection.Input, NodeType_Code),
                    new GenericDbParameter("@Node_Configuration", DbType.String, -1, ParameterDirection.Input, Node_Configuration),
                    new GenericDbParameter("@ClusterNode_Id", DbType.Int32, -1, ParameterDirection.InputOutput, ClusterNode_Id),
                };
            }
            public static GenericDbParameter[] ClusterNodes_ClaimPrimary(
                int? ClusterNode_Id,
                int? Stale_Minutes)
            {
                // @Primary_Indicator is always sent as null and exists to be read back. Unlike the
                // YNIndicator parameters elsewhere, it is typed Boolean.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ClusterNode_Id", DbType.Int32, -1, ParameterDirection.Input, ClusterNode_Id),
                    new GenericDbParameter("@Stale_Minutes", DbType.Int32, -1, ParameterDirection.Input, Stale_Minutes),
                    new GenericDbParameter("@Primary_Indicator", DbType.Boolean, -1, ParameterDirection.InputOutput, null),
                };
            }
            public static GenericDbParameter[] ClusterNodes_DeleteNode(
                string Server_Name,
                string Node_Type)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Server_Name", DbType.String, -1, ParameterDirection.Input, Server_Name),
                    new GenericDbParameter("@Node_Type", DbType.String, -1, ParameterDirection.Input, Node_Type),
                };
            }
            public static GenericDbParameter[] ClusterNodes_GetNodes(
                string NodeType_Code = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@NodeType_Code", DbType.String, -1, ParameterDirection.Input, NodeType_Code),
                };
            }
            public static GenericDbParameter[] ClusterNodes_SetMessengerEndpoint(
                int? ClusterNode_Id,
                string MessengerEndpointAddress_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ClusterNode_Id", DbType.Int32, -1, ParameterDirection.Input, ClusterNode_Id),
                    new GenericDbParameter("@MessengerEndpointAddress_Text", DbType.String, -1, ParameterDirection.Input, MessengerEndpointAddress_Text),
                };
            }
        }
    }
}
