using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// This static shortcut always runs on Context.Default; to use another context, call the
    /// Context method on that instance.
    /// </summary>
    public static void FeedPackageAccessRules_DeleteRule(int? Feed_Id, int? Sequence_Number)
        => Context.Default.FeedPackageAccessRules_DeleteRule(Feed_Id, Sequence_Number);

    public static Task FeedPackageAccessRules_DeleteRuleAsync(int? Feed_Id, int? Sequence_Number)
        => Context.Default.FeedPackageAccessRules_DeleteRuleAsync(Feed_Id, Sequence_Number);

    partial class Context
    {
        /// <summary>
        /// The sync and async forms build their parameters from the same ArgFactory method, so a
        /// parameter change made there reaches both. The procedure name string must stay identical
        /// in the two calls.
        /// </summary>
        public void FeedPackageAccessRules_CreateOrUpdateRule(int? Feed_Id, string PackageAccessRule_Name, string PackageAccessRule_Configuration, int? Sequence_Number)
        {
            this.ExecuteNonQuery("FeedPackageAccessRules_CreateOrUpdateRule", ArgFactory.FeedPackageAccessRules_CreateOrUpdateRule(Feed_Id, PackageAccessRule_Name, PackageAccessRule_Configuration, Sequence_Number));
        }
        public Task FeedPackageAccessRules_CreateOrUpdateRuleAsync(int? Feed_Id, string PackageAccessRule_Name, string PackageAccessRule_Configuration, int? Sequence_Number)
        {
            return this.ExecuteNonQueryAsync("FeedPackageAccessRules_CreateOrUpdateRule", ArgFactory.FeedPackageAccessRules_CreateOrUpdateRule(Feed_Id, PackageAccessRule_Name, PackageAccessRule_Configuration, Sequence_Number));
        }
        public void FeedPackageAccessRules_DeleteRule(int? Feed_Id, int? Sequence_Number)
        {
            this.ExecuteNonQuery("FeedPackageAccessRules_DeleteRule", ArgFactory.FeedPackageAccessRules_DeleteRule(Feed_Id, Sequence_Number));
        }
        public Task FeedPackageAccessRules_DeleteRuleAsync(int? Feed_Id, int? Sequence_Number)
        {
            return this.ExecuteNonQueryAsync("FeedPackageAccessRules_DeleteRule", ArgFactory.FeedPackageAccessRules_DeleteRule(Feed_Id, Sequence_Number));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Builds a new array on every call, so no parameter object is shared between
            /// executions.
            /// </summary>
            public static GenericDbParameter[] FeedPackageAccessRules_CreateOrUpdateRule(
                int? Feed_Id,
                string PackageAccessRule_Name,
                string PackageAccessRule_Configuration,
                int? Sequence_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageAccessRule_Name", DbType.String, -1, ParameterDirection.Input, PackageAccessRule_Name),
                    new GenericDbParameter("@PackageAccessRule_Configuration", DbType.String, -1, ParameterDirection.Input, PackageAccessRule_Configuration),
                    new GenericDbParameter("@Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, Sequence_Number),
                };
            }
            /// <summary>
            /// A rule is addressed by feed id and sequence number together; both are sent even when
            /// null.
            /// </summary>
            public static GenericDbParameter[] FeedPackageAccessRules_DeleteRule(
                int? Feed_Id,
                int? Sequence_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, Sequence_Number),
                };
            }
        }
    }
}
