using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Copies the rows into a list before returning, matching the IList the async form already
    /// yields.
    /// </summary>
    public static IList<Tables.HelmCharts> HelmCharts_GetCharts(int? Feed_Id, string Name)
        => Context.Default.HelmCharts_GetCharts(Feed_Id, Name).ToList();

    public static Task<IList<Tables.HelmCharts>> HelmCharts_GetChartsAsync(int? Feed_Id, string Name)
        => Context.Default.HelmCharts_GetChartsAsync(Feed_Id, Name);

    partial class Context
    {
        public IEnumerable<Tables.HelmCharts> HelmCharts_GetCharts(int? Feed_Id, string Name)
        {
            return this.EnumerateTable<Tables.HelmCharts>("HelmCharts_GetCharts", ArgFactory.HelmCharts_GetCharts(Feed_Id, Name));
        }
        /// <summary>
        /// Both forms pass the same command name and argument builder, so the feed and name filters
        /// stay identical between them.
        /// </summary>
        public Task<IList<Tables.HelmCharts>> HelmCharts_GetChartsAsync(int? Feed_Id, string Name)
        {
            return this.ExecuteTableAsync<Tables.HelmCharts>("HelmCharts_GetCharts", ArgFactory.HelmCharts_GetCharts(Feed_Id, Name));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// A null name or feed id is passed on unchanged.
            /// </summary>
            public static GenericDbParameter[] HelmCharts_GetCharts(
                int? Feed_Id,
                string Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Name", DbType.String, -1, ParameterDirection.Input, Name),
                };
            }
        }
    }
}
