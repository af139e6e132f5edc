using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Runs on Context.Default. Code that holds its own Context calls the instance method instead,
    /// so the procedure runs through that context.
    /// </summary>
    public static void Apk_CreateOrUpdatePackageVersion(int? Feed_Id, int? PackageVersion_Id, byte[] Checksum)
        => Context.Default.Apk_CreateOrUpdatePackageVersion(Feed_Id, PackageVersion_Id, Checksum);

    public static Task Apk_CreateOrUpdatePackageVersionAsync(int? Feed_Id, int? PackageVersion_Id, byte[] Checksum)
        => Context.Default.Apk_CreateOrUpdatePackageVersionAsync(Feed_Id, PackageVersion_Id, Checksum);

    /// <summary>
    /// ToList reads the rows into a list. This gives the sync wrapper the same IList shape that its
    /// async twin returns.
    /// </summary>
    public static IList<Tables.ApkFeedPackageVersions_Extended> Apk_GetPackageFromFileName(int? Feed_Id, string File_Name)
        => Context.Default.Apk_GetPackageFromFileName(Feed_Id, File_Name).ToList();

    public static Task<IList<Tables.ApkFeedPackageVersions_Extended>> Apk_GetPackageFromFileNameAsync(int? Feed_Id, string File_Name)
        => Context.Default.Apk_GetPackageFromFileNameAsync(Feed_Id, File_Name);

    /// <summary>
    /// Value1 is sent as Int32 and Value2 to Value4 as strings. The three strings can be swapped at
    /// a call site and still compile, so keep to the declared order.
    /// </summary>
    public static IList<Tables.ApkFeedPackageVersions_Extended> Apk_GetPackageVersions(int? Feed_Id, int? Value1, string Value2, string Value3, string Value4)
        => Context.Default.Apk_GetPackageVersions(Feed_Id, Value1, Value2, Value3, Value4).ToList();

    public static Task<IList<Tables.ApkFeedPackageVersions_Extended>> Apk_GetPackageVersionsAsync(int? Feed_Id, int? Value1, string Value2, string Value3, string Value4)
        => Context.Default.Apk_GetPackageVersionsAsync(Feed_Id, Value1, Value2, Value3, Value4);

    public static IList<Tables.ApkFeedPackageVersions_Extended> Apk_GetPackageVersionsByQualifier(int? Feed_Id, string Value1)
        => Context.Default.Apk_GetPackageVersionsByQualifier(Feed_Id, Value1).ToList();

    public static Task<IList<Tables.ApkFeedPackageVersions_Extended>> Apk_GetPackageVersionsByQualifierAsync(int? Feed_Id, string Value1)
        => Context.Default.Apk_GetPackageVersionsByQualifierAsync(Feed_Id, Value1);

    partial class Context
    {
        /// <summary>
        /// The procedure name is a literal and must match the stored procedure exactly. The sync
        /// and async methods build their parameters with the same ArgFactory method, so both always
        /// send the same set.
        /// </summary>
        public void Apk_CreateOrUpdatePackageVersion(int? Feed_Id, int? PackageVersion_Id, byte[] Checksum)
        {
            this.ExecuteNonQuery("Apk_CreateOrUpdatePackageVersion", ArgFactory.Apk_CreateOrUpdatePackageVersion(Feed_Id, PackageVersion_Id, Checksum));
        }
        public Task Apk_CreateOrUpdatePackageVersionAsync(int? Feed_Id, int? PackageVersion_Id, byte[] Checksum)
        {
            return this.ExecuteNonQueryAsync("Apk_CreateOrUpdatePackageVersion", ArgFactory.Apk_CreateOrUpdatePackageVersion(Feed_Id, PackageVersion_Id, Checksum));
        }
        /// <summary>
        /// A null StableOnly or SearchTerm is sent as null rather than replaced with a default
        /// here. How an absent filter behaves is left to the procedure.
        /// </summary>
        public IEnumerable<Tables.ApkFeedPackageVersions_Extended> Apk_GetLatestPackageVersions(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.EnumerateTable<Tables.ApkFeedPackageVersions_Extended>("Apk_GetLatestPackageVersions", ArgFactory.Apk_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        public Task<IList<Tables.ApkFeedPackageVersions_Extended>> Apk_GetLatestPackageVersionsAsync(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.ExecuteTableAsync<Tables.ApkFeedPackageVersions_Extended>("Apk_GetLatestPackageVersions", ArgFactory.Apk_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        /// <summary>
        /// This is read as a table, not a single row, so callers must handle zero rows or several
        /// rows for one file name.
        /// </summary>
        public IEnumerable<Tables.ApkFeedPackageVersions_Extended> Apk_GetPackageFromFileName(int? Feed_Id, string File_Name)
        {
            return this.EnumerateTable<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageFromFileName", ArgFactory.Apk_GetPackageFromFileName(Feed_Id, File_Name));
        }
        public Task<IList<Tables.ApkFeedPackageVersions_Extended>> Apk_GetPackageFromFileNameAsync(int? Feed_Id, string File_Name)
        {
            return this.ExecuteTableAsync<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageFromFileName", ArgFactory.Apk_GetPackageFromFileName(Feed_Id, File_Name));
        }
        /// <summary>
        /// ExecuteRow reads a single row rather than a table. All seven values are sent on every
        /// call, nulls included, so the procedure alone decides which of them select the row.
        /// </summary>
        public Tables.ApkFeedPackageVersions_Extended Apk_GetPackageVersion(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRow<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageVersion", ArgFactory.Apk_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        public Task<Tables.ApkFeedPackageVersions_Extended> Apk_GetPackageVersionAsync(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRowAsync<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageVersion", ArgFactory.Apk_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        public IEnumerable<Tables.ApkFeedPackageVersions_Extended> Apk_GetPackageVersions(int? Feed_Id, int? Value1, string Value2, string Value3, string Value4)
        {
            return this.EnumerateTable<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageVersions", ArgFactory.Apk_GetPackageVersions(Feed_Id, Value1, Value2, Value3, Value4));
        }
        public Task<IList<Tables.ApkFeedPackageVersions_Extended>> Apk_GetPackageVersionsAsync(int? Feed_Id, int? Value1, string Value2, string Value3, string Value4)
        {
            return this.ExecuteTableAsync<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageVersions", ArgFactory.Apk_GetPackageVersions(Feed_Id, Value1, Value2, Value3, Value4));
        }
        public IEnumerable<Tables.ApkFeedPackageVersions_Extended> Apk_GetPackageVersionsByQualifier(int? Feed_Id, string Value1)
        {
            return this.EnumerateTable<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageVersionsByQualifier", ArgFactory.Apk_GetPackageVersionsByQualifier(Feed_Id, Value1));
        }
        public Task<IList<Tables.ApkFeedPackageVersions_Extended>> Apk_GetPackageVersionsByQualifierAsync(int? Feed_Id, string Value1)
        {
            return this.ExecuteTableAsync<Tables.ApkFeedPackageVersions_Extended>("Apk_GetPackageVersionsByQualifier", ArgFactory.Apk_GetPackageVersionsByQualifier(Feed_Id, Value1));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Each builder returns a new array of new parameter objects on every call, so no two
            /// executions share parameters. The names after the @ must match the procedure's
            /// parameters; the C# argument names need not.
            /// </summary>
            public static GenericDbParameter[] Apk_CreateOrUpdatePackageVersion(
                int? Feed_Id,
                int? PackageVersion_Id,
                byte[] Checksum)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@Checksum", DbType.Binary, -1, ParameterDirection.Input, Checksum),
                };
            }
            /// <summary>
            /// StableOnly is declared AnsiStringFixedLength while its value is a YNIndicator,
            /// unlike the Int32 and String parameters around it.
            /// </summary>
            public static GenericDbParameter[] Apk_GetLatestPackageVersions(
                int? Feed_Id,
                YNIndicator? StableOnly,
                string SearchTerm)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@StableOnly", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, StableOnly),
                    new GenericDbParameter("@SearchTerm", DbType.String, -1, ParameterDirection.Input, SearchTerm),
                };
            }
            public static GenericDbParameter[] Apk_GetPackageFromFileName(
                int? Feed_Id,
                string File_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@File_Name", DbType.String, -1, ParameterDirection.Input, File_Name),
                };
            }
            /// <summary>
            /// The Context methods bind these arguments by position, not by name. A new parameter
            /// has to go into the same slot in both lists, or every later value shifts.
            /// </summary>
            public static GenericDbParameter[] Apk_GetPackageVersion(
                int? Feed_Id,
                int? Id_Id,
                string Type,
                string Group,
                string Name_Name,
                string Version,
                string Qualifier)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Id_Id", DbType.Int32, -1, ParameterDirection.Input, Id_Id),
                    new GenericDbParameter("@Type", DbType.String, -1, ParameterDirection.Input, Type),
                    new GenericDbParameter("@Group", DbType.String, -1, ParameterDirection.Input, Group),
                    new GenericDbParameter("@Name_Name", DbType.String, -1, ParameterDirection.Input, Name_Name),
                    new GenericDbParameter("@Version", DbType.String, -1, ParameterDirection.Input, Version),
                    new GenericDbParameter("@Qualifier", DbType.String, -1, ParameterDirection.Input, Qualifier),
                };
            }
            /// <summary>
            /// The same positional rule applies here. Value1 is the only Int32, so a slip among
            /// Value2 to Value4 is not caught by the compiler.
            /// </summary>
            public static GenericDbParameter[] Apk_GetPackageVersions(
                int? Feed_Id,
                int? Value1,
                string Value2,
                string Value3,
                string Value4)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.Int32, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                };
            }
            public static GenericDbParameter[] Apk_GetPackageVersionsByQualifier(
                int? Feed_Id,
                string Value1)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                };
            }
        }
    }
}
