using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// ToList reads the whole result before returning, so callers get the same IList shape as the
    /// async overload rather than a sequence tied to the query.
    /// </summary>
    public static IList<Tables.NodeMessages> NodeMessages_BroadcastMessage(int? ListenNode_Id, byte[] Message_Bytes, YNIndicator? responseExpected, string Node_Type)
        => Context.Default.NodeMessages_BroadcastMessage(ListenNode_Id, Message_Bytes, responseExpected, Node_Type).ToList();

    /// <summary>
    /// Already returns an IList from ExecuteTableAsync, so no ToList is needed here.
    /// </summary>
    public static Task<IList<Tables.NodeMessages>> NodeMessages_BroadcastMessageAsync(int? ListenNode_Id, byte[] Message_Bytes, YNIndicator? responseExpected, string Node_Type)
        => Context.Default.NodeMessages_BroadcastMessageAsync(ListenNode_Id, Message_Bytes, responseExpected, Node_Type);

    /// <summary>
    /// responseExpected and ResponseExpected differ only by case; both are passed on, and Context
    /// sends the lowercase one when it is set, falling back to the other.
    /// </summary>
    public static int? NodeMessages_CreateMessage(int? sourceNodeId = null, int? targetNodeId = null, byte[] messageBytes = null, int? responseTo_NodeMessage_Id = null, YNIndicator? responseExpected = null, string sentViaPostgreSQL_NodeId = null, YNIndicator? ResponseExpected = null, int? NodeMessage_Id = null)
        => Context.Default.NodeMessages_CreateMessage(sourceNodeId, targetNodeId, messageBytes, responseTo_NodeMessage_Id, responseExpected, sentViaPostgreSQL_NodeId, ResponseExpected, NodeMessage_Id);

    public static Task<int?> NodeMessages_CreateMessageAsync(int? sourceNodeId = null, int? targetNodeId = null, byte[] messageBytes = null, int? responseTo_NodeMessage_Id = null, YNIndicator? responseExpected = null, string sentViaPostgreSQL_NodeId = null, YNIndicator? ResponseExpected = null, int? NodeMessage_Id = null)
        => Context.Default.NodeMessages_CreateMessageAsync(sourceNodeId, targetNodeId, messageBytes, responseTo_NodeMessage_Id, responseExpected, sentViaPostgreSQL_NodeId, ResponseExpected, NodeMessage_Id);

    /// <summary>
    /// Same ToList reasoning as the broadcast wrapper: the list is fully read here.
    /// </summary>
    public static IList<Tables.NodeMessages> NodeMessages_GetMessagesForNode(int? ListenNode_Id)
        => Context.Default.NodeMessages_GetMessagesForNode(ListenNode_Id).ToList();

    public static Task<IList<Tables.NodeMessages>> NodeMessages_GetMessagesForNodeAsync(int? ListenNode_Id)
        => Context.Default.NodeMessages_GetMessagesForNodeAsync(ListenNode_Id);

    public static int? NodeMessages_PurgeMessages(DateTime? Cutoff_Date, int? NodeMessage_Id = null)
        => Context.Default.NodeMessages_PurgeMessages(Cutoff_Date, NodeMessage_Id);

    public static Task<int?> NodeMessages_PurgeMessagesAsync(DateTime? Cutoff_Date, int? NodeMessage_Id = null)
        => Context.Default.NodeMessages_PurgeMessagesAsync(Cutoff_Date, NodeMessage_Id);

    partial class Context
    {
        /// <summary>
        /// The procedure name string must match the one used by the async overload and by the
        /// database.
        /// </summary>
        public IEnumerable<Tables.NodeMessages> NodeMessages_BroadcastMessage(int? ListenNode_Id, byte[] Message_Bytes, YNIndicator? responseExpected, string Node_Type)
        {
            return this.EnumerateTable<Tables.NodeMessages>("NodeMessages_BroadcastMessage", ArgFactory.NodeMessages_BroadcastMessage(ListenNode_Id, Message_Bytes, responseExpected, Node_Type));
        }
        public Task<IList<Tables.NodeMessages>> NodeMessages_BroadcastMessageAsync(int? ListenNode_Id, byte[] Message_Bytes, YNIndicator? responseExpected, string Node_Type)
        {
            return this.ExecuteTableAsync<Tables.NodeMessages>("NodeMessages_BroadcastMessage", ArgFactory.NodeMessages_BroadcastMessage(ListenNode_Id, Message_Bytes, responseExpected, Node_Type));
        }
        public int? NodeMessages_CreateMessage(int? sourceNodeId = null, int? targetNodeId = null, byte[] messageBytes = null, int? responseTo_NodeMessage_Id = null, YNIndicator? responseExpected = null, string sentViaPostgreSQL_NodeId = null, YNIndicator? ResponseExpected = null, int? NodeMessage_Id = null)
        {
            // When both are set, lowercase responseExpected wins over ResponseExpected. The 6 is
            // the zero-based position of @NodeMessage_Id, the InputOutput parameter, in the array
            // ArgFactory builds, so reordering or inserting parameters there means changing this
            // number too.
            return this.ExecuteScalar<int?>("NodeMessages_CreateMessage", ArgFactory.NodeMessages_CreateMessage(sourceNodeId, targetNodeId, messageBytes, responseTo_NodeMessage_Id, responseExpected ?? ResponseExpected, sentViaPostgreSQL_NodeId, NodeMessage_Id), 6);
        }
        public Task<int?> NodeMessages_CreateMessageAsync(int? sourceNodeId = null, int? targetNodeId = null, byte[] messageBytes = null, int? responseTo_NodeMessage_Id = null, YNIndicator? responseExpected = null, string sentViaPostgreSQL_NodeId = null, YNIndicator? ResponseExpected = null, int? NodeMessage_Id = null)
        {
            // Same coalescing and position 6 as the sync overload; keep both in step.
            return this.ExecuteScalarAsync<int?>("NodeMessages_CreateMessage", ArgFactory.NodeMessages_CreateMessage(sourceNodeId, targetNodeId, messageBytes, responseTo_NodeMessage_Id, responseExpected ?? ResponseExpected, sentViaPostgreSQL_NodeId, NodeMessage_Id), 6);
        }
        public IEnumerable<Tables.NodeMessages> NodeMessages_GetMessagesForNode(int? ListenNode_Id)
        {
            return this.EnumerateTable<Tables.NodeMessages>("NodeMessages_GetMessagesForNode", ArgFactory.NodeMessages_GetMessagesForNode(ListenNode_Id));
        }
        public Task<IList<Tables.NodeMessages>> NodeMessages_GetMessagesForNodeAsync(int? ListenNode_Id)
        {
            return this.ExecuteTableAsync<Tables.NodeMessages>("NodeMessages_GetMessagesForNode", ArgFactory.NodeMessages_GetMessagesForNode(ListenNode_Id));
        }
        public int? NodeMessages_PurgeMessages(DateTime? Cutoff_Date, int? NodeMessage_Id = null)
        {
            // The 1 is the position of @NodeMessage_Id in the PurgeMessages parameter array.
            return this.ExecuteScalar<int?>("NodeMessages_PurgeMessages", ArgFactory.NodeMessages_PurgeMessages(Cutoff_Date, NodeMessage_Id), 1);
        }
        public Task<int?> NodeMessages_PurgeMessagesAsync(DateTime? Cutoff_Date, int? NodeMessage_Id = null)
        {
            // Same position 1 as the sync overload.
            return this.ExecuteScalarAsync<int?>("NodeMessages_PurgeMessages", ArgFactory.NodeMessages_PurgeMessages(Cutoff_Date, NodeMessage_Id), 1);
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] NodeMessages_BroadcastMessage(
                int? ListenNode_Id,
                byte[] Message_Bytes,
                YNIndicator? ResponseExpected_Indicator,
                string Node_Type)
            {
                // YNIndicator goes out as a fixed-length ANSI string. Size -1 is used for every
                // parameter, binary and string included.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ListenNode_Id", DbType.Int32, -1, ParameterDirection.Input, ListenNode_Id),
                    new GenericDbParameter("@Message_Bytes", DbType.Binary, -1, ParameterDirection.Input, Message_Bytes),
                    new GenericDbParameter("@ResponseExpected_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ResponseExpected_Indicator),
                    new GenericDbParameter("@Node_Type", DbType.String, -1, ParameterDirection.Input, Node_Type),
                };
            }
            public static GenericDbParameter[] NodeMessages_CreateMessage(
                int? SourceNode_Id,
                int? TargetNode_Id,
                byte[] Message_Bytes,
                int? ResponseTo_NodeMessage_Id,
                YNIndicator? ResponseExpected_Indicator,
                string SentViaPostgreSQL_NodeId,
                int? NodeMessage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@SourceNode_Id", DbType.Int32, -1, ParameterDirection.Input, SourceNode_Id),
                    new GenericDbParameter("@TargetNode_Id", DbType.Int32, -1, ParameterDirection.Input, TargetNode_Id),
                    new GenericDbParameter("@Message_Bytes", DbType.Binary, -1, ParameterDirection.Input, Message_Bytes),
                    new GenericDbParameter("@ResponseTo_NodeMessage_Id", DbType.Int32, -1, ParameterDirection.Input, ResponseTo_NodeMessage_Id),
                    new GenericDbParameter("@ResponseExpected_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ResponseExpected_Indicator),
                    new GenericDbParameter("@SentViaPostgreSQL_NodeId", DbType.String, -1, ParameterDirection.Input, SentViaPostgreSQL_NodeId),
                    new GenericDbParameter("@NodeMessage_Id", DbType.Int32, -1, ParameterDirection.InputOutput, NodeMessage_Id),
                };
            }
            public static GenericDbParameter[] NodeMessages_GetMessagesForNode(
                int? ListenNode_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ListenNode_Id", DbType.Int32, -1, ParameterDirection.Input, ListenNode_Id),
                };
            }
            public static GenericDbParameter[] NodeMessages_PurgeMessages(
                DateTime? Cutoff_Date,
                int? NodeMessage_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Cutoff_Date", DbType.DateTime, -1, ParameterDirection.Input, Cutoff_Date),
                    new GenericDbParameter("@NodeMessage_Id", DbType.Int32, -1, ParameterDirection.InputOutput, NodeMessage_Id),
                };
            }
        }
    }
}
