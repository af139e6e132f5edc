using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static IList<Tables.CondaFeedPackageVersions_Extended> Conda_GetLatestPackages(int? Feed_Id)
        => Context.Default.Conda_GetLatestPackages(Feed_Id).ToList();

    public static Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetLatestPackagesAsync(int? Feed_Id)
        => Context.Default.Conda_GetLatestPackagesAsync(Feed_Id);

    public static IList<Tables.CondaFeedPackageVersions_Extended> Conda_GetPackages(int? feedId, string Value1 = null, string Conda_Version = null)
        => Context.Default.Conda_GetPackages(feedId, Value1, Conda_Version).ToList();

    public static Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetPackagesAsync(int? feedId, string Value1 = null, string Conda_Version = null)
        => Context.Default.Conda_GetPackagesAsync(feedId, Value1, Conda_Version);

    public static int? Conda_ImportPackageVersion(int? feedId = null, string packageType = null, string packageGroup = null, string packageName = null, string packageVersion = null, string qualifierText = null, DateTime? publishDate = null, string packageSize = null, int? downloadCount = null, DateTime? lastDownloadDate = null, string @cached = null, string metadata = null, string md5Hash = null, string sha1Hash = null, string sha256Hash = null, int? buildNumber = null, string iconHash = null, string iconSize = null, int? Conda_Id = null)
        => Context.Default.Conda_ImportPackageVersion(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize, Conda_Id);

    public static Task<int?> Conda_ImportPackageVersionAsync(int? feedId = null, string packageType = null, string packageGroup = null, string packageName = null, string packageVersion = null, string qualifierText = null, DateTime? publishDate = null, string packageSize = null, int? downloadCount = null, DateTime? lastDownloadDate = null, string @cached = null, string metadata = null, string md5Hash = null, string sha1Hash = null, string sha256Hash = null, int? buildNumber = null, string iconHash = null, string iconSize = null, int? Conda_Id = null)
        => Context.Default.Conda_ImportPackageVersionAsync(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize, Conda_Id);

    partial class Context
    {
        public void Conda_CreateOrUpdatePackageVersion(int? feedId = null, int? packageVersionId = null, int? buildNumber = null, byte[] iconHash = null, int? iconSize = null)
        {
            this.ExecuteNonQuery("Conda_CreateOrUpdatePackageVersion", ArgFactory.Conda_CreateOrUpdatePackageVersion(feedId, packageVersionId, buildNumber, iconHash, iconSize));
        }
        public Task Conda_CreateOrUpdatePackageVersionAsync(int? feedId = null, int? packageVersionId = null, int? buildNumber = null, byte[] iconHash = null, int? iconSize = null)
        {
            return this.ExecuteNonQueryAsync("Conda_CreateOrUpdatePackageVersion", ArgFactory.Conda_CreateOrUpdatePackageVersion(feedId, packageVersionId, buildNumber, iconHash, iconSize));
        }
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
        public Tables.CondaFeedPackageVersions_Extended Conda_GetPackageVersion(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRow<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackageVersion", ArgFactory.Conda_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        public Task<Tables.CondaFeedPackageVersions_Extended> Conda_GetPackageVersionAsync(int? Feed_Id, int? Id_Id, string Type, string Group, string Name_Name, string Version, string Qualifier)
        {
            return this.ExecuteRowAsync<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackageVersion", ArgFactory.Conda_GetPackageVersion(Feed_Id, Id_Id, Type, Group, Name_Name, Version, Qualifier));
        }
        public IEnumerable<Tables.CondaFeedPackageVersions_Extended> Conda_GetPackages(int? feedId, string Value1 = null, string Conda_Version = null)
        {
            return this.EnumerateTable<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackages", ArgFactory.Conda_GetPackages(feedId, Value1, Conda_Version));
        }
        public Task<IList<Tables.CondaFeedPackageVersions_Extended>> Conda_GetPackagesAsync(int? feedId, string Value1 = null, string Conda_Version = null)
        {
            return this.ExecuteTableAsync<Tables.CondaFeedPackageVersions_Extended>("Conda_GetPackages", ArgFactory.Conda_GetPackages(feedId, Value1, Conda_Version));
        }
        public int? Conda_ImportPackageVersion(int? feedId = null, string packageType = null, string packageGroup = null, string packageName = null, string packageVersion = null, string qualifierText = null, DateTime? publishDate = null, string packageSize = null, int? downloadCount = null, DateTime? lastDownloadDate = null, string @cached = null, string metadata = null, string md5Hash = null, string sha1Hash = null, string sha256Hash = null, int? buildNumber = null, string iconHash = null, string iconSize = null, int? Conda_Id = null)
        {
            return this.ExecuteScalar<int?>("Conda_ImportPackageVersion", ArgFactory.Conda_ImportPackageVersion(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize, Conda_Id), 18);
        }
        public Task<int?> Conda_ImportPackageVersionAsync(int? feedId = null, string packageType = null, string packageGroup = null, string packageName = null, string packageVersion = null, string qualifierText = null, DateTime? publishDate = null, string packageSize = null, int? downloadCount = null, DateTime? lastDownloadDate = null, string @cached = null, string metadata = null, string md5Hash = null, string sha1Hash = null, string sha256Hash = null, int? buildNumber = null, string iconHash = null, string iconSize = null, int? Conda_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Conda_ImportPackageVersion", ArgFactory.Conda_ImportPackageVersion(feedId, packageType, packageGroup, packageName, packageVersion, qualifierText, publishDate, packageSize, downloadCount, lastDownloadDate, @cached, metadata, md5Hash, sha1Hash, sha256Hash, buildNumber, iconHash, iconSize, Conda_Id), 18);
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
                string Value1 = null,
                string Conda_Version = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Conda_Version", DbType.String, -1, ParameterDirection.Input, Conda_Version),
                };
            }
            public static GenericDbParameter[] Conda_ImportPackageVersion(
                int? Feed_Id = null,
                string Package_Type = null,
                string PackageGroup = null,
                string Package_Name = null,
                string Package_Version = null,
                string Qualifier_Text = null,
                DateTime? Publish_Date = null,
                string Package_Size = null,
                int? Download_Count = null,
                DateTime? LastDownload_Date = null,
                string @cached = null,
                string Metadata = null,
                string Md5_Hash = null,
                string Sha1_Hash = null,
                string Sha256_Hash = null,
                int? Build_Number = null,
                string Icon_Hash = null,
                string Icon_Size = null,
                int? Conda_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Type", DbType.String, -1, ParameterDirection.Input, Package_Type),
                    new GenericDbParameter("@PackageGroup", DbType.String, -1, ParameterDirection.Input, PackageGroup),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                    new GenericDbParameter("@Publish_Date", DbType.DateTime, -1, ParameterDirection.Input, Publish_Date),
                    new GenericDbParameter("@Package_Size", DbType.String, -1, ParameterDirection.Input, Package_Size),
                    new GenericDbParameter("@Download_Count", DbType.Int32, -1, ParameterDirection.Input, Download_Count),
                    new GenericDbParameter("@LastDownload_Date", DbType.DateTime, -1, ParameterDirection.Input, LastDownload_Date),
                    new GenericDbParameter("@@cached", DbType.String, -1, ParameterDirection.Input, @cached),
                    new GenericDbParameter("@Metadata", DbType.String, -1, ParameterDirection.Input, Metadata),
                    new GenericDbParameter("@Md5_Hash", DbType.String, -1, ParameterDirection.Input, Md5_Hash),
                    new GenericDbParameter("@Sha1_Hash", DbType.String, -1, ParameterDirection.Input, Sha1_Hash),
                    new GenericDbParameter("@Sha256_Hash", DbType.String, -1, ParameterDirection.Input, Sha256_Hash),
                    new GenericDbParameter("@Build_Number", DbType.Int32, -1, ParameterDirection.Input, Build_Number),
                    new GenericDbParameter("@Icon_Hash", DbType.String, -1, ParameterDirection.Input, Icon_Hash),
                    new GenericDbParameter("@Icon_Size", DbType.String, -1, ParameterDirection.Input, Icon_Size),
                    new GenericDbParameter("@Conda_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Conda_Id),
                };
            }
        }
    }
}
