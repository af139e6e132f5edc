using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// ToList reads the whole result, so the sync caller gets an IList like the async overload.
    /// </summary>
    public static IList<Tables.CondaFeedPackageVersions_Extended> Conda_GetLatestPackages(int? Feed_Id)
        => Context.Default.Conda_GetLatestPackages(Feed_Id).ToList();

    public static Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetLatestPackagesAsync(int? Feed_Id)
        => Context.Default.Conda_GetLatestPackagesAsync(Feed_Id);

    /// <summary>
    /// feedId is required. Package_Name and Conda_Version default to null and are then sent as
    /// nulls.
    /// </summary>
    public static IList<Tables.CondaFeedPackageVersions_Extended> Conda_GetPackages(int? feedId, string Package_Name = null, string Conda_Version = null)
        => Context.Default.Conda_GetPackages(feedId, Package_Name, Conda_Version).ToList();

    public static Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetPackagesAsync(int? feedId, string Package_Name = null, string Conda_Version = null)
        => Context.Default.Conda_GetPackagesAsync(feedId, Package_Name, Conda_Version);

    public static int? Conda_ImportPackageVersion(int? feedId, string packageType, string packageGroup, string packageName, string packageVersion, string qualifierText, DateTime? publishDate, long? packageSize, long? downloadCount, DateTime? lastDownloadDate, YNIndicator? @cached, byte[] metadata, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, int? buildNumber, byte[] iconHash, int? iconSize)
        => Context.Default.Conda_ImportPackageVersion(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize);

    public static Task<int?> Conda_ImportPackageVersionAsync(int? feedId, string packageType, string packageGroup, string packageName, string packageVersion, string qualifierText, DateTime? publishDate, long? packageSize, long? downloadCount, DateTime? lastDownloadDate, YNIndicator? @cached, byte[] metadata, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, int? buildNumber, byte[] iconHash, int? iconSize)
        => Context.Default.Conda_ImportPackageVersionAsync(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize);

    partial class Context
    {
        /// <summary>
        /// All five arguments default to null. feedId, packageVersionId, buildNumber and iconSize
        /// are all int?, so only their order tells them apart.
        /// </summary>
        public void Conda_CreateOrUpdatePackageVersion(int? feedId = null, int? packageVersionId = null, int? buildNumber = null, byte[] iconHash = null, int? iconSize = null)
        {
            this.ExecuteNonQuery("Conda_CreateOrUpdatePackageVersion", ArgFactory.Conda_CreateOrUpdatePackageVersion(feedId, packageVersionId, buildNumber, iconHash, iconSize));
        }
        public Task Conda_CreateOrUpdatePackageVersionAsync(int? feedId = null, int? packageVersionId = null, int? buildNumber = null, byte[] iconHash = null, int? iconSize = null)
        {
            return this.ExecuteNonQueryAsync("Conda_CreateOrUpdatePackageVersion", ArgFactory.Conda_CreateOrUpdatePackageVersion(feedId, packageVersionId, buildNumber, iconHash, iconSize));
        }
        /// <summary>
        /// StableOnly is a YNIndicator rather than a bool and is sent as a fixed-length ANSI
        /// string.
        /// </summary>
        public IEnumerable<Tables.CondaFeedPackageVersions_Extended> Conda_GetLatestPackageVersions(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.EnumerateTable<Tables.CondaFeedPackageVersions_Extended>("Conda_GetLatestPackageVersions", ArgFactory.Conda_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        public Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetLatestPackageVersionsAsync(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.ExecuteTableAsync<Tables.CondaFeedPackageVersions_Extended>("Conda_GetLatestPackageVersions", ArgFactory.Conda_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        public IEnumerable<Tables.CondaFeedPackageVersions_Extended> Conda_GetLatestPackages(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.CondaFeedPackageVersions_Extended>("Conda_GetLatestPackages", ArgFactory.Conda_GetLatestPackages(Feed_Id));
        }
        public Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetLatestPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.CondaFeedPackageVersions_Extended>("Conda_GetLatestPackages", ArgFactory.Conda_GetLatestPackages(Feed_Id));
        }
        /// <summary>
        /// All seven values are sent on every call, nulls included. Id_Id and the Type, Group,
        /// Name_Name, Version and Qualifier values travel together.
        /// </summary>
        public Tables.CondaFeedPackageVersions_Extended Conda_GetPackageVersion(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRow<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackageVersion", ArgFactory.Conda_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        public Task<Tables.CondaFeedPackageVersions_Extended> Conda_GetPackageVersionAsync(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRowAsync<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackageVersion", ArgFactory.Conda_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        public IEnumerable<Tables.CondaFeedPackageVersions_Extended> Conda_GetPackages(int? feedId, string Package_Name = null, string Conda_Version = null)
        {
            return this.EnumerateTable<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackages", ArgFactory.Conda_GetPackages(feedId, Package_Name, Conda_Version));
        }
        public Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetPackagesAsync(int? feedId, string Package_Name = null, string Conda_Version = null)
        {
            return this.ExecuteTableAsync<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackages", ArgFactory.Conda_GetPackages(feedId, Package_Name, Conda_Version));
        }
        /// <summary>
        /// The arguments bind by position: metadata becomes Manifest_Bytes, qualifierText becomes
        /// Qualifier_Text, and cached becomes Cached_Indicator. Neighbours share types: md5Hash,
        /// sha1Hash and sha256Hash are byte[]; packageSize and downloadCount are long?; publishDate
        /// and lastDownloadDate are DateTime?. A reorder therefore swaps values without a compile
        /// error.
        /// </summary>
        public int? Conda_ImportPackageVersion(int? feedId, string packageType, string packageGroup, string packageName, string packageVersion, string qualifierText, DateTime? publishDate, long? packageSize, long? downloadCount, DateTime? lastDownloadDate, YNIndicator? @cached, byte[] metadata, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, int? buildNumber, byte[] iconHash, int? iconSize)
        {
            // The 18 is the zero-based position of @PackageVersion_Id, the nineteenth and last
            // parameter. The int? result is read from it. Inserting a parameter before it means
            // raising this number in both the sync and async methods.
            return this.ExecuteScalar<int?>("Conda_ImportPackageVersion", ArgFactory.Conda_ImportPackageVersion(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize), 18);
        }
        public Task<int?> Conda_ImportPackageVersionAsync(int? feedId, string packageType, string packageGroup, string packageName, string packageVersion, string qualifierText, DateTime? publishDate, long? packageSize, long? downloadCount, DateTime? lastDownloadDate, YNIndicator? @cached, byte[] metadata, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, int? buildNumber, byte[] iconHash, int? iconSize)
        {
            // This uses the same index 18 as the sync method, and the two must change together.
            return this.ExecuteScalarAsync<int?>("Conda_ImportPackageVersion", ArgFactory.Conda_ImportPackageVersion(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize), 18);
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Conda_CreateOrUpdatePackageVersion(
                int? Feed_Id = null,
                int? PackageVersion_Id = null,
                int? Build_Number = null,
                byte[] Icon_Hash = null,
                int? Icon_Size = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@Build_Number", DbType.Int32, -1, ParameterDirection.Input, Build_Number),
                    new GenericDbParameter("@Icon_Hash", DbType.Binary, -1, ParameterDirection.Input, Icon_Hash),
                    new GenericDbParameter("@Icon_Size", DbType.Int32, -1, ParameterDirection.Input, Icon_Size),
                };
            }
            public static GenericDbParameter[] Conda_GetLatestPackageVersions(
                int? Feed_Id,
                YNIndicator? StableOnly,
                string SearchTerm)
            {
                // @StableOnly goes as AnsiStringFixedLength, the same encoding used for
                // @Cached_Indicator.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@StableOnly", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, StableOnly),
                    new GenericDbParameter("@SearchTerm", DbType.String, -1, ParameterDirection.Input, SearchTerm),
                };
            }
            public static GenericDbParameter[] Conda_GetLatestPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Conda_GetPackageVersion(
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
            public static GenericDbParameter[] Conda_GetPackages(
                int? Feed_Id,
                string Package_Name = null,
                string Conda_Version = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Conda_Version", DbType.String, -1, ParameterDirection.Input, Conda_Version),
                };
            }
            /// <summary>
            /// There are nineteen parameters, but the Context passes eighteen. PackageVersion_Id
            /// therefore always enters as its default null and only carries the id back out.
            /// </summary>
            public static GenericDbParameter[] Conda_ImportPackageVersion(
                int? Feed_Id,
                string PackageType_Name,
                string PackageGroup_Name,
                string Package_Name,
                string Package_Version,
                string Qualifier_Text,
                DateTime? Published_Date,
                long? Package_Size,
                long? Download_Count,
                DateTime? LastDownloaded_Date,
                YNIndicator? Cached_Indicator,
                byte[] Manifest_Bytes,
                byte[] Hash_MD5_Bytes,
                byte[] Hash_SHA1_Bytes,
                byte[] Hash_SHA256_Bytes,
                int? Build_Number,
                byte[] IconHash_Bytes,
                int? Icon_Size,
                int? PackageVersion_Id = null)
            {
                // The order here fixes the index 18 used by the callers. @PackageVersion_Id must
                // stay last unless that index moves with it.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                    new GenericDbParameter("@Published_Date", DbType.DateTime, -1, ParameterDirection.Input, Published_Date),
                    new GenericDbParameter("@Package_Size", DbType.Int64, -1, ParameterDirection.Input, Package_Size),
                    new GenericDbParameter("@Download_Count", DbType.Int64, -1, ParameterDirection.Input, Download_Count),
                    new GenericDbParameter("@LastDownloaded_Date", DbType.DateTime, -1, ParameterDirection.Input, LastDownloaded_Date),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                    new GenericDbParameter("@Manifest_Bytes", DbType.Binary, -1, ParameterDirection.Input, Manifest_Bytes),
                    new GenericDbParameter("@Hash_MD5_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_MD5_Bytes),
                    new GenericDbParameter("@Hash_SHA1_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA1_Bytes),
                    new GenericDbParameter("@Hash_SHA256_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA256_Bytes),
                    new GenericDbParameter("@Build_Number", DbType.Int32, -1, ParameterDirection.Input, Build_Number),
                    new GenericDbParameter("@IconHash_Bytes", DbType.Binary, -1, ParameterDirection.Input, IconHash_Bytes),
                    new GenericDbParameter("@Icon_Size", DbType.Int32, -1, ParameterDirection.Input, Icon_Size),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageVersion_Id),
                };
            }
        }
    }
}
