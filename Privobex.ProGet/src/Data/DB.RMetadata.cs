using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Every static member here forwards to Context.Default. Code that needs another context calls
    /// the matching Context instance method instead, with the same arguments.
    /// </summary>
    public static void RMetadata_CreateOrUpdateProvider(string PackageType_Name, string Url_Text, string RMetadataProvider_Configuration, int? RMetadataProvider_Id)
        => Context.Default.RMetadata_CreateOrUpdateProvider(PackageType_Name, Url_Text, RMetadataProvider_Configuration, RMetadataProvider_Id);

    public static Task RMetadata_CreateOrUpdateProviderAsync(string PackageType_Name, string Url_Text, string RMetadataProvider_Configuration, int? RMetadataProvider_Id)
        => Context.Default.RMetadata_CreateOrUpdateProviderAsync(PackageType_Name, Url_Text, RMetadataProvider_Configuration, RMetadataProvider_Id);

    /// <summary>
    /// Both delete calls take only a nullable provider id, so nothing here stops a null from
    /// reaching the procedure.
    /// </summary>
    public static void RMetadata_DeletePackageVersions(int? RMetadataProvider_Id)
        => Context.Default.RMetadata_DeletePackageVersions(RMetadataProvider_Id);

    public static Task RMetadata_DeletePackageVersionsAsync(int? RMetadataProvider_Id)
        => Context.Default.RMetadata_DeletePackageVersionsAsync(RMetadataProvider_Id);

    public static void RMetadata_DeleteProvider(int? RMetadataProvider_Id)
        => Context.Default.RMetadata_DeleteProvider(RMetadataProvider_Id);

    public static Task RMetadata_DeleteProviderAsync(int? RMetadataProvider_Id)
        => Context.Default.RMetadata_DeleteProviderAsync(RMetadataProvider_Id);

    public static Tables.RMetadataPackageVersions_Extended RMetadata_GetPackageVersion(int? RMetadataProvider_Id, int? PackageName_Id, string Package_Version)
        => Context.Default.RMetadata_GetPackageVersion(RMetadataProvider_Id, PackageName_Id, Package_Version);

    public static Task<Tables.RMetadataPackageVersions_Extended> RMetadata_GetPackageVersionAsync(int? RMetadataProvider_Id, int? PackageName_Id, string Package_Version)
        => Context.Default.RMetadata_GetPackageVersionAsync(RMetadataProvider_Id, PackageName_Id, Package_Version);

    /// <summary>
    /// ToList copies the rows into a list, so the sync wrapper returns an IList just like the async
    /// one.
    /// </summary>
    public static IList<Tables.RMetadataPackageVersions_Extended> RMetadata_GetPackageVersions(int? RMetadataProvider_Id, int? PackageName_Id = null)
        => Context.Default.RMetadata_GetPackageVersions(RMetadataProvider_Id, PackageName_Id).ToList();

    public static Task<IList<Tables.RMetadataPackageVersions_Extended>> RMetadata_GetPackageVersionsAsync(int? RMetadataProvider_Id, int? PackageName_Id = null)
        => Context.Default.RMetadata_GetPackageVersionsAsync(RMetadataProvider_Id, PackageName_Id);

    public static IList<Tables.RMetadataProviders_Extended> RMetadata_GetProviders()
        => Context.Default.RMetadata_GetProviders().ToList();

    public static Task<IList<Tables.RMetadataProviders_Extended>> RMetadata_GetProvidersAsync()
        => Context.Default.RMetadata_GetProvidersAsync();

    public static void RMetadata_SetPackage(int? RMetadataProvider_Id, int? PackageName_Id, DateTime? RMetadata_Date, string Value3, string Value4, string Value5)
        => Context.Default.RMetadata_SetPackage(RMetadataProvider_Id, PackageName_Id, RMetadata_Date, Value3, Value4, Value5);

    public static Task RMetadata_SetPackageAsync(int? RMetadataProvider_Id, int? PackageName_Id, DateTime? RMetadata_Date, string Value3, string Value4, string Value5)
        => Context.Default.RMetadata_SetPackageAsync(RMetadataProvider_Id, PackageName_Id, RMetadata_Date, Value3, Value4, Value5);

    public static void RMetadata_SetPackageVersion(int? RMetadataProvider_Id, int? PackageName_Id, string Normal_Version, string Value3)
        => Context.Default.RMetadata_SetPackageVersion(RMetadataProvider_Id, PackageName_Id, Normal_Version, Value3);

    public static Task RMetadata_SetPackageVersionAsync(int? RMetadataProvider_Id, int? PackageName_Id, string Normal_Version, string Value3)
        => Context.Default.RMetadata_SetPackageVersionAsync(RMetadataProvider_Id, PackageName_Id, Normal_Version, Value3);

    partial class Context
    {
        public void RMetadata_CreateOrUpdateProvider(string PackageType_Name, string Url_Text, string RMetadataProvider_Configuration, int? RMetadataProvider_Id)
        {
            // The sync and async variants build their arguments through the same ArgFactory method
            // and name the same procedure, so they always bind identical parameters. A renamed
            // procedure has to be changed in both strings.
            this.ExecuteNonQuery("RMetadata_CreateOrUpdateProvider", ArgFactory.RMetadata_CreateOrUpdateProvider(PackageType_Name, Url_Text, RMetadataProvider_Configuration, RMetadataProvider_Id));
        }
        public Task RMetadata_CreateOrUpdateProviderAsync(string PackageType_Name, string Url_Text, string RMetadataProvider_Configuration, int? RMetadataProvider_Id)
        {
            return this.ExecuteNonQueryAsync("RMetadata_CreateOrUpdateProvider", ArgFactory.RMetadata_CreateOrUpdateProvider(PackageType_Name, Url_Text, RMetadataProvider_Configuration, RMetadataProvider_Id));
        }
        public void RMetadata_DeletePackageVersions(int? RMetadataProvider_Id)
        {
            this.ExecuteNonQuery("RMetadata_DeletePackageVersions", ArgFactory.RMetadata_DeletePackageVersions(RMetadataProvider_Id));
        }
        public Task RMetadata_DeletePackageVersionsAsync(int? RMetadataProvider_Id)
        {
            return this.ExecuteNonQueryAsync("RMetadata_DeletePackageVersions", ArgFactory.RMetadata_DeletePackageVersions(RMetadataProvider_Id));
        }
        public void RMetadata_DeleteProvider(int? RMetadataProvider_Id)
        {
            this.ExecuteNonQuery("RMetadata_DeleteProvider", ArgFactory.RMetadata_DeleteProvider(RMetadataProvider_Id));
        }
        public Task RMetadata_DeleteProviderAsync(int? RMetadataProvider_Id)
        {
            return this.ExecuteNonQueryAsync("RMetadata_DeleteProvider", ArgFactory.RMetadata_DeleteProvider(RMetadataProvider_Id));
        }
        public Tables.RMetadataPackageVersions_Extended RMetadata_GetPackageVersion(int? RMetadataProvider_Id, int? PackageName_Id, string Package_Version)
        {
            // A single row comes back, keyed by provider id, package name id and version string
            // together.
            return this.ExecuteRow<Tables.RMetadataPackageVersions_Extended>("RMetadata_GetPackageVersion", ArgFactory.RMetadata_GetPackageVersion(RMetadataProvider_Id, PackageName_Id, Package_Version));
        }
        public Task<Tables.RMetadataPackageVersions_Extended> RMetadata_GetPackageVersionAsync(int? RMetadataProvider_Id, int? PackageName_Id, string Package_Version)
        {
            return this.ExecuteRowAsync<Tables.RMetadataPackageVersions_Extended>("RMetadata_GetPackageVersion", ArgFactory.RMetadata_GetPackageVersion(RMetadataProvider_Id, PackageName_Id, Package_Version));
        }
        public IEnumerable<Tables.RMetadataPackageVersions_Extended> RMetadata_GetPackageVersions(int? RMetadataProvider_Id, int? PackageName_Id = null)
        {
            return this.EnumerateTable<Tables.RMetadataPackageVersions_Extended>("RMetadata_GetPackageVersions", ArgFactory.RMetadata_GetPackageVersions(RMetadataProvider_Id, PackageName_Id));
        }
        public Task<IList<Tables.RMetadataPackageVersions_Extended>> RMetadata_GetPackageVersionsAsync(int? RMetadataProvider_Id, int? PackageName_Id = null)
        {
            return this.ExecuteTableAsync<Tables.RMetadataPackageVersions_Extended>("RMetadata_GetPackageVersions", ArgFactory.RMetadata_GetPackageVersions(RMetadataProvider_Id, PackageName_Id));
        }
        public IEnumerable<Tables.RMetadataProviders_Extended> RMetadata_GetProviders()
        {
            return this.EnumerateTable<Tables.RMetadataProviders_Extended>("RMetadata_GetProviders", ArgFactory.RMetadata_GetProviders());
        }
        public Task<IList<Tables.RMetadataProviders_Extended>> RMetadata_GetProvidersAsync()
        {
            return this.ExecuteTableAsync<Tables.RMetadataProviders_Extended>("RMetadata_GetProviders", ArgFactory.RMetadata_GetProviders());
        }
        public void RMetadata_SetPackage(int? RMetadataProvider_Id, int? PackageName_Id, DateTime? RMetadata_Date, string Value3, string Value4, string Value5)
        {
            this.ExecuteNonQuery("RMetadata_SetPackage", ArgFactory.RMetadata_SetPackage(RMetadataProvider_Id, PackageName_Id, RMetadata_Date, Value3, Value4, Value5));
        }
        public Task RMetadata_SetPackageAsync(int? RMetadataProvider_Id, int? PackageName_Id, DateTime? RMetadata_Date, string Value3, string Value4, string Value5)
        {
            return this.ExecuteNonQueryAsync("RMetadata_SetPackage", ArgFactory.RMetadata_SetPackage(RMetadataProvider_Id, PackageName_Id, RMetadata_Date, Value3, Value4, Value5));
        }
        public void RMetadata_SetPackageVersion(int? RMetadataProvider_Id, int? PackageName_Id, string Normal_Version, string Value3)
        {
            this.ExecuteNonQuery("RMetadata_SetPackageVersion", ArgFactory.RMetadata_SetPackageVersion(RMetadataProvider_Id, PackageName_Id, Normal_Version, Value3));
        }
        public Task RMetadata_SetPackageVersionAsync(int? RMetadataProvider_Id, int? PackageName_Id, string Normal_Version, string Value3)
        {
            return this.ExecuteNonQueryAsync("RMetadata_SetPackageVersion", ArgFactory.RMetadata_SetPackageVersion(RMetadataProvider_Id, PackageName_Id, Normal_Version, Value3));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// The "@" names in these arrays, not the C# argument names, are what the procedures
            /// receive. Each must match the procedure's own parameter name.
            /// </summary>
            public static GenericDbParameter[] RMetadata_CreateOrUpdateProvider(
                string PackageType_Name,
                string Url_Text,
                string RMetadataProvider_Configuration,
                int? RMetadataProvider_Id)
            {
                // RMetadataProvider_Id is the last parameter here, while every other RMetadata
                // call takes it first. The three strings ahead of it are bound by position, so
                // their order must stay matched with the public overloads.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@Url_Text", DbType.String, -1, ParameterDirection.Input, Url_Text),
                    new GenericDbParameter("@RMetadataProvider_Configuration", DbType.String, -1, ParameterDirection.Input, RMetadataProvider_Configuration),
                    new GenericDbParameter("@RMetadataProvider_Id", DbType.Int32, -1, ParameterDirection.Input, RMetadataProvider_Id),
                };
            }
            public static GenericDbParameter[] RMetadata_DeletePackageVersions(
                int? RMetadataProvider_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RMetadataProvider_Id", DbType.Int32, -1, ParameterDirection.Input, RMetadataProvider_Id),
                };
            }
            public static GenericDbParameter[] RMetadata_DeleteProvider(
                int? RMetadataProvider_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RMetadataProvider_Id", DbType.Int32, -1, ParameterDirection.Input, RMetadataProvider_Id),
                };
            }
            public static GenericDbParameter[] RMetadata_GetPackageVersion(
                int? RMetadataProvider_Id,
                int? PackageName_Id,
                string Package_Version)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RMetadataProvider_Id", DbType.Int32, -1, ParameterDirection.Input, RMetadataProvider_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                };
            }
            public static GenericDbParameter[] RMetadata_GetPackageVersions(
                int? RMetadataProvider_Id,
                int? PackageName_Id = null)
            {
                // @PackageName_Id is always in the array. When the caller leaves it at its
                // default, the parameter is still sent with a null value, and the procedure
                // decides what null means.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RMetadataProvider_Id", DbType.Int32, -1, ParameterDirection.Input, RMetadataProvider_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                };
            }
            public static GenericDbParameter[] RMetadata_GetProviders()
            {
                // Array.Empty returns a shared zero-length array, so this parameterless procedure
                // allocates nothing for its arguments.
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] RMetadata_SetPackage(
                int? RMetadataProvider_Id,
                int? PackageName_Id,
                DateTime? RMetadata_Date,
                string Value3,
                string Value4,
                string Value5)
            {
                // Value3, Value4 and Value5 bind to @Value3, @Value4 and @Value5 strictly by
                // position. All three are strings, so a caller that swaps two of them still
                // compiles and sends each value to the wrong procedure parameter.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RMetadataProvider_Id", DbType.Int32, -1, ParameterDirection.Input, RMetadataProvider_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@RMetadata_Date", DbType.DateTime, -1, ParameterDirection.Input, RMetadata_Date),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                };
            }
            public static GenericDbParameter[] RMetadata_SetPackageVersion(
                int? RMetadataProvider_Id,
                int? PackageName_Id,
                string Normal_Version,
                string Value3)
            {
                // The version string binds to @Normal_Version here but to @Package_Version in
                // RMetadata_GetPackageVersion. Each name follows its own procedure, so renaming
                // one to match the other breaks the binding.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RMetadataProvider_Id", DbType.Int32, -1, ParameterDirection.Input, RMetadataProvider_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@Normal_Version", DbType.String, -1, ParameterDirection.Input, Normal_Version),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                };
            }
        }
    }
}
