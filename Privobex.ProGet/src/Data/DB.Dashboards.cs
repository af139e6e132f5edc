using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;
#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The feeds' sizes and counts and the latest Package_Count packages, with inactive feeds only
    /// when IncludeInactive_Indicator is set.
    /// </summary>
    public static Outputs.Dashboards_GetDashboardInfo Dashboards_GetDashboardInfo(int? Package_Count, YNIndicator? IncludeInactive_Indicator)
        => Context.Default.Dashboards_GetDashboardInfo(Package_Count, IncludeInactive_Indicator);

    /// <summary>
    /// Async counterpart of Dashboards_GetDashboardInfo.
    /// </summary>
    public static Task<Outputs.Dashboards_GetDashboardInfo> Dashboards_GetDashboardInfoAsync(int? Package_Count, YNIndicator? IncludeInactive_Indicator)
        => Context.Default.Dashboards_GetDashboardInfoAsync(Package_Count, IncludeInactive_Indicator);

    partial class Context
    {
        /// <summary>
        /// Result sets in order: feeds, then latest packages.
        /// </summary>
        public Outputs.Dashboards_GetDashboardInfo Dashboards_GetDashboardInfo(int? Package_Count, YNIndicator? IncludeInactive_Indicator)
        {
            // The argument array is kept in a local so CopyOutputValues can write back into the
            // same instances.
            var args = ArgFactory.Dashboards_GetDashboardInfo(Package_Count, IncludeInactive_Indicator);
            // MultipleResults keeps both result sets on one command, and the using disposes it at
            // method exit, after both reads and the copy.
            using var result = this.Execute("Dashboards_GetDashboardInfo", args, DatabaseCommandReturnType.MultipleResults);
            // Each ReadAndAdvance consumes one result set and moves to the next, so this order
            // must match the procedure: feeds first, then latest packages. Swapping them maps rows
            // to the wrong type.
            var outputs = new Outputs.Dashboards_GetDashboardInfo
            {
                DashboardFeeds = ReadAndAdvance<Tables.DashboardFeeds>(result),
                DashboardPackages_Latest = ReadAndAdvance<Tables.DashboardPackages_Latest>(result)
            };
            // Output values are copied only after every result set is read, since ADO.NET fills
            // output parameters once the results are consumed.
            result.CopyOutputValues(args);
            return outputs;
        }
        public async Task<Outputs.Dashboards_GetDashboardInfo> Dashboards_GetDashboardInfoAsync(int? Package_Count, YNIndicator? IncludeInactive_Indicator)
        {
            var args = ArgFactory.Dashboards_GetDashboardInfo(Package_Count, IncludeInactive_Indicator);
            // ConfigureAwait(false) means the continuations do not need the caller's
            // synchronization context.
            using var result = await this.ExecuteAsync("Dashboards_GetDashboardInfo", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            var outputs = new Outputs.Dashboards_GetDashboardInfo
            {
                DashboardFeeds = await ReadAndAdvanceAsync<Tables.DashboardFeeds>(result).ConfigureAwait(false),
                DashboardPackages_Latest = await ReadAndAdvanceAsync<Tables.DashboardPackages_Latest>(result).ConfigureAwait(false)
            };
            result.CopyOutputValues(args);
            return outputs;
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Dashboards_GetDashboardInfo(int? Package_Count, YNIndicator? IncludeInactive_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Package_Count", DbType.Int32, -1, ParameterDirection.Input, Package_Count),
                    new GenericDbParameter("@IncludeInactive_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeInactive_Indicator),
                };
            }
        }
    }
}
