using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Every static wrapper in this file forwards to Context.Default. Code that must run against
    /// another context calls the Context members directly.
    /// </summary>
    public static void BowerPackages_CreateOrUpdatePackage(int? Feed_Id, string Package_Name, string Repository_Url)
        => Context.Default.BowerPackages_CreateOrUpdatePackage(Feed_Id, Package_Name, Repository_Url);

    public static Task BowerPackages_CreateOrUpdatePackageAsync(int? Feed_Id, string Package_Name, string Repository_Url)
        => Context.Default.BowerPackages_CreateOrUpdatePackageAsync(Feed_Id, Package_Name, Repository_Url);

    public static void BowerPackages_DeletePackage(int? Feed_Id, string Package_Name)
        => Context.Default.BowerPackages_DeletePackage(Feed_Id, Package_Name);

    public static Task BowerPackages_DeletePackageAsync(int? Feed_Id, string Package_Name)
        => Context.Default.BowerPackages_DeletePackageAsync(Feed_Id, Package_Name);

    public static Tables.BowerPackages BowerPackages_GetPackage(int? Feed_Id, string Package_Name)
        => Context.Default.BowerPackages_GetPackage(Feed_Id, Package_Name);

    public static Task<Tables.BowerPackages> BowerPackages_GetPackageAsync(int? Feed_Id, string Package_Name)
        => Context.Default.BowerPackages_GetPackageAsync(Feed_Id, Package_Name);

    /// <summary>
    /// ToList reads the whole result before returning. The sync caller then gets an IList, the same
    /// shape the async overload returns.
    /// </summary>
    public static IList<Tables.BowerPackages> BowerPackages_GetPackages(int? Feed_Id)
        => Context.Default.BowerPackages_GetPackages(Feed_Id).ToList();

    public static Task<IList<Tables.BowerPackages>> BowerPackages_GetPackagesAsync(int? Feed_Id)
        => Context.Default.BowerPackages_GetPackagesAsync(Feed_Id);

    partial class Context
    {
        /// <summary>
        /// The procedure is named by a string. It and the "@" names built by ArgFactory have to
        /// match the database procedure exactly, or the call fails only at run time.
        /// </summary>
        public void BowerPackages_CreateOrUpdatePackage(int? Feed_Id, string Package_Name, string Repository_Url)
        {
            this.ExecuteNonQuery("BowerPackages_CreateOrUpdatePackage", ArgFactory.BowerPackages_CreateOrUpdatePackage(Feed_Id, Package_Name, Repository_Url));
        }
        public Task BowerPackages_CreateOrUpdatePackageAsync(int? Feed_Id, string Package_Name, string Repository_Url)
        {
            return this.ExecuteNonQueryAsync("BowerPackages_CreateOrUpdatePackage", ArgFactory.BowerPackages_CreateOrUpdatePackage(Feed_Id, Package_Name, Repository_Url));
        }
        public void BowerPackages_DeletePackage(int? Feed_Id, string Package_Name)
        {
            this.ExecuteNonQuery("BowerPackages_DeletePackage", ArgFactory.BowerPackages_DeletePackage(Feed_Id, Package_Name));
        }
        public Task BowerPackages_DeletePackageAsync(int? Feed_Id, string Package_Name)
        {
            return this.ExecuteNonQueryAsync("BowerPackages_DeletePackage", ArgFactory.BowerPackages_DeletePackage(Feed_Id, Package_Name));
        }
        /// <summary>
        /// ExecuteRow maps a single row onto Tables.BowerPackages. Feed_Id and Package_Name are the
        /// only inputs sent.
        /// </summary>
        public Tables.BowerPackages BowerPackages_GetPackage(int? Feed_Id, string Package_Name)
        {
            return this.ExecuteRow<Tables.BowerPackages>("BowerPackages_GetPackage", ArgFactory.BowerPackages_GetPackage(Feed_Id, Package_Name));
        }
        public Task<Tables.BowerPackages> BowerPackages_GetPackageAsync(int? Feed_Id, string Package_Name)
        {
            return this.ExecuteRowAsync<Tables.BowerPackages>("BowerPackages_GetPackage", ArgFactory.BowerPackages_GetPackage(Feed_Id, Package_Name));
        }
        public IEnumerable<Tables.BowerPackages> BowerPackages_GetPackages(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.BowerPackages>("BowerPackages_GetPackages", ArgFactory.BowerPackages_GetPackages(Feed_Id));
        }
        public Task<IList<Tables.BowerPackages>> BowerPackages_GetPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.BowerPackages>("BowerPackages_GetPackages", ArgFactory.BowerPackages_GetPackages(Feed_Id));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// The sync and async methods share one ArgFactory method per procedure, so both send
            /// identical parameters in identical order.
            /// </summary>
            public static GenericDbParameter[] BowerPackages_CreateOrUpdatePackage(
                int? Feed_Id,
                string Package_Name,
                string Repository_Url)
            {
                // All three parameters are input-only and nothing is read back, which is why the
                // callers use ExecuteNonQuery rather than ExecuteScalar.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Repository_Url", DbType.String, -1, ParameterDirection.Input, Repository_Url),
                };
            }
            public static GenericDbParameter[] BowerPackages_DeletePackage(
                int? Feed_Id,
                string Package_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                };
            }
            public static GenericDbParameter[] BowerPackages_GetPackage(
                int? Feed_Id,
                string Package_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                };
            }
            public static GenericDbParameter[] BowerPackages_GetPackages(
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
