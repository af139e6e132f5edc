using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static IList<Tables.ProGetPackageVersions> ProGetPackages_GetPackageVersions(int? TargetFeed_Id = null, string Group = null, string Name = null, int? feedId = null, string groupName = null, string packageName = null, string packageStatus = null, YNIndicator? yNIndicator = null)
        => Context.Default.ProGetPackages_GetPackageVersions(TargetFeed_Id, Group, Name, feedId, groupName, packageName, packageStatus, yNIndicator).ToList();

    /// <summary>
    /// The async form takes the same eight arguments in the same order. Its Context call already
    /// yields an IList.
    /// </summary>
    public static Task<IList<Tables.ProGetPackageVersions>> ProGetPackages_GetPackageVersionsAsync(int? TargetFeed_Id = null, string Group = null, string Name = null, int? feedId = null, string groupName = null, string packageName = null, string packageStatus = null, YNIndicator? yNIndicator = null)
        => Context.Default.ProGetPackages_GetPackageVersionsAsync(TargetFeed_Id, Group, Name, feedId, groupName, packageName, packageStatus, yNIndicator);

    public static void ProGetPackages_IncrementDownloadCount(int? Feed_Id, string Group, string Package_Name, string Value3)
        => Context.Default.ProGetPackages_IncrementDownloadCount(Feed_Id, Group, Package_Name, Value3);

    public static Task ProGetPackages_IncrementDownloadCountAsync(int? Feed_Id, string Group, string Package_Name, string Value3)
        => Context.Default.ProGetPackages_IncrementDownloadCountAsync(Feed_Id, Group, Package_Name, Value3);

    partial class Context
    {
        /// <summary>
        /// EnumerateTable is lazy, so the query runs when the caller enumerates the result, not
        /// when this method returns.
        /// </summary>
        public IEnumerable<Tables.ProGetPackageVersions> ProGetPackages_GetPackageVersions(int? TargetFeed_Id = null, string Group = null, string Name = null, int? feedId = null, string groupName = null, string packageName = null, string packageStatus = null, YNIndicator? yNIndicator = null)
        {
            return this.EnumerateTable<Tables.ProGetPackageVersions>("ProGetPackages_GetPackageVersions", ArgFactory.ProGetPackages_GetPackageVersions(TargetFeed_Id, Group, Name, feedId, groupName, packageName, packageStatus, yNIndicator));
        }
        public Task<IList<Tables.ProGetPackageVersions>> ProGetPackages_GetPackageVersionsAsync(int? TargetFeed_Id = null, string Group = null, string Name = null, int? feedId = null, string groupName = null, string packageName = null, string packageStatus = null, YNIndicator? yNIndicator = null)
        {
            return this.ExecuteTableAsync<Tables.ProGetPackageVersions>("ProGetPackages_GetPackageVersions", ArgFactory.ProGetPackages_GetPackageVersions(TargetFeed_Id, Group, Name, feedId, groupName, packageName, packageStatus, yNIndicator));
        }
        /// <summary>
        /// The four values are forwarded unchanged. This layer does no null or empty-string checks.
        /// </summary>
        public void ProGetPackages_IncrementDownloadCount(int? Feed_Id, string Group, string Package_Name, string Value3)
        {
            this.ExecuteNonQuery("ProGetPackages_IncrementDownloadCount", ArgFactory.ProGetPackages_IncrementDownloadCount(Feed_Id, Group, Package_Name, Value3));
        }
        public Task ProGetPackages_IncrementDownloadCountAsync(int? Feed_Id, string Group, string Package_Name, string Value3)
        {
            return this.ExecuteNonQueryAsync("ProGetPackages_IncrementDownloadCount", ArgFactory.ProGetPackages_IncrementDownloadCount(Feed_Id, Group, Package_Name, Value3));
        }
        /// <summary>
        /// Listed is a YNIndicator sent as a fixed-length ANSI string. A null value is still sent.
        /// </summary>
        public void ProGetPackages_SetListed(int? Feed_Id, string Group_Name, string Package_Name, string ProGetPackage_Version, YNIndicator? Listed)
        {
            this.ExecuteNonQuery("ProGetPackages_SetListed", ArgFactory.ProGetPackages_SetListed(Feed_Id, Group_Name, Package_Name, ProGetPackage_Version, Listed));
        }
        public Task ProGetPackages_SetListedAsync(int? Feed_Id, string Group_Name, string Package_Name, string ProGetPackage_Version, YNIndicator? Listed)
        {
            return this.ExecuteNonQueryAsync("ProGetPackages_SetListed", ArgFactory.ProGetPackages_SetListed(Feed_Id, Group_Name, Package_Name, ProGetPackage_Version, Listed));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// The C# names here differ from the callers' (feedId, groupName, yNIndicator), but the
            /// call is positional, so only the order has to line up.
            /// </summary>
            public static GenericDbParameter[] ProGetPackages_GetPackageVersions(
                int? TargetFeed_Id = null,
                string Group = null,
                string Name = null,
                int? Feed_Id = null,
                string Group_Name = null,
                string Package_Name = null,
                string Package_Status = null,
                YNIndicator? YN_Indicator = null)
            {
                // All eight parameters are always sent, including the null ones. Their @ names
                // must match the procedure.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@TargetFeed_Id", DbType.Int32, -1, ParameterDirection.Input, TargetFeed_Id),
                    new GenericDbParameter("@Group", DbType.String, -1, ParameterDirection.Input, Group),
                    new GenericDbParameter("@Name", DbType.String, -1, ParameterDirection.Input, Name),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Status", DbType.String, -1, ParameterDirection.Input, Package_Status),
                    new GenericDbParameter("@YN_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, YN_Indicator),
                };
            }
            public static GenericDbParameter[] ProGetPackages_IncrementDownloadCount(
                int? Feed_Id,
                string Group,
                string Package_Name,
                string Value3)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group", DbType.String, -1, ParameterDirection.Input, Group),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                };
            }
            /// <summary>
            /// The package is identified by feed, group, name and version together. Each of them is
            /// sent even when null.
            /// </summary>
            public static GenericDbParameter[] ProGetPackages_SetListed(
                int? Feed_Id,
                string Group_Name,
                string Package_Name,
                string ProGetPackage_Version,
                YNIndicator? Listed)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@ProGetPackage_Version", DbType.String, -1, ParameterDirection.Input, ProGetPackage_Version),
                    new GenericDbParameter("@Listed", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Listed),
                };
            }
        }
    }
}
