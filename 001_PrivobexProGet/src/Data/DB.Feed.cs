using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static Task<IList<Tables.PackageVersionIds_Extended>> Feed_Packages_GetFeedPackageStatistics2Async(int? Feed_Id, int? Value1)
        => Context.Default.Feed_Packages_GetFeedPackageStatistics2Async(Feed_Id, Value1);

    partial class Context
    {
        public Task<IList<Tables.PackageVersionIds_Extended>> Feed_Packages_GetFeedPackageStatistics2Async(int? Feed_Id, int? Value1)
        {
            return this.ExecuteTableAsync<Tables.PackageVersionIds_Extended>("Feed_Packages_GetFeedPackageStatistics2", ArgFactory.Feed_Packages_GetFeedPackageStatistics2(Feed_Id, Value1));
        }
        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Feed_Packages_GetFeedPackageStatistics2(
                int? Feed_Id,
                int? Value1)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.Int32, -1, ParameterDirection.Input, Value1),
                };
            }
        }
    }
}
