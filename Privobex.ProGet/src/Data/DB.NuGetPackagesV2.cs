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
        /// Streams rows from the NuGetPackagesV2_GetPackage procedure. Every filter defaults to
        /// null and is still passed as a parameter with a null value, not left out.
        /// </summary>
        public IEnumerable<Tables.ProGetPackageVersions> NuGetPackagesV2_GetPackage(int? feedId = null, string packageName = null, string source = null)
        {
            return this.EnumerateTable<Tables.ProGetPackageVersions>("NuGetPackagesV2_GetPackage", ArgFactory.NuGetPackagesV2_GetPackage(feedId, packageName, source));
        }
        /// <summary>
        /// Runs the same procedure with the same arguments as the synchronous call, but the rows
        /// come back as a complete list.
        /// </summary>
        public Task<IList<Tables.ProGetPackageVersions>> NuGetPackagesV2_GetPackageAsync(int? feedId = null, string packageName = null, string source = null)
        {
            return this.ExecuteTableAsync<Tables.ProGetPackageVersions>("NuGetPackagesV2_GetPackage", ArgFactory.NuGetPackagesV2_GetPackage(feedId, packageName, source));
        }
        /// <summary>
        /// The procedure name and row type must stay in step with the async overload below, since
        /// both read the same result set.
        /// </summary>
        public IEnumerable<Tables.HelmCharts> NuGetPackagesV2_GetPackages(int? feedId = null, string packageName = null)
        {
            return this.EnumerateTable<Tables.HelmCharts>("NuGetPackagesV2_GetPackages", ArgFactory.NuGetPackagesV2_GetPackages(feedId, packageName));
        }
        public Task<IList<Tables.HelmCharts>> NuGetPackagesV2_GetPackagesAsync(int? feedId = null, string packageName = null)
        {
            return this.ExecuteTableAsync<Tables.HelmCharts>("NuGetPackagesV2_GetPackages", ArgFactory.NuGetPackagesV2_GetPackages(feedId, packageName));
        }
        /// <summary>
        /// Runs NuGetPackagesV2_SetListed for its effect only. No rows or output values come back.
        /// </summary>
        public void NuGetPackagesV2_SetListed(int? feedId = null, string packageName = null, string packageVersion = null, YNIndicator? listed = null, string maxAll = null, string maxTrue = null)
        {
            this.ExecuteNonQuery("NuGetPackagesV2_SetListed", ArgFactory.NuGetPackagesV2_SetListed(feedId, packageName, packageVersion, listed, maxAll, maxTrue));
        }
        public Task NuGetPackagesV2_SetListedAsync(int? feedId = null, string packageName = null, string packageVersion = null, YNIndicator? listed = null, string maxAll = null, string maxTrue = null)
        {
            return this.ExecuteNonQueryAsync("NuGetPackagesV2_SetListed", ArgFactory.NuGetPackagesV2_SetListed(feedId, packageName, packageVersion, listed, maxAll, maxTrue));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// The @-prefixed names must match the procedure's own parameter names exactly. The C#
            /// argument names only mirror them.
            /// </summary>
            public static GenericDbParameter[] NuGetPackagesV2_GetPackage(
                int? Feed_Id = null,
                string Package_Name = null,
                string Source = null)
            {
                // Every parameter is input-only with size -1. An unset filter still appears in the
                // array with a null value.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Source", DbType.String, -1, ParameterDirection.Input, Source),
                };
            }
            public static GenericDbParameter[] NuGetPackagesV2_GetPackages(
                int? Feed_Id = null,
                string Package_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                };
            }
            public static GenericDbParameter[] NuGetPackagesV2_SetListed(
                int? Feed_Id = null,
                string Package_Name = null,
                string Package_Version = null,
                YNIndicator? Listed_Indicator = null,
                string MaxAll = null,
                string MaxTrue = null)
            {
                // The listed flag goes as fixed-length ANSI text, not as an integer, while MaxAll
                // and MaxTrue go as ordinary strings.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Listed_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Listed_Indicator),
                    new GenericDbParameter("@MaxAll", DbType.String, -1, ParameterDirection.Input, MaxAll),
                    new GenericDbParameter("@MaxTrue", DbType.String, -1, ParameterDirection.Input, MaxTrue),
                };
            }
        }
    }
}
