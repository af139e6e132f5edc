using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        public IEnumerable<Tables.DashboardPackages_Largest> Dashboards_GetLargestPackages(int? Feed_Id, int? Value1)
        {
            return this.EnumerateTable<Tables.DashboardPackages_Largest>("Dashboards_GetLargestPackages", ArgFactory.Dashboards_GetLargestPackages(Feed_Id, Value1));
        }
        public Task<IList<Tables.DashboardPackages_Largest>> Dashboards_GetLargestPackagesAsync(int? Feed_Id, int? Value1)
        {
            return this.ExecuteTableAsync<Tables.DashboardPackages_Largest>("Dashboards_GetLargestPackages", ArgFactory.Dashboards_GetLargestPackages(Feed_Id, Value1));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Dashboards_GetLargestPackages(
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
