using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Each static wrapper forwards to Context.Default. ArgFactory builds a new parameter array on
    /// every call, so no parameter objects are shared between calls or between the sync and async
    /// paths.
    /// </summary>
    public static void FeedPackages_DeletePackage(int? Feed_Id, int? PackageName_Id)
        => Context.Default.FeedPackages_DeletePackage(Feed_Id, PackageName_Id);

    public static Task FeedPackages_DeletePackageAsync(int? Feed_Id, int? PackageName_Id)
        => Context.Default.FeedPackages_DeletePackageAsync(Feed_Id, PackageName_Id);

    /// <summary>
    /// ToList reads every row before this method returns. The caller gets a list, and any error
    /// raised while reading surfaces here rather than during later enumeration.
    /// </summary>
    public static IList<Tables.PackageNameIds> FeedPackages_GetOrphaned(int? Feed_Id)
        => Context.Default.FeedPackages_GetOrphaned(Feed_Id).ToList();

    public static Task<IList<Tables.PackageNameIds>> FeedPackages_GetOrphanedAsync(int? Feed_Id)
        => Context.Default.FeedPackages_GetOrphanedAsync(Feed_Id);

    /// <summary>
    /// Value2 and Value3 are both strings and are passed by position. Swapping them still compiles
    /// but sends each value under the other name.
    /// </summary>
    public static void FeedPackages_SetLatestVersions(int? Feed_Id, int? PackageName_Id, string Value2, string Value3)
        => Context.Default.FeedPackages_SetLatestVersions(Feed_Id, PackageName_Id, Value2, Value3);

    public static Task FeedPackages_SetLatestVersionsAsync(int? Feed_Id, int? PackageName_Id, string Value2, string Value3)
        => Context.Default.FeedPackages_SetLatestVersionsAsync(Feed_Id, PackageName_Id, Value2, Value3);

    /// <summary>
    /// DeleteMissing is renamed DeleteMissing_Indicator only in ArgFactory's signature. The link
    /// between the two names is the argument position.
    /// </summary>
    public static void FeedPackages_UpdatePackageData(int? Feed_Id, System.Collections.IEnumerable Value1, YNIndicator? DeleteMissing)
        => Context.Default.FeedPackages_UpdatePackageData(Feed_Id, Value1, DeleteMissing);

    public static Task FeedPackages_UpdatePackageDataAsync(int? Feed_Id, System.Collections.IEnumerable Value1, YNIndicator? DeleteMissing)
        => Context.Default.FeedPackages_UpdatePackageDataAsync(Feed_Id, Value1, DeleteMissing);

    partial class Context
    {
        /// <summary>
        /// The command name string must stay identical to the database-side name. It is repeated in
        /// the sync and async versions, so renaming it means changing both.
        /// </summary>
        public void FeedPackages_DeletePackage(int? Feed_Id, int? PackageName_Id)
        {
            this.ExecuteNonQuery("FeedPackages_DeletePackage", ArgFactory.FeedPackages_DeletePackage(Feed_Id, PackageName_Id));
        }
        public Task FeedPackages_DeletePackageAsync(int? Feed_Id, int? PackageName_Id)
        {
            return this.ExecuteNonQueryAsync("FeedPackages_DeletePackage", ArgFactory.FeedPackages_DeletePackage(Feed_Id, PackageName_Id));
        }
        /// <summary>
        /// This returns the sequence exactly as EnumerateTable produces it. Only the static wrapper
        /// turns it into a list.
        /// </summary>
        public IEnumerable<Tables.PackageNameIds> FeedPackages_GetOrphaned(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.PackageNameIds>("FeedPackages_GetOrphaned", ArgFactory.FeedPackages_GetOrphaned(Feed_Id));
        }
        public Task<IList<Tables.PackageNameIds>> FeedPackages_GetOrphanedAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.PackageNameIds>("FeedPackages_GetOrphaned", ArgFactory.FeedPackages_GetOrphaned(Feed_Id));
        }
        public void FeedPackages_SetLatestVersions(int? Feed_Id, int? PackageName_Id, string Value2, string Value3)
        {
            this.ExecuteNonQuery("FeedPackages_SetLatestVersions", ArgFactory.FeedPackages_SetLatestVersions(Feed_Id, PackageName_Id, Value2, Value3));
        }
        public Task FeedPackages_SetLatestVersionsAsync(int? Feed_Id, int? PackageName_Id, string Value2, string Value3)
        {
            return this.ExecuteNonQueryAsync("FeedPackages_SetLatestVersions", ArgFactory.FeedPackages_SetLatestVersions(Feed_Id, PackageName_Id, Value2, Value3));
        }
        public void FeedPackages_UpdatePackageData(int? Feed_Id, System.Collections.IEnumerable Value1, YNIndicator? DeleteMissing)
        {
            this.ExecuteNonQuery("FeedPackages_UpdatePackageData", ArgFactory.FeedPackages_UpdatePackageData(Feed_Id, Value1, DeleteMissing));
        }
        public Task FeedPackages_UpdatePackageDataAsync(int? Feed_Id, System.Collections.IEnumerable Value1, YNIndicator? DeleteMissing)
        {
            return this.ExecuteNonQueryAsync("FeedPackages_UpdatePackageData", ArgFactory.FeedPackages_UpdatePackageData(Feed_Id, Value1, DeleteMissing));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Parameter names, including the @ prefix, must match the database's names exactly.
            /// The array order follows the method signature.
            /// </summary>
            public static GenericDbParameter[] FeedPackages_DeletePackage(
                int? Feed_Id,
                int? PackageName_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                };
            }
            public static GenericDbParameter[] FeedPackages_GetOrphaned(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// This builds the same two parameters, in the same order, as
            /// FeedPackages_DeletePackage.
            /// </summary>
            public static GenericDbParameter[] FeedPackages_GetPackageName(
                int? Feed_Id,
                int? PackageName_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                };
            }
            public static GenericDbParameter[] FeedPackages_SetLatestVersions(
                int? Feed_Id,
                int? PackageName_Id,
                string Value2,
                string Value3)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                };
            }
            public static GenericDbParameter[] FeedPackages_UpdatePackageData(
                int? Feed_Id,
                System.Collections.IEnumerable Value1,
                YNIndicator? DeleteMissing_Indicator)
            {
                // @Value1 uses the two-argument constructor, so no DbType, size or direction is
                // set here for the collection. Whatever GenericDbParameter derives from an
                // IEnumerable applies. The indicator goes as a fixed-length ANSI string.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", Value1),
                    new GenericDbParameter("@DeleteMissing_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, DeleteMissing_Indicator),
                };
            }
        }
    }
}
