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
        /// These C# arguments are camelCase while ArgFactory uses Feed_Id-style names. They are
        /// passed by position, so this order must keep matching ArgFactory's signature.
        /// </summary>
        public void Universal_CreateOrUpdatePackageVersion(int? feedId, int? packageVersionId, YNIndicator? virtualIndicator, DateTime? constructedDate)
        {
            this.ExecuteNonQuery("Universal_CreateOrUpdatePackageVersion", ArgFactory.Universal_CreateOrUpdatePackageVersion(feedId, packageVersionId, virtualIndicator, constructedDate));
        }
        public Task Universal_CreateOrUpdatePackageVersionAsync(int? feedId, int? packageVersionId, YNIndicator? virtualIndicator, DateTime? constructedDate)
        {
            return this.ExecuteNonQueryAsync("Universal_CreateOrUpdatePackageVersion", ArgFactory.Universal_CreateOrUpdatePackageVersion(feedId, packageVersionId, virtualIndicator, constructedDate));
        }
        /// <summary>
        /// StableOnly_Indicator and SearchTerm_Text default to null. All three parameters are
        /// always in the array, with null sent as the value.
        /// </summary>
        public IEnumerable<Tables.UniversalFeedPackageVersions_Extended> Universal_GetLatestPackageVersions(int? Feed_Id, YNIndicator? StableOnly_Indicator = null, string SearchTerm_Text = null)
        {
            return this.EnumerateTable<Tables.UniversalFeedPackageVersions_Extended>("Universal_GetLatestPackageVersions", ArgFactory.Universal_GetLatestPackageVersions(Feed_Id, StableOnly_Indicator, SearchTerm_Text));
        }
        public Task<IList<Tables.UniversalFeedPackageVersions_Extended>> Universal_GetLatestPackageVersionsAsync(int? Feed_Id, YNIndicator? StableOnly_Indicator = null, string SearchTerm_Text = null)
        {
            return this.ExecuteTableAsync<Tables.UniversalFeedPackageVersions_Extended>("Universal_GetLatestPackageVersions", ArgFactory.Universal_GetLatestPackageVersions(Feed_Id, StableOnly_Indicator, SearchTerm_Text));
        }
        public int? Universal_GetPackageCount(int? Feed_Id, YNIndicator? IncludeVersions_Indicator, int? Package_Count = null)
        {
            return this.ExecuteScalar<int?>("Universal_GetPackageCount", ArgFactory.Universal_GetPackageCount(Feed_Id, IncludeVersions_Indicator, Package_Count), 2);
        }
        public Task<int?> Universal_GetPackageCountAsync(int? Feed_Id, YNIndicator? IncludeVersions_Indicator, int? Package_Count = null)
        {
            return this.ExecuteScalarAsync<int?>("Universal_GetPackageCount", ArgFactory.Universal_GetPackageCount(Feed_Id, IncludeVersions_Indicator, Package_Count), 2);
        }
        /// <summary>
        /// Returns one row. Besides Feed_Id and PackageVersion_Id, five optional name fields
        /// default to null and are always sent, so the array always holds seven entries.
        /// </summary>
        public Tables.UniversalFeedPackageVersions_Extended Universal_GetPackageVersion(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
        {
            return this.ExecuteRow<Tables.UniversalFeedPackageVersions_Extended>("Universal_GetPackageVersion", ArgFactory.Universal_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
        }
        public Task<Tables.UniversalFeedPackageVersions_Extended> Universal_GetPackageVersionAsync(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
        {
            return this.ExecuteRowAsync<Tables.UniversalFeedPackageVersions_Extended>("Universal_GetPackageVersion", ArgFactory.Universal_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
        }
        /// <summary>
        /// Group_Name and Package_Name have no default and must be given, even if null. Only
        /// Version_Text is optional.
        /// </summary>
        public IEnumerable<Tables.UniversalFeedPackageVersions_Extended> Universal_GetPackageVersions(int? Feed_Id, string Group_Name, string Package_Name, string Version_Text = null)
        {
            return this.EnumerateTable<Tables.UniversalFeedPackageVersions_Extended>("Universal_GetPackageVersions", ArgFactory.Universal_GetPackageVersions(Feed_Id, Group_Name, Package_Name, Version_Text));
        }
        public Task<IList<Tables.UniversalFeedPackageVersions_Extended>> Universal_GetPackageVersionsAsync(int? Feed_Id, string Group_Name, string Package_Name, string Version_Text = null)
        {
            return this.ExecuteTableAsync<Tables.UniversalFeedPackageVersions_Extended>("Universal_GetPackageVersions", ArgFactory.Universal_GetPackageVersions(Feed_Id, Group_Name, Package_Name, Version_Text));
        }
        public int? Universal_ImportPackageVersion(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, YNIndicator? Virtual_Indicator, DateTime? Constructed_Date, int? PackageName_Id = null)
        {
            return this.ExecuteScalar<int?>("Universal_ImportPackageVersion", ArgFactory.Universal_ImportPackageVersion(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Virtual_Indicator, Constructed_Date, PackageName_Id), 19);
        }
        /// <summary>
        /// Must keep the same index as the sync form above, since both read from the same array.
        /// </summary>
        public Task<int?> Universal_ImportPackageVersionAsync(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, YNIndicator? Virtual_Indicator, DateTime? Constructed_Date, int? PackageName_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Universal_ImportPackageVersion", ArgFactory.Universal_ImportPackageVersion(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Virtual_Indicator, Constructed_Date, PackageName_Id), 19);
        }
        /// <summary>
        /// Constructed_Date goes out as DbType.DateTime, and a null is passed through as the value.
        /// </summary>
        public void Universal_SetConstructed(int? Feed_Id, int? PackageVersion_Id, DateTime? Constructed_Date)
        {
            this.ExecuteNonQuery("Universal_SetConstructed", ArgFactory.Universal_SetConstructed(Feed_Id, PackageVersion_Id, Constructed_Date));
        }
        public Task Universal_SetConstructedAsync(int? Feed_Id, int? PackageVersion_Id, DateTime? Constructed_Date)
        {
            return this.ExecuteNonQueryAsync("Universal_SetConstructed", ArgFactory.Universal_SetConstructed(Feed_Id, PackageVersion_Id, Constructed_Date));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// The "@" names here are what is sent with the call. They differ in form from the
            /// camelCase arguments of the public method that supplies them.
            /// </summary>
            public static GenericDbParameter[] Universal_CreateOrUpdatePackageVersion(
                int? Feed_Id,
                int? PackageVersion_Id,
                YNIndicator? Virtual_Indicator,
                DateTime? Constructed_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@Virtual_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Virtual_Indicator),
                    new GenericDbParameter("@Constructed_Date", DbType.DateTime, -1, ParameterDirection.Input, Constructed_Date),
                };
            }
            /// <summary>
            /// Indicators such as StableOnly_Indicator go out as DbType.AnsiStringFixedLength, i.e.
            /// as fixed-length ANSI text rather than a number.
            /// </summary>
            public static GenericDbParameter[] Universal_GetLatestPackageVersions(
                int? Feed_Id,
                YNIndicator? StableOnly_Indicator = null,
                string SearchTerm_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@StableOnly_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, StableOnly_Indicator),
                    new GenericDbParameter("@SearchTerm_Text", DbType.String, -1, ParameterDirection.Input, SearchTerm_Text),
                };
            }
            public static GenericDbParameter[] Universal_GetPackageCount(
                int? Feed_Id,
                YNIndicator? IncludeVersions_Indicator,
                int? Package_Count = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@IncludeVersions_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeVersions_Indicator),
                    new GenericDbParameter("@Package_Count", DbType.Int32, -1, ParameterDirection.InputOutput, Package_Count),
                };
            }
            /// <summary>
            /// The five string fields are all DbType.String and are sent even when null.
            /// </summary>
            public static GenericDbParameter[] Universal_GetPackageVersion(
                int? Feed_Id,
                int? PackageVersion_Id,
                string PackageType_Name = null,
                string PackageGroup_Name = null,
                string Package_Name = null,
                string Package_Version = null,
                string Qualifier_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                };
            }
            public static GenericDbParameter[] Universal_GetPackageVersions(
                int? Feed_Id,
                string Group_Name,
                string Package_Name,
                string Version_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Version_Text", DbType.String, -1, ParameterDirection.Input, Version_Text),
                };
            }
            /// <summary>
            /// Entry order matches the argument order. Package_Size and Download_Count are long and
            /// go as Int64. Manifest_Bytes is a VarBinaryInput while the four hashes are plain byte
            /// arrays, yet all five go as DbType.Binary.
            /// </summary>
            public static GenericDbParameter[] Universal_ImportPackageVersion(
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
                YNIndicator? Listed_Indicator,
                VarBinaryInput Manifest_Bytes,
                byte[] Hash_MD5_Bytes,
                byte[] Hash_SHA1_Bytes,
                byte[] Hash_SHA256_Bytes,
                byte[] Hash_SHA512_Bytes,
                YNIndicator? Virtual_Indicator,
                DateTime? Constructed_Date,
                int? PackageName_Id = null)
            {
                // @PackageName_Id must remain the last entry, at index 19, because both callers
                // hard-code that position.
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
                    new GenericDbParameter("@Listed_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Listed_Indicator),
                    new GenericDbParameter("@Manifest_Bytes", DbType.Binary, -1, ParameterDirection.Input, Manifest_Bytes),
                    new GenericDbParameter("@Hash_MD5_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_MD5_Bytes),
                    new GenericDbParameter("@Hash_SHA1_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA1_Bytes),
                    new GenericDbParameter("@Hash_SHA256_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA256_Bytes),
                    new GenericDbParameter("@Hash_SHA512_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA512_Bytes),
                    new GenericDbParameter("@Virtual_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Virtual_Indicator),
                    new GenericDbParameter("@Constructed_Date", DbType.DateTime, -1, ParameterDirection.Input, Constructed_Date),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageName_Id),
                };
            }
            /// <summary>
            /// All three entries are Input only, so the call returns nothing.
            /// </summary>
            public static GenericDbParameter[] Universal_SetConstructed(
                int? Feed_Id,
                int? PackageVersion_Id,
                DateTime? Constructed_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@Constructed_Date", DbType.DateTime, -1, ParameterDirection.Input, Constructed_Date),
                };
            }
        }
    }
}
