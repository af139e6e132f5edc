using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// These static members always go through Context.Default; each one forwards its arguments
    /// unchanged, null Feed_Id included.
    /// </summary>
    public static void Legacy_MigrateNuGetSymbolPackages(int? Feed_Id)
        => Context.Default.Legacy_MigrateNuGetSymbolPackages(Feed_Id);

    public static Task Legacy_MigrateNuGetSymbolPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_MigrateNuGetSymbolPackagesAsync(Feed_Id);

    public static Task<IList<Tables.CondaPackages>> Legacy_GetCondaPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_GetCondaPackagesAsync(Feed_Id);

    public static Task<IList<Tables.DebianPackages>> Legacy_GetDebianPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_GetDebianPackagesAsync(Feed_Id);

    public static Task<Outputs.Legacy_GetNpmPackages> Legacy_GetNpmPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_GetNpmPackagesAsync(Feed_Id);

    public static Task<Outputs.Legacy_GetNuGetPackages> Legacy_GetNuGetPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_GetNuGetPackagesAsync(Feed_Id);

    public static Task<IList<Tables.PypiPackages>> Legacy_GetPypiPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_GetPypiPackagesAsync(Feed_Id);

    public static Task<Outputs.Legacy_GetRpmPackages> Legacy_GetRpmPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_GetRpmPackagesAsync(Feed_Id);

    public static Task<Outputs.Legacy_GetUniversalPackages> Legacy_GetUniversalPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_GetUniversalPackagesAsync(Feed_Id);

    partial class Context
    {
        /// <summary>
        /// Each single-result procedure is read into one list. Feed_Id reaches the procedure
        /// exactly as given, null included.
        /// </summary>
        public Task<IList<Tables.CondaPackages>> Legacy_GetCondaPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.CondaPackages>("Legacy_GetCondaPackages", ArgFactory.Legacy_GetCondaPackages(Feed_Id));
        }
        public Task<IList<Tables.DebianPackages>> Legacy_GetDebianPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.DebianPackages>("Legacy_GetDebianPackages", ArgFactory.Legacy_GetDebianPackages(Feed_Id));
        }
        public Task<IList<Tables.PypiPackages>> Legacy_GetPypiPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.PypiPackages>("Legacy_GetPypiPackages", ArgFactory.Legacy_GetPypiPackages(Feed_Id));
        }
        /// <summary>
        /// Reads packages, versions and tags, in that order.
        /// </summary>
        public async Task<Outputs.Legacy_GetNpmPackages> Legacy_GetNpmPackagesAsync(int? Feed_Id)
        {
            // Several result sets come back in one call. They have to be read in the order the
            // procedure emits them, because the reader only moves forward.
            var args = ArgFactory.Legacy_GetNpmPackages(Feed_Id);
            // MultipleResults keeps one reader open across the result sets. The using declaration
            // disposes it at method exit, after CopyOutputValues has run.
            using var results = await this.ExecuteAsync("Legacy_GetNpmPackages", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            // Object initializers assign in written order, so this property order is the read
            // order. Changing it without changing the procedure puts rows into the wrong list, or
            // fails when a row type does not fit.
            var outputs = new Outputs.Legacy_GetNpmPackages
            {
                NpmPackages = await ReadAndAdvanceAsync<Tables.NpmPackages>(results).ConfigureAwait(false),
                NpmPackageVersions = await ReadAndAdvanceAsync<Tables.NpmPackageVersions>(results).ConfigureAwait(false),
                NpmPackageTags = await ReadAndAdvanceAsync<Tables.NpmPackageTags>(results).ConfigureAwait(false)
            };
            // Runs only after every result set is read, because ADO.NET fills output parameters
            // once the results are consumed. Every argument here is Input.
            results.CopyOutputValues(args);
            return outputs;
        }
        /// <summary>
        /// Reads packages, versions and symbols, in that order.
        /// </summary>
        public async Task<Outputs.Legacy_GetNuGetPackages> Legacy_GetNuGetPackagesAsync(int? Feed_Id)
        {
            // Same pattern as the npm reader: three result sets, read strictly in sequence.
            var args = ArgFactory.Legacy_GetNuGetPackages(Feed_Id);
            using var results = await this.ExecuteAsync("Legacy_GetNuGetPackages", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            // Packages, versions and symbols must stay in this order to line up with the
            // procedure's result sets.
            var outputs = new Outputs.Legacy_GetNuGetPackages
            {
                NuGetPackagesV2 = await ReadAndAdvanceAsync<Tables.NuGetPackagesV2>(results).ConfigureAwait(false),
                NuGetPackageVersionsV2 = await ReadAndAdvanceAsync<Tables.NuGetPackageVersionsV2>(results).ConfigureAwait(false),
                NuGetPackageSymbolsV2 = await ReadAndAdvanceAsync<Tables.NuGetPackageSymbolsV2>(results).ConfigureAwait(false)
            };
            // Placed after the last read for the same reason as in the npm reader.
            results.CopyOutputValues(args);
            return outputs;
        }
        /// <summary>
        /// Reads packages, then versions.
        /// </summary>
        public async Task<Outputs.Legacy_GetRpmPackages> Legacy_GetRpmPackagesAsync(int? Feed_Id)
        {
            // Two result sets. The order of the initializer below is the read order.
            var args = ArgFactory.Legacy_GetRpmPackages(Feed_Id);
            using var results = await this.ExecuteAsync("Legacy_GetRpmPackages", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            // Packages come first and versions second. Swapping these lines swaps the result sets
            // they read.
            var outputs = new Outputs.Legacy_GetRpmPackages
            {
                RpmPackages = await ReadAndAdvanceAsync<Tables.RpmPackages>(results).ConfigureAwait(false),
                RpmPackageVersions = await ReadAndAdvanceAsync<Tables.RpmPackageVersions>(results).ConfigureAwait(false)
            };
            results.CopyOutputValues(args);
            return outputs;
        }
        /// <summary>
        /// Reads packages, then versions.
        /// </summary>
        public async Task<Outputs.Legacy_GetUniversalPackages> Legacy_GetUniversalPackagesAsync(int? Feed_Id)
        {
            // Two result sets, read as in the RPM reader.
            var args = ArgFactory.Legacy_GetUniversalPackages(Feed_Id);
            using var results = await this.ExecuteAsync("Legacy_GetUniversalPackages", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            // ProGetPackages is read before ProGetPackageVersions. That order has to match the
            // procedure.
            var outputs = new Outputs.Legacy_GetUniversalPackages
            {
                ProGetPackages = await ReadAndAdvanceAsync<Tables.ProGetPackages>(results).ConfigureAwait(false),
                ProGetPackageVersions = await ReadAndAdvanceAsync<Tables.ProGetPackageVersions>(results).ConfigureAwait(false)
            };
            results.CopyOutputValues(args);
            return outputs;
        }
        /// <summary>
        /// The sync and async forms run the same procedure with the same single argument and read
        /// no rows back.
        /// </summary>
        public void Legacy_MigrateNuGetSymbolPackages(int? Feed_Id)
        {
            this.ExecuteNonQuery("Legacy_MigrateNuGetSymbolPackages", ArgFactory.Legacy_MigrateNuGetSymbolPackages(Feed_Id));
        }
        public Task Legacy_MigrateNuGetSymbolPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteNonQueryAsync("Legacy_MigrateNuGetSymbolPackages", ArgFactory.Legacy_MigrateNuGetSymbolPackages(Feed_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Legacy_GetCondaPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetDebianPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetNpmPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetNuGetPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetPypiPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetRpmPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetUniversalPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_MigrateNuGetSymbolPackages(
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
