using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        /// <summary>
        /// This file has only Context-level methods and no static DB wrapper, so callers need a
        /// Context, for example Context.Default.
        /// </summary>
        public IEnumerable<Tables.DashboardPackages_Largest> Dashboards_GetLargestPackages(int? Feed_Id, int? Package_Count)
        {
            return this.EnumerateTable<Tables.DashboardPackages_Largest>("Dashboards_GetLargestPackages", ArgFactory.Dashboards_GetLargestPackages(Feed_Id, Package_Count));
        }
        public Task<IList<Tables.DashboardPackages_Largest>> Dashboards_GetLargestPackagesAsync(int? Feed_Id, int? Package_Count)
        {
            return this.ExecuteTableAsync<Tables.DashboardPackages_Largest>("Dashboards_GetLargestPackages", ArgFactory.Dashboards_GetLargestPackages(Feed_Id, Package_Count));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Dashboards_GetLargestPackages(
                int? Feed_Id,
                int? Package_Count)
            {
                // Neither Feed_Id nor Package_Count is checked here; null or zero reaches the
                // procedure unchanged.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Count", DbType.Int32, -1, ParameterDirection.Input, Package_Count),
                };
            }
        }
    }
}
