using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static int? FeedReplications_CreateOrUpdateReplication(string feedReplication_configuration, YNIndicator? Draft_Indicator = null, int? feedReplicationId = null)
        => Context.Default.FeedReplications_CreateOrUpdateReplication(feedReplication_configuration, Draft_Indicator, feedReplicationId);

    public static Task<int?> FeedReplications_CreateOrUpdateReplicationAsync(string feedReplication_configuration, YNIndicator? Draft_Indicator = null, int? feedReplicationId = null)
        => Context.Default.FeedReplications_CreateOrUpdateReplicationAsync(feedReplication_configuration, Draft_Indicator, feedReplicationId);

    public static void FeedReplications_DeleteReplication(int? FeedReplication_Id)
        => Context.Default.FeedReplications_DeleteReplication(FeedReplication_Id);

    public static Task FeedReplications_DeleteReplicationAsync(int? FeedReplication_Id)
        => Context.Default.FeedReplications_DeleteReplicationAsync(FeedReplication_Id);

    public static Tables.FeedReplications FeedReplications_GetReplication(int? FeedReplication_Id)
        => Context.Default.FeedReplications_GetReplication(FeedReplication_Id);

    public static Task<Tables.FeedReplications> FeedReplications_GetReplicationAsync(int? FeedReplication_Id)
        => Context.Default.FeedReplications_GetReplicationAsync(FeedReplication_Id);

    /// <summary>
    /// ToList reads all rows before returning, so errors while reading surface here and not in the
    /// caller's loop.
    /// </summary>
    public static IList<Tables.FeedReplications> FeedReplications_GetReplications()
        => Context.Default.FeedReplications_GetReplications().ToList();

    public static Task<IList<Tables.FeedReplications>> FeedReplications_GetReplicationsAsync()
        => Context.Default.FeedReplications_GetReplicationsAsync();

    /// <summary>
    /// Before_Date goes out as DbType.DateTime, which carries no offset. The caller and the
    /// database must agree on whether it is local time or UTC.
    /// </summary>
    public static void FeedReplications_PurgeDrafts(DateTime? Before_Date)
        => Context.Default.FeedReplications_PurgeDrafts(Before_Date);

    public static Task FeedReplications_PurgeDraftsAsync(DateTime? Before_Date)
        => Context.Default.FeedReplications_PurgeDraftsAsync(Before_Date);

    /// <summary>
    /// Only the id is sent. Any date written is chosen on the database side.
    /// </summary>
    public static void FeedReplications_SetLastRunDate(int? FeedReplication_Id)
        => Context.Default.FeedReplications_SetLastRunDate(FeedReplication_Id);

    public static Task FeedReplications_SetLastRunDateAsync(int? FeedReplication_Id)
        => Context.Default.FeedReplications_SetLastRunDateAsync(FeedReplication_Id);

    partial class Context
    {
        private static partial class ArgFactory
        {
            public static GenericDbParameter[] FeedReplications_CreateOrUpdateReplication(
                string FeedReplication_Configuration,
                YNIndicator? Draft_Indicator = null,
                int? FeedReplication_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedReplication_Configuration", DbType.String, -1, ParameterDirection.Input, FeedReplication_Configuration),
                    new GenericDbParameter("@Draft_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Draft_Indicator),
                    new GenericDbParameter("@FeedReplication_Id", DbType.Int32, -1, ParameterDirection.InputOutput, FeedReplication_Id),
                };
            }
            public static GenericDbParameter[] FeedReplications_DeleteReplication(
                int? FeedReplication_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedReplication_Id", DbType.Int32, -1, ParameterDirection.Input, FeedReplication_Id),
                };
            }
            public static GenericDbParameter[] FeedReplications_GetReplication(
                int? FeedReplication_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedReplication_Id", DbType.Int32, -1, ParameterDirection.Input, FeedReplication_Id),
                };
            }
            /// <summary>
            /// Array.Empty returns one shared zero-length instance. Nothing is allocated per call,
            /// and it holds no element that could be changed.
            /// </summary>
            public static GenericDbParameter[] FeedReplications_GetReplications()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] FeedReplications_PurgeDrafts(
                DateTime? Before_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Before_Date", DbType.DateTime, -1, ParameterDirection.Input, Before_Date),
                };
            }
            public static GenericDbParameter[] FeedReplications_SetLastRunDate(
                int? FeedReplication_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedReplication_Id", DbType.Int32, -1, ParameterDirection.Input, FeedReplication_Id),
                };
            }
        }
    }
}
