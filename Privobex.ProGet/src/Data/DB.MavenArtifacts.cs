using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Takes sixteen positional arguments that pass straight to the procedure. Neighbouring
    /// arguments of the same type can be swapped without a compile error: the GroupId, ArtifactId
    /// and Version strings, the four hash arrays, or FileName_Text and FileName_Text2. Keep the
    /// order exactly as declared.
    /// </summary>
    public static void MavenArtifacts_CreateOrUpdateArtifact(int? Feed_Id, string GroupId_Text, string ArtifactId_Text, string Version_Text, string File_Type, string FileName_Text, byte[] File_SHA1_Bytes, byte[] Sha256_Bytes, byte[] Sha512_Bytes, byte[] File_MD5_Bytes, long? File_Size, DateTime? Updated_Date, YNIndicator? Cached_Indicator, string FileName_Text2, byte[] Description_Text, string LatestVersion_Text)
        => Context.Default.MavenArtifacts_CreateOrUpdateArtifact(Feed_Id, GroupId_Text, ArtifactId_Text, Version_Text, File_Type, FileName_Text, File_SHA1_Bytes, Sha256_Bytes, Sha512_Bytes, File_MD5_Bytes, File_Size, Updated_Date, Cached_Indicator, FileName_Text2, Description_Text, LatestVersion_Text);

    public static Task MavenArtifacts_CreateOrUpdateArtifactAsync(int? Feed_Id, string GroupId_Text, string ArtifactId_Text, string Version_Text, string File_Type, string FileName_Text, byte[] File_SHA1_Bytes, byte[] Sha256_Bytes, byte[] Sha512_Bytes, byte[] File_MD5_Bytes, long? File_Size, DateTime? Updated_Date, YNIndicator? Cached_Indicator, string FileName_Text2, byte[] Description_Text, string LatestVersion_Text)
        => Context.Default.MavenArtifacts_CreateOrUpdateArtifactAsync(Feed_Id, GroupId_Text, ArtifactId_Text, Version_Text, File_Type, FileName_Text, File_SHA1_Bytes, Sha256_Bytes, Sha512_Bytes, File_MD5_Bytes, File_Size, Updated_Date, Cached_Indicator, FileName_Text2, Description_Text, LatestVersion_Text);

    /// <summary>
    /// Calls MavenArtifacts_DeleteAll with only the feed id. A null Feed_Id is forwarded rather
    /// than rejected.
    /// </summary>
    public static void MavenArtifacts_DeleteAll(int? Feed_Id)
        => Context.Default.MavenArtifacts_DeleteAll(Feed_Id);

    public static Task MavenArtifacts_DeleteAllAsync(int? Feed_Id)
        => Context.Default.MavenArtifacts_DeleteAllAsync(Feed_Id);

    /// <summary>
    /// The first four arguments identify the artifact version. Value4 and FileNameOverride default
    /// to null, and ToList copies the rows into a list.
    /// </summary>
    public static IList<Tables.MavenArtifactFiles_Extended> MavenArtifacts_GetArtifactFiles(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Value4 = null, string FileNameOverride = null)
        => Context.Default.MavenArtifacts_GetArtifactFiles(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Value4, FileNameOverride).ToList();

    public static Task<IList<Tables.MavenArtifactFiles_Extended>> MavenArtifacts_GetArtifactFilesAsync(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Value4 = null, string FileNameOverride = null)
        => Context.Default.MavenArtifacts_GetArtifactFilesAsync(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Value4, FileNameOverride);

    /// <summary>
    /// Lists versions for one group and artifact within a feed. The rows are
    /// MavenArtifacts_Versions, not an _Extended type.
    /// </summary>
    public static IList<Tables.MavenArtifacts_Versions> MavenArtifacts_GetArtifactVersions(int? Feed_Id, string Group_Id, string Artifact_Id)
        => Context.Default.MavenArtifacts_GetArtifactVersions(Feed_Id, Group_Id, Artifact_Id).ToList();

    public static Task<IList<Tables.MavenArtifacts_Versions>> MavenArtifacts_GetArtifactVersionsAsync(int? Feed_Id, string Group_Id, string Artifact_Id)
        => Context.Default.MavenArtifacts_GetArtifactVersionsAsync(Feed_Id, Group_Id, Artifact_Id);

    /// <summary>
    /// Group_Id and Artifact_Id default to null, so a call with only Feed_Id still sends both
    /// entries, each with a null value.
    /// </summary>
    public static IList<Tables.MavenArtifacts_Extended> MavenArtifacts_GetArtifacts(int? Feed_Id, string Group_Id = null, string Artifact_Id = null)
        => Context.Default.MavenArtifacts_GetArtifacts(Feed_Id, Group_Id, Artifact_Id).ToList();

    public static Task<IList<Tables.MavenArtifacts_Extended>> MavenArtifacts_GetArtifactsAsync(int? Feed_Id, string Group_Id = null, string Artifact_Id = null)
        => Context.Default.MavenArtifacts_GetArtifactsAsync(Feed_Id, Group_Id, Artifact_Id);

    public static void MavenArtifacts_IncrementDownloadCount(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Package_Type, string Value5)
        => Context.Default.MavenArtifacts_IncrementDownloadCount(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Package_Type, Value5);

    public static Task MavenArtifacts_IncrementDownloadCountAsync(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Package_Type, string Value5)
        => Context.Default.MavenArtifacts_IncrementDownloadCountAsync(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Package_Type, Value5);

    public static void MavenArtifacts_SetReleaseVersion(int? Feed_Id, string Group_Id, string Artifact_Id, string Value3)
        => Context.Default.MavenArtifacts_SetReleaseVersion(Feed_Id, Group_Id, Artifact_Id, Value3);

    public static Task MavenArtifacts_SetReleaseVersionAsync(int? Feed_Id, string Group_Id, string Artifact_Id, string Value3)
        => Context.Default.MavenArtifacts_SetReleaseVersionAsync(Feed_Id, Group_Id, Artifact_Id, Value3);

    partial class Context
    {
        /// <summary>
        /// Builds a fresh parameter array and runs the procedure. The procedure name string must
        /// match the builder it is paired with.
        /// </summary>
        public void MavenArtifacts_CreateOrUpdateArtifact(int? Feed_Id, string GroupId_Text, string ArtifactId_Text, string Version_Text, string File_Type, string FileName_Text, byte[] File_SHA1_Bytes, byte[] Sha256_Bytes, byte[] Sha512_Bytes, byte[] File_MD5_Bytes, long? File_Size, DateTime? Updated_Date, YNIndicator? Cached_Indicator, string FileName_Text2, byte[] Description_Text, string LatestVersion_Text)
        {
            this.ExecuteNonQuery("MavenArtifacts_CreateOrUpdateArtifact", ArgFactory.MavenArtifacts_CreateOrUpdateArtifact(Feed_Id, GroupId_Text, ArtifactId_Text, Version_Text, File_Type, FileName_Text, File_SHA1_Bytes, Sha256_Bytes, Sha512_Bytes, File_MD5_Bytes, File_Size, Updated_Date, Cached_Indicator, FileName_Text2, Description_Text, LatestVersion_Text));
        }
        public Task MavenArtifacts_CreateOrUpdateArtifactAsync(int? Feed_Id, string GroupId_Text, string ArtifactId_Text, string Version_Text, string File_Type, string FileName_Text, byte[] File_SHA1_Bytes, byte[] Sha256_Bytes, byte[] Sha512_Bytes, byte[] File_MD5_Bytes, long? File_Size, DateTime? Updated_Date, YNIndicator? Cached_Indicator, string FileName_Text2, byte[] Description_Text, string LatestVersion_Text)
        {
            return this.ExecuteNonQueryAsync("MavenArtifacts_CreateOrUpdateArtifact", ArgFactory.MavenArtifacts_CreateOrUpdateArtifact(Feed_Id, GroupId_Text, ArtifactId_Text, Version_Text, File_Type, FileName_Text, File_SHA1_Bytes, Sha256_Bytes, Sha512_Bytes, File_MD5_Bytes, File_Size, Updated_Date, Cached_Indicator, FileName_Text2, Description_Text, LatestVersion_Text));
        }
        public void MavenArtifacts_DeleteAll(int? Feed_Id)
        {
            this.ExecuteNonQuery("MavenArtifacts_DeleteAll", ArgFactory.MavenArtifacts_DeleteAll(Feed_Id));
        }
        public Task MavenArtifacts_DeleteAllAsync(int? Feed_Id)
        {
            return this.ExecuteNonQueryAsync("MavenArtifacts_DeleteAll", ArgFactory.MavenArtifacts_DeleteAll(Feed_Id));
        }
        /// <summary>
        /// NewLatest_Version travels with the delete itself, so the caller supplies it in the same
        /// call. Both this method and its async form take it as a required argument.
        /// </summary>
        public void MavenArtifacts_DeleteArtifact(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string File_Type, string NewLatest_Version)
        {
            this.ExecuteNonQuery("MavenArtifacts_DeleteArtifact", ArgFactory.MavenArtifacts_DeleteArtifact(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, File_Type, NewLatest_Version));
        }
        public Task MavenArtifacts_DeleteArtifactAsync(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string File_Type, string NewLatest_Version)
        {
            return this.ExecuteNonQueryAsync("MavenArtifacts_DeleteArtifact", ArgFactory.MavenArtifacts_DeleteArtifact(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, File_Type, NewLatest_Version));
        }
        /// <summary>
        /// Value4 and FileNameOverride are optional here and in the builder. Both defaults must
        /// stay null together.
        /// </summary>
        public IEnumerable<Tables.MavenArtifactFiles_Extended> MavenArtifacts_GetArtifactFiles(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Value4 = null, string FileNameOverride = null)
        {
            return this.EnumerateTable<Tables.MavenArtifactFiles_Extended>("MavenArtifacts_GetArtifactFiles", ArgFactory.MavenArtifacts_GetArtifactFiles(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Value4, FileNameOverride));
        }
        public Task<IList<Tables.MavenArtifactFiles_Extended>> MavenArtifacts_GetArtifactFilesAsync(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Value4 = null, string FileNameOverride = null)
        {
            return this.ExecuteTableAsync<Tables.MavenArtifactFiles_Extended>("MavenArtifacts_GetArtifactFiles", ArgFactory.MavenArtifacts_GetArtifactFiles(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Value4, FileNameOverride));
        }
        public IEnumerable<Tables.MavenArtifacts_Versions> MavenArtifacts_GetArtifactVersions(int? Feed_Id, string Group_Id, string Artifact_Id)
        {
            return this.EnumerateTable<Tables.MavenArtifacts_Versions>("MavenArtifacts_GetArtifactVersions", ArgFactory.MavenArtifacts_GetArtifactVersions(Feed_Id, Group_Id, Artifact_Id));
        }
        public Task<IList<Tables.MavenArtifacts_Versions>> MavenArtifacts_GetArtifactVersionsAsync(int? Feed_Id, string Group_Id, string Artifact_Id)
        {
            return this.ExecuteTableAsync<Tables.MavenArtifacts_Versions>("MavenArtifacts_GetArtifactVersions", ArgFactory.MavenArtifacts_GetArtifactVersions(Feed_Id, Group_Id, Artifact_Id));
        }
        public IEnumerable<Tables.MavenArtifacts_Extended> MavenArtifacts_GetArtifacts(int? Feed_Id, string Group_Id = null, string Artifact_Id = null)
        {
            return this.EnumerateTable<Tables.MavenArtifacts_Extended>("MavenArtifacts_GetArtifacts", ArgFactory.MavenArtifacts_GetArtifacts(Feed_Id, Group_Id, Artifact_Id));
        }
        public Task<IList<Tables.MavenArtifacts_Extended>> MavenArtifacts_GetArtifactsAsync(int? Feed_Id, string Group_Id = null, string Artifact_Id = null)
        {
            return this.ExecuteTableAsync<Tables.MavenArtifacts_Extended>("MavenArtifacts_GetArtifacts", ArgFactory.MavenArtifacts_GetArtifacts(Feed_Id, Group_Id, Artifact_Id));
        }
        /// <summary>
        /// Six arguments, five of them strings, are matched by position. Any reordering must be
        /// mirrored in ArgFactory.MavenArtifacts_IncrementDownloadCount.
        /// </summary>
        public void MavenArtifacts_IncrementDownloadCount(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Package_Type, string Value5)
        {
            this.ExecuteNonQuery("MavenArtifacts_IncrementDownloadCount", ArgFactory.MavenArtifacts_IncrementDownloadCount(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Package_Type, Value5));
        }
        public Task MavenArtifacts_IncrementDownloadCountAsync(int? Feed_Id, string Group_Id, string Artifact_Id, string MavenArtifact_Version, string Package_Type, string Value5)
        {
            return this.ExecuteNonQueryAsync("MavenArtifacts_IncrementDownloadCount", ArgFactory.MavenArtifacts_IncrementDownloadCount(Feed_Id, Group_Id, Artifact_Id, MavenArtifact_Version, Package_Type, Value5));
        }
        public void MavenArtifacts_SetReleaseVersion(int? Feed_Id, string Group_Id, string Artifact_Id, string Value3)
        {
            this.ExecuteNonQuery("MavenArtifacts_SetReleaseVersion", ArgFactory.MavenArtifacts_SetReleaseVersion(Feed_Id, Group_Id, Artifact_Id, Value3));
        }
        public Task MavenArtifacts_SetReleaseVersionAsync(int? Feed_Id, string Group_Id, string Artifact_Id, string Value3)
        {
            return this.ExecuteNonQueryAsync("MavenArtifacts_SetReleaseVersion", ArgFactory.MavenArtifacts_SetReleaseVersion(Feed_Id, Group_Id, Artifact_Id, Value3));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] MavenArtifacts_CreateOrUpdateArtifact(
                int? Feed_Id,
                string GroupId_Text,
                string ArtifactId_Text,
                string Version_Text,
                string File_Type,
                string FileName_Text,
                byte[] File_SHA1_Bytes,
                byte[] Sha256_Bytes,
                byte[] Sha512_Bytes,
                byte[] File_MD5_Bytes,
                long? File_Size,
                DateTime? Updated_Date,
                YNIndicator? Cached_Indicator,
                string FileName_Text2,
                byte[] Description_Text,
                string LatestVersion_Text)
            {
                // The names and order here form the contract with the procedure. The four hashes
                // go as DbType.Binary. File_Size goes as Int64, so sizes past Int32.MaxValue
                // (2,147,483,647 bytes) still fit. Description_Text goes as Binary, matching its
                // byte[] type. Cached_Indicator is sent as a fixed-length ANSI string.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@GroupId_Text", DbType.String, -1, ParameterDirection.Input, GroupId_Text),
                    new GenericDbParameter("@ArtifactId_Text", DbType.String, -1, ParameterDirection.Input, ArtifactId_Text),
                    new GenericDbParameter("@Version_Text", DbType.String, -1, ParameterDirection.Input, Version_Text),
                    new GenericDbParameter("@File_Type", DbType.String, -1, ParameterDirection.Input, File_Type),
                    new GenericDbParameter("@FileName_Text", DbType.String, -1, ParameterDirection.Input, FileName_Text),
                    new GenericDbParameter("@File_SHA1_Bytes", DbType.Binary, -1, ParameterDirection.Input, File_SHA1_Bytes),
                    new GenericDbParameter("@Sha256_Bytes", DbType.Binary, -1, ParameterDirection.Input, Sha256_Bytes),
                    new GenericDbParameter("@Sha512_Bytes", DbType.Binary, -1, ParameterDirection.Input, Sha512_Bytes),
                    new GenericDbParameter("@File_MD5_Bytes", DbType.Binary, -1, ParameterDirection.Input, File_MD5_Bytes),
                    new GenericDbParameter("@File_Size", DbType.Int64, -1, ParameterDirection.Input, File_Size),
                    new GenericDbParameter("@Updated_Date", DbType.DateTime, -1, ParameterDirection.Input, Updated_Date),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                    new GenericDbParameter("@FileName_Text2", DbType.String, -1, ParameterDirection.Input, FileName_Text2),
                    new GenericDbParameter("@Description_Text", DbType.Binary, -1, ParameterDirection.Input, Description_Text),
                    new GenericDbParameter("@LatestVersion_Text", DbType.String, -1, ParameterDirection.Input, LatestVersion_Text),
                };
            }
            public static GenericDbParameter[] MavenArtifacts_DeleteAll(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] MavenArtifacts_DeleteArtifact(
                int? Feed_Id,
                string Group_Id,
                string Artifact_Id,
                string MavenArtifact_Version,
                string File_Type,
                string NewLatest_Version)
            {
                // The builder has six Input entries in the same order as the method's arguments.
                // File_Type and NewLatest_Version are always sent, even when null.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Id", DbType.String, -1, ParameterDirection.Input, Group_Id),
                    new GenericDbParameter("@Artifact_Id", DbType.String, -1, ParameterDirection.Input, Artifact_Id),
                    new GenericDbParameter("@MavenArtifact_Version", DbType.String, -1, ParameterDirection.Input, MavenArtifact_Version),
                    new GenericDbParameter("@File_Type", DbType.String, -1, ParameterDirection.Input, File_Type),
                    new GenericDbParameter("@NewLatest_Version", DbType.String, -1, ParameterDirection.Input, NewLatest_Version),
                };
            }
            public static GenericDbParameter[] MavenArtifacts_GetArtifactFiles(
                int? Feed_Id,
                string Group_Id,
                string Artifact_Id,
                string MavenArtifact_Version,
                string Value4 = null,
                string FileNameOverride = null)
            {
                // Value4 and FileNameOverride are always placed in the array, so when the caller
                // omits them the procedure still gets both, with null values.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Id", DbType.String, -1, ParameterDirection.Input, Group_Id),
                    new GenericDbParameter("@Artifact_Id", DbType.String, -1, ParameterDirection.Input, Artifact_Id),
                    new GenericDbParameter("@MavenArtifact_Version", DbType.String, -1, ParameterDirection.Input, MavenArtifact_Version),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@FileNameOverride", DbType.String, -1, ParameterDirection.Input, FileNameOverride),
                };
            }
            public static GenericDbParameter[] MavenArtifacts_GetArtifactVersions(
                int? Feed_Id,
                string Group_Id,
                string Artifact_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Id", DbType.String, -1, ParameterDirection.Input, Group_Id),
                    new GenericDbParameter("@Artifact_Id", DbType.String, -1, ParameterDirection.Input, Artifact_Id),
                };
            }
            public static GenericDbParameter[] MavenArtifacts_GetArtifacts(
                int? Feed_Id,
                string Group_Id = null,
                string Artifact_Id = null)
            {
                // Both optional strings are always included, so a feed-only call sends @Group_Id
                // and @Artifact_Id with null values.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Id", DbType.String, -1, ParameterDirection.Input, Group_Id),
                    new GenericDbParameter("@Artifact_Id", DbType.String, -1, ParameterDirection.Input, Artifact_Id),
                };
            }
            public static GenericDbParameter[] MavenArtifacts_IncrementDownloadCount(
                int? Feed_Id,
                string Group_Id,
                string Artifact_Id,
                string MavenArtifact_Version,
                string Package_Type,
                string Value5)
            {
                // The order must line up with the six arguments taken by
                // MavenArtifacts_IncrementDownloadCount.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Id", DbType.String, -1, ParameterDirection.Input, Group_Id),
                    new GenericDbParameter("@Artifact_Id", DbType.String, -1, ParameterDirection.Input, Artifact_Id),
                    new GenericDbParameter("@MavenArtifact_Version", DbType.String, -1, ParameterDirection.Input, MavenArtifact_Version),
                    new GenericDbParameter("@Package_Type", DbType.String, -1, ParameterDirection.Input, Package_Type),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                };
            }
            public static GenericDbParameter[] MavenArtifacts_SetReleaseVersion(
                int? Feed_Id,
                string Group_Id,
                string Artifact_Id,
                string Value3)
            {
                // Four Input entries. @Value3 carries the release value passed to
                // MavenArtifacts_SetReleaseVersion.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Id", DbType.String, -1, ParameterDirection.Input, Group_Id),
                    new GenericDbParameter("@Artifact_Id", DbType.String, -1, ParameterDirection.Input, Artifact_Id),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                };
            }
        }
    }
}
