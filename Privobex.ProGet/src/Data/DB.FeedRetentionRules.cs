using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Feed_Id is the only required argument. Configuration, active flag and sequence number
    /// default to null and are sent as null when omitted.
    /// </summary>
    public static int? FeedRetentionRules_CreateOrUpdateRule(int? Feed_Id, string FeedRetention_Configuration = null, YNIndicator? Active_Indicator = null, int? Sequence_Number = null)
        => Context.Default.FeedRetentionRules_CreateOrUpdateRule(Feed_Id, FeedRetention_Configuration, Active_Indicator, Sequence_Number);

    public static Task<int?> FeedRetentionRules_CreateOrUpdateRuleAsync(int? Feed_Id, string FeedRetention_Configuration = null, YNIndicator? Active_Indicator = null, int? Sequence_Number = null)
        => Context.Default.FeedRetentionRules_CreateOrUpdateRuleAsync(Feed_Id, FeedRetention_Configuration, Active_Indicator, Sequence_Number);

    /// <summary>
    /// A rule is addressed by the pair Feed_Id and Sequence_Number, not by an id of its own. The
    /// same pair is used by delete, resequence and last-deleted updates.
    /// </summary>
    public static void FeedRetentionRules_DeleteRule(int? Feed_Id, int? Sequence_Number)
        => Context.Default.FeedRetentionRules_DeleteRule(Feed_Id, Sequence_Number);

    /// <summary>
    /// ToList reads all rows before returning.
    /// </summary>
    public static IList<Tables.FeedRetentionRules_Extended> FeedRetentionRules_GetRules(int? Feed_Id)
        => Context.Default.FeedRetentionRules_GetRules(Feed_Id).ToList();

    public static Task<IList<Tables.FeedRetentionRules_Extended>> FeedRetentionRules_GetRulesAsync(int? Feed_Id)
        => Context.Default.FeedRetentionRules_GetRulesAsync(Feed_Id);

    partial class Context
    {
        private static partial class ArgFactory
        {
            public static GenericDbParameter[] FeedRetentionRules_CreateOrUpdateRule(
                int? Feed_Id,
                string FeedRetention_Configuration = null,
                YNIndicator? Active_Indicator = null,
                int? Sequence_Number = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@FeedRetention_Configuration", DbType.String, -1, ParameterDirection.Input, FeedRetention_Configuration),
                    new GenericDbParameter("@Active_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Active_Indicator),
                    new GenericDbParameter("@Sequence_Number", DbType.Int32, -1, ParameterDirection.InputOutput, Sequence_Number),
                };
            }
            public static GenericDbParameter[] FeedRetentionRules_DeleteRule(
                int? Feed_Id,
                int? Sequence_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, Sequence_Number),
                };
            }
            public static GenericDbParameter[] FeedRetentionRules_GetRules(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Both sequence numbers are sent with the same Feed_Id and keep the First/Second order
            /// given. Swapping them swaps which value arrives under which name.
            /// </summary>
            public static GenericDbParameter[] FeedRetentionRules_ResequenceRule(
                int? Feed_Id,
                int? First_Sequence_Number,
                int? Second_Sequence_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@First_Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, First_Sequence_Number),
                    new GenericDbParameter("@Second_Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, Second_Sequence_Number),
                };
            }
            /// <summary>
            /// Four ints in a row are passed by position. A transposed count and execution id
            /// compile silently.
            /// </summary>
            public static GenericDbParameter[] FeedRetentionRules_SetLastDeletedExecution(
                int? Feed_Id,
                int? Sequence_Number,
                int? LastDeleted_Execution_Id,
                int? LastDeleted_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, Sequence_Number),
                    new GenericDbParameter("@LastDeleted_Execution_Id", DbType.Int32, -1, ParameterDirection.Input, LastDeleted_Execution_Id),
                    new GenericDbParameter("@LastDeleted_Count", DbType.Int32, -1, ParameterDirection.Input, LastDeleted_Count),
                };
            }
        }
    }
}
