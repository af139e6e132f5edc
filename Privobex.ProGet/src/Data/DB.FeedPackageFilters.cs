using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Static shortcut on Context.Default; a filter is addressed by feed id and sequence number
    /// together.
    /// </summary>
    public static void FeedPackageFilters_DeletePackageFilter(int? Feed_Id, int? Sequence_Number)
        => Context.Default.FeedPackageFilters_DeletePackageFilter(Feed_Id, Sequence_Number);

    public static Task FeedPackageFilters_DeletePackageFilterAsync(int? Feed_Id, int? Sequence_Number)
        => Context.Default.FeedPackageFilters_DeletePackageFilterAsync(Feed_Id, Sequence_Number);

    /// <summary>
    /// ToList copies the rows into a list before returning, so the sync form hands back an IList
    /// like the async form's Task&lt;IList&gt;; the Context method returns only IEnumerable.
    /// </summary>
    public static IList<Tables.FeedPackageFilters> FeedPackageFilters_GetPackageFilters(int? Feed_Id)
        => Context.Default.FeedPackageFilters_GetPackageFilters(Feed_Id).ToList();

    public static Task<IList<Tables.FeedPackageFilters>> FeedPackageFilters_GetPackageFiltersAsync(int? Feed_Id)
        => Context.Default.FeedPackageFilters_GetPackageFiltersAsync(Feed_Id);

    partial class Context
    {
        /// <summary>
        /// Follows the access-rule CreateOrUpdate call: the same four-argument shape, with feed id
        /// and sequence number as Int32 and name and configuration as strings. Sync and async share
        /// the ArgFactory method, so a parameter change made there reaches both.
        /// </summary>
        public void FeedPackageFilters_CreateOrUpdatePackageFilter(int? Feed_Id, string PackageFilter_Name, string PackageFilter_Configuration, int? Sequence_Number)
        {
            this.ExecuteNonQuery("FeedPackageFilters_CreateOrUpdatePackageFilter", ArgFactory.FeedPackageFilters_CreateOrUpdatePackageFilter(Feed_Id, PackageFilter_Name, PackageFilter_Configuration, Sequence_Number));
        }
        public Task FeedPackageFilters_CreateOrUpdatePackageFilterAsync(int? Feed_Id, string PackageFilter_Name, string PackageFilter_Configuration, int? Sequence_Number)
        {
            return this.ExecuteNonQueryAsync("FeedPackageFilters_CreateOrUpdatePackageFilter", ArgFactory.FeedPackageFilters_CreateOrUpdatePackageFilter(Feed_Id, PackageFilter_Name, PackageFilter_Configuration, Sequence_Number));
        }
        public void FeedPackageFilters_DeletePackageFilter(int? Feed_Id, int? Sequence_Number)
        {
            this.ExecuteNonQuery("FeedPackageFilters_DeletePackageFilter", ArgFactory.FeedPackageFilters_DeletePackageFilter(Feed_Id, Sequence_Number));
        }
        public Task FeedPackageFilters_DeletePackageFilterAsync(int? Feed_Id, int? Sequence_Number)
        {
            return this.ExecuteNonQueryAsync("FeedPackageFilters_DeletePackageFilter", ArgFactory.FeedPackageFilters_DeletePackageFilter(Feed_Id, Sequence_Number));
        }
        /// <summary>
        /// Returns the IEnumerable from EnumerateTable unchanged; materialising it is left to the
        /// DB-level wrapper or the caller.
        /// </summary>
        public IEnumerable<Tables.FeedPackageFilters> FeedPackageFilters_GetPackageFilters(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.FeedPackageFilters>("FeedPackageFilters_GetPackageFilters", ArgFactory.FeedPackageFilters_GetPackageFilters(Feed_Id));
        }
        public Task<IList<Tables.FeedPackageFilters>> FeedPackageFilters_GetPackageFiltersAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.FeedPackageFilters>("FeedPackageFilters_GetPackageFilters", ArgFactory.FeedPackageFilters_GetPackageFilters(Feed_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] FeedPackageFilters_CreateOrUpdatePackageFilter(
                int? Feed_Id,
                string PackageFilter_Name,
                string PackageFilter_Configuration,
                int? Sequence_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageFilter_Name", DbType.String, -1, ParameterDirection.Input, PackageFilter_Name),
                    new GenericDbParameter("@PackageFilter_Configuration", DbType.String, -1, ParameterDirection.Input, PackageFilter_Configuration),
                    new GenericDbParameter("@Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, Sequence_Number),
                };
            }
            public static GenericDbParameter[] FeedPackageFilters_DeletePackageFilter(
                int? Feed_Id,
                int? Sequence_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Sequence_Number", DbType.Int32, -1, ParameterDirection.Input, Sequence_Number),
                };
            }
            /// <summary>
            /// Feed_Id is the only filter, and a null id is still sent as a parameter value.
            /// </summary>
            public static GenericDbParameter[] FeedPackageFilters_GetPackageFilters(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
        }
    }
}
