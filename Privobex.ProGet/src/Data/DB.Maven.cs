using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static IList<Tables.MavenFeedPackageVersions_Extended> Maven_FindPackageVersionsByGroup(int? Feed_Id, string Search_Path)
        => Context.Default.Maven_FindPackageVersionsByGroup(Feed_Id, Search_Path).ToList();

    public static Task<IList<Tables.MavenFeedPackageVersions_Extended>> Maven_FindPackageVersionsByGroupAsync(int? Feed_Id, string Search_Path)
        => Context.Default.Maven_FindPackageVersionsByGroupAsync(Feed_Id, Search_Path);

    /// <summary>
    /// Stores Release_Version for the feed and package name through Maven_SetReleaseVersion. A null
    /// version is forwarded as-is.
    /// </summary>
    public static Task Maven_SetReleaseVersionAsync(int? Feed_Id, int? PackageName_Id, string Release_Version)
        => Context.Default.Maven_SetReleaseVersionAsync(Feed_Id, PackageName_Id, Release_Version);

    /// <summary>
    /// Release_Version is optional because its builder marks it InputOutput. The string that comes
    /// back is whatever ExecuteScalarAsync reads for that call.
    /// </summary>
    public static Task<string> Maven_GetReleaseVersionAsync(int? Feed_Id, int? PackageName_Id, string Release_Version = null)
        => Context.Default.Maven_GetReleaseVersionAsync(Feed_Id, PackageName_Id, Release_Version);

    partial class Context
    {
        public Task Maven_SetReleaseVersionAsync(int? Feed_Id, int? PackageName_Id, string Release_Version)
        {
            return this.ExecuteNonQueryAsync("Maven_SetReleaseVersion", ArgFactory.Maven_SetReleaseVersion(Feed_Id, PackageName_Id, Release_Version));
        }
        /// <summary>
        /// Only an async form exists for reading the release version, and it returns the value
        /// directly rather than a row.
        /// </summary>
        public Task<string> Maven_GetReleaseVersionAsync(int? Feed_Id, int? PackageName_Id, string Release_Version = null)
        {
            // The 2 matches the zero-based position of @Release_Version in
            // ArgFactory.Maven_GetReleaseVersion (Feed_Id 0, PackageName_Id 1, Release_Version 2).
            // If that array is reordered, change this number with it.
            return this.ExecuteScalarAsync<string>("Maven_GetReleaseVersion", ArgFactory.Maven_GetReleaseVersion(Feed_Id, PackageName_Id, Release_Version), 2);
        }
        public IEnumerable<Tables.MavenFeedPackageVersions_Extended> Maven_FindPackageVersionsByGroup(int? Feed_Id, string Search_Path)
        {
            return this.EnumerateTable<Tables.MavenFeedPackageVersions_Extended>("Maven_FindPackageVersionsByGroup", ArgFactory.Maven_FindPackageVersionsByGroup(Feed_Id, Search_Path));
        }
        public Task<IList<Tables.MavenFeedPackageVersions_Extended>> Maven_FindPackageVersionsByGroupAsync(int? Feed_Id, string Search_Path)
        {
            return this.ExecuteTableAsync<Tables.MavenFeedPackageVersions_Extended>("Maven_FindPackageVersionsByGroup", ArgFactory.Maven_FindPackageVersionsByGroup(Feed_Id, Search_Path));
        }
        /// <summary>
        /// StableOnly is a YNIndicator sent as a fixed-length ANSI string. SearchTerm may be null
        /// and is forwarded unchanged.
        /// </summary>
        public IEnumerable<Tables.MavenFeedPackageVersions_Extended> Maven_GetLatestPackageVersions(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.EnumerateTable<Tables.MavenFeedPackageVersions_Extended>("Maven_GetLatestPackageVersions", ArgFactory.Maven_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        public Task<IList<Tables.MavenFeedPackageVersions_Extended>> Maven_GetLatestPackageVersionsAsync(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.ExecuteTableAsync<Tables.MavenFeedPackageVersions_Extended>("Maven_GetLatestPackageVersions", ArgFactory.Maven_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        /// <summary>
        /// Returns one row from ExecuteRow. Id_Id and all five strings are forwarded, so the
        /// procedure decides which of them narrow the match.
        /// </summary>
        public Tables.MavenFeedPackageVersions_Extended Maven_GetPackageVersion(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRow<Tables.MavenFeedPackageVersions_Extended>("Maven_GetPackageVersion", ArgFactory.Maven_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        public Task<Tables.MavenFeedPackageVersions_Extended> Maven_GetPackageVersionAsync(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRowAsync<Tables.MavenFeedPackageVersions_Extended>("Maven_GetPackageVersion", ArgFactory.Maven_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        /// <summary>
        /// Value3 sits between Maven_Type and Maven_Name. Because all three are strings matched by
        /// position, swapping them compiles cleanly but fills the wrong parameters.
        /// </summary>
        public IEnumerable<Tables.MavenFeedPackageVersions_Extended> Maven_GetPackageVersions(int? Feed_Id, int? Name_Id, string Maven_Type, string Value3, string Maven_Name)
        {
            return this.EnumerateTable<Tables.MavenFeedPackageVersions_Extended>("Maven_GetPackageVersions", ArgFactory.Maven_GetPackageVersions(Feed_Id, Name_Id, Maven_Type, Value3, Maven_Name));
        }
        public Task<IList<Tables.MavenFeedPackageVersions_Extended>> Maven_GetPackageVersionsAsync(int? Feed_Id, int? Name_Id, string Maven_Type, string Value3, string Maven_Name)
        {
            return this.ExecuteTableAsync<Tables.MavenFeedPackageVersions_Extended>("Maven_GetPackageVersions", ArgFactory.Maven_GetPackageVersions(Feed_Id, Name_Id, Maven_Type, Value3, Maven_Name));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Takes the same three parameters as Maven_GetReleaseVersion, but all of them are
            /// Input, so nothing is read back.
            /// </summary>
            public static GenericDbParameter[] Maven_SetReleaseVersion(
                int? Feed_Id,
                int? PackageName_Id,
                string Release_Version)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@Release_Version", DbType.String, -1, ParameterDirection.Input, Release_Version),
                };
            }
            public static GenericDbParameter[] Maven_GetReleaseVersion(
                int? Feed_Id,
                int? PackageName_Id,
                string Release_Version = null)
            {
                // @Release_Version is the only InputOutput entry and must stay third.
                // Maven_GetReleaseVersionAsync reads it by index 2.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@Release_Version", DbType.String, -1, ParameterDirection.InputOutput, Release_Version),
                };
            }
            public static GenericDbParameter[] Maven_FindPackageVersionsByGroup(
                int? Feed_Id,
                string Search_Path)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Search_Path", DbType.String, -1, ParameterDirection.Input, Search_Path),
                };
            }
            public static GenericDbParameter[] Maven_GetLatestPackageVersions(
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
            public static GenericDbParameter[] Maven_GetPackageVersion(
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
            public static GenericDbParameter[] Maven_GetPackageVersions(
                int? Feed_Id,
                int? Name_Id,
                string Maven_Type,
                string Value3,
                string Maven_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Name_Id", DbType.Int32, -1, ParameterDirection.Input, Name_Id),
                    new GenericDbParameter("@Maven_Type", DbType.String, -1, ParameterDirection.Input, Maven_Type),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Maven_Name", DbType.String, -1, ParameterDirection.Input, Maven_Name),
                };
            }
        }
    }
}
