using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static int? Assets_CreateOrUpdateItem(int? feedId, string Value1 = null, int? parentId = null, string path = null, long? size = null, string contentType = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, DateTime? modified = null, DateTime? created = null, YNIndicator? deleted = null, int? id = null, DateTime? LastUpdated_Date = null, string CacheConfigurationXML_Text = null, string ContentType_Text = null, string fullName = null, string parent_AssetItemId = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string isDirectory = null, int? AssetItemId = null, string CacheConfiguration_XML = null, int? Asset_Id = null)
        => Context.Default.Assets_CreateOrUpdateItem(feedId, Value1, parentId, path, size, contentType, md5Hash, sha1Hash, sha256Hash, sha512Hash, modified, created, deleted, id, LastUpdated_Date, CacheConfigurationXML_Text, ContentType_Text, fullName, parent_AssetItemId, md5, sha1, sha256, sha512, isDirectory, AssetItemId, CacheConfiguration_XML, Asset_Id);

    public static Task<int?> Assets_CreateOrUpdateItemAsync(int? feedId, string Value1 = null, int? parentId = null, string path = null, long? size = null, string contentType = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, DateTime? modified = null, DateTime? created = null, YNIndicator? deleted = null, int? id = null, DateTime? LastUpdated_Date = null, string CacheConfigurationXML_Text = null, string ContentType_Text = null, string fullName = null, string parent_AssetItemId = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string isDirectory = null, int? AssetItemId = null, string CacheConfiguration_XML = null, int? Asset_Id = null)
        => Context.Default.Assets_CreateOrUpdateItemAsync(feedId, Value1, parentId, path, size, contentType, md5Hash, sha1Hash, sha256Hash, sha512Hash, modified, created, deleted, id, LastUpdated_Date, CacheConfigurationXML_Text, ContentType_Text, fullName, parent_AssetItemId, md5, sha1, sha256, sha512, isDirectory, AssetItemId, CacheConfiguration_XML, Asset_Id);

    public static void Assets_CreateOrUpdateUserMetadataEntry(int? assetItemId = null, string keyName = null, string valueText = null, YNIndicator? includeInResponseHeader_Boolean = null, YNIndicator? overwriteIfExists_Boolean = null)
        => Context.Default.Assets_CreateOrUpdateUserMetadataEntry(assetItemId, keyName, valueText, includeInResponseHeader_Boolean, overwriteIfExists_Boolean);

    public static Task Assets_CreateOrUpdateUserMetadataEntryAsync(int? assetItemId = null, string keyName = null, string valueText = null, YNIndicator? includeInResponseHeader_Boolean = null, YNIndicator? overwriteIfExists_Boolean = null)
        => Context.Default.Assets_CreateOrUpdateUserMetadataEntryAsync(assetItemId, keyName, valueText, includeInResponseHeader_Boolean, overwriteIfExists_Boolean);

    /// <summary>
    /// The versioning flag comes from the caller and is sent as given. Nothing here reads it from
    /// the feed.
    /// </summary>
    public static void Assets_DeleteItem(int? AssetItem_Id, YNIndicator? VersioningEnabled)
        => Context.Default.Assets_DeleteItem(AssetItem_Id, VersioningEnabled);

    public static Task Assets_DeleteItemAsync(int? AssetItem_Id, YNIndicator? VersioningEnabled)
        => Context.Default.Assets_DeleteItemAsync(AssetItem_Id, VersioningEnabled);

    public static void Assets_DeleteUserMetadataEntry(int? AssetItem_Id, string Key_Name)
        => Context.Default.Assets_DeleteUserMetadataEntry(AssetItem_Id, Key_Name);

    public static Task Assets_DeleteUserMetadataEntryAsync(int? AssetItem_Id, string Key_Name)
        => Context.Default.Assets_DeleteUserMetadataEntryAsync(AssetItem_Id, Key_Name);

    public static IList<Tables.AssetDirectories> Assets_GetAssetDirectories()
        => Context.Default.Assets_GetAssetDirectories().ToList();

    public static Task<IList<Tables.AssetDirectories>> Assets_GetAssetDirectoriesAsync()
        => Context.Default.Assets_GetAssetDirectoriesAsync();

    /// <summary>
    /// Returns the item as an XML data set (see AssetFeed.GetAssetItemFromXml). The item is looked
    /// up by id, or by feed and path when no id is given.
    /// </summary>
    public static string Assets_GetItem(int? assetItemId, string ItemPath = null, int? FeedId = null)
        => Context.Default.Assets_GetItem(assetItemId, ItemPath, FeedId);

    public static Task<string> Assets_GetItemAsync(int? assetItemId, string ItemPath = null, int? FeedId = null)
        => Context.Default.Assets_GetItemAsync(assetItemId, ItemPath, FeedId);

    /// <summary>
    /// Returns the item at the path as an XML data set (see AssetFeed.GetAssetItemFromXml).
    /// </summary>
    public static Task<string> Assets_GetItemFromPathAsync(int? feedId, string fullPath, YNIndicator? includeDeleted = null, YNIndicator? caseInsensitiveMode = null, YNIndicator? includeProperties = null, YNIndicator? includeMetadata = null)
        => Context.Default.Assets_GetItemFromPathAsync(feedId, fullPath, includeDeleted, caseInsensitiveMode, includeProperties, includeMetadata);

    /// <summary>
    /// History rows come back as AssetItemOldVersions, a different row type from the live items
    /// that Assets_GetItems lists.
    /// </summary>
    public static IList<Tables.AssetItemOldVersions> Assets_GetItemHistory(int? AssetItem_Id)
        => Context.Default.Assets_GetItemHistory(AssetItem_Id).ToList();

    public static Task<IList<Tables.AssetItemOldVersions>> Assets_GetItemHistoryAsync(int? AssetItem_Id)
        => Context.Default.Assets_GetItemHistoryAsync(AssetItem_Id);

    /// <summary>
    /// Only feedId is required. Every other filter defaults to null and is sent as null, which
    /// leaves their meaning to the procedure.
    /// </summary>
    public static IList<Tables.AssetItems_Extended> Assets_GetItems(int? feedId, int? Directory_Id = null, YNIndicator? recursive = null, YNIndicator? IncludeDeleted = null, YNIndicator? includeProperties = null, YNIndicator? includeMetadata = null)
        => Context.Default.Assets_GetItems(feedId, Directory_Id, recursive, IncludeDeleted, includeProperties, includeMetadata).ToList();

    public static Task<IList<Tables.AssetItems_Extended>> Assets_GetItemsAsync(int? feedId, int? Directory_Id = null, YNIndicator? recursive = null, YNIndicator? IncludeDeleted = null, YNIndicator? includeProperties = null, YNIndicator? includeMetadata = null)
        => Context.Default.Assets_GetItemsAsync(feedId, Directory_Id, recursive, IncludeDeleted, includeProperties, includeMetadata);

    /// <summary>
    /// Each call sends one increment. Nothing here deduplicates, so a retried or repeated request
    /// counts again.
    /// </summary>
    public static void Assets_IncrementDownloadCount(int? Item_Id)
        => Context.Default.Assets_IncrementDownloadCount(Item_Id);

    public static Task Assets_IncrementDownloadCountAsync(int? Item_Id)
        => Context.Default.Assets_IncrementDownloadCountAsync(Item_Id);

    /// <summary>
    /// maxResults is nullable but has no default, so every caller must pass it, even when passing
    /// null.
    /// </summary>
    public static IList<Tables.AssetItems_SearchResults> Assets_SearchItems(int? Feed_Id, string SearchString, string Asset_Path, int? maxResults)
        => Context.Default.Assets_SearchItems(Feed_Id, SearchString, Asset_Path, maxResults).ToList();

    public static Task<IList<Tables.AssetItems_SearchResults>> Assets_SearchItemsAsync(int? Feed_Id, string SearchString, string Asset_Path, int? maxResults)
        => Context.Default.Assets_SearchItemsAsync(Feed_Id, SearchString, Asset_Path, maxResults);

    public static void Assets_UpdateUserMetadata(int? Asset_Id, System.Collections.IEnumerable UserMetadata, YNIndicator? replace)
        => Context.Default.Assets_UpdateUserMetadata(Asset_Id, UserMetadata, replace);

    public static Task Assets_UpdateUserMetadataAsync(int? Asset_Id, System.Collections.IEnumerable UserMetadata, YNIndicator? replace)
        => Context.Default.Assets_UpdateUserMetadataAsync(Asset_Id, UserMetadata, replace);

    partial class Context
    {
        /// <summary>
        /// This long list is handed to ArgFactory by position, not by name: md5Hash lands in
        /// Md5_Hash, deleted in Deleted_Indicator, id in Id. Inserting a parameter here without the
        /// same change in ArgFactory moves every later value into the wrong column.
        /// </summary>
        public int? Assets_CreateOrUpdateItem(int? feedId, string Value1 = null, int? parentId = null, string path = null, long? size = null, string contentType = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, DateTime? modified = null, DateTime? created = null, YNIndicator? deleted = null, int? id = null, DateTime? LastUpdated_Date = null, string CacheConfigurationXML_Text = null, string ContentType_Text = null, string fullName = null, string parent_AssetItemId = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string isDirectory = null, int? AssetItemId = null, string CacheConfiguration_XML = null, int? Asset_Id = null)
        {
            // 13 is the index of @AssetItem_Id in the array ArgFactory builds, and that entry is
            // its only InputOutput one. The index selects the value that comes back, so reordering
            // the array without changing 13 returns a different parameter.
            return this.ExecuteScalar<int?>("Assets_CreateOrUpdateItem", ArgFactory.Assets_CreateOrUpdateItem(feedId, Value1, parentId, path, size, contentType, md5Hash, sha1Hash, sha256Hash, sha512Hash, modified, created, deleted, id, LastUpdated_Date, CacheConfigurationXML_Text, ContentType_Text, fullName, parent_AssetItemId, md5, sha1, sha256, sha512, isDirectory, AssetItemId, CacheConfiguration_XML, Asset_Id), 13);
        }
        /// <summary>
        /// ArgFactory runs before any task exists. An int.Parse failure on parent_AssetItemId is
        /// therefore thrown from this call itself, not from awaiting the returned task.
        /// </summary>
        public Task<int?> Assets_CreateOrUpdateItemAsync(int? feedId, string Value1 = null, int? parentId = null, string path = null, long? size = null, string contentType = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, DateTime? modified = null, DateTime? created = null, YNIndicator? deleted = null, int? id = null, DateTime? LastUpdated_Date = null, string CacheConfigurationXML_Text = null, string ContentType_Text = null, string fullName = null, string parent_AssetItemId = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string isDirectory = null, int? AssetItemId = null, string CacheConfiguration_XML = null, int? Asset_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Assets_CreateOrUpdateItem", ArgFactory.Assets_CreateOrUpdateItem(feedId, Value1, parentId, path, size, contentType, md5Hash, sha1Hash, sha256Hash, sha512Hash, modified, created, deleted, id, LastUpdated_Date, CacheConfigurationXML_Text, ContentType_Text, fullName, parent_AssetItemId, md5, sha1, sha256, sha512, isDirectory, AssetItemId, CacheConfiguration_XML, Asset_Id), 13);
        }
        /// <summary>
        /// All five arguments default to null and all five are sent. Leaving out
        /// overwriteIfExists_Boolean therefore passes null, not a no.
        /// </summary>
        public void Assets_CreateOrUpdateUserMetadataEntry(int? assetItemId = null, string keyName = null, string valueText = null, YNIndicator? includeInResponseHeader_Boolean = null, YNIndicator? overwriteIfExists_Boolean = null)
        {
            this.ExecuteNonQuery("Assets_CreateOrUpdateUserMetadataEntry", ArgFactory.Assets_CreateOrUpdateUserMetadataEntry(assetItemId, keyName, valueText, includeInResponseHeader_Boolean, overwriteIfExists_Boolean));
        }
        public Task Assets_CreateOrUpdateUserMetadataEntryAsync(int? assetItemId = null, string keyName = null, string valueText = null, YNIndicator? includeInResponseHeader_Boolean = null, YNIndicator? overwriteIfExists_Boolean = null)
        {
            return this.ExecuteNonQueryAsync("Assets_CreateOrUpdateUserMetadataEntry", ArgFactory.Assets_CreateOrUpdateUserMetadataEntry(assetItemId, keyName, valueText, includeInResponseHeader_Boolean, overwriteIfExists_Boolean));
        }
        public void Assets_DeleteItem(int? AssetItem_Id, YNIndicator? VersioningEnabled)
        {
            this.ExecuteNonQuery("Assets_DeleteItem", ArgFactory.Assets_DeleteItem(AssetItem_Id, VersioningEnabled));
        }
        public Task Assets_DeleteItemAsync(int? AssetItem_Id, YNIndicator? VersioningEnabled)
        {
            return this.ExecuteNonQueryAsync("Assets_DeleteItem", ArgFactory.Assets_DeleteItem(AssetItem_Id, VersioningEnabled));
        }
        public void Assets_DeleteUserMetadataEntry(int? AssetItem_Id, string Key_Name)
        {
            this.ExecuteNonQuery("Assets_DeleteUserMetadataEntry", ArgFactory.Assets_DeleteUserMetadataEntry(AssetItem_Id, Key_Name));
        }
        public Task Assets_DeleteUserMetadataEntryAsync(int? AssetItem_Id, string Key_Name)
        {
            return this.ExecuteNonQueryAsync("Assets_DeleteUserMetadataEntry", ArgFactory.Assets_DeleteUserMetadataEntry(AssetItem_Id, Key_Name));
        }
        /// <summary>
        /// This takes no arguments, and ArgFactory supplies an empty parameter array for it.
        /// </summary>
        public IEnumerable<Tables.AssetDirectories> Assets_GetAssetDirectories()
        {
            return this.EnumerateTable<Tables.AssetDirectories>("Assets_GetAssetDirectories", ArgFactory.Assets_GetAssetDirectories());
        }
        public Task<IList<Tables.AssetDirectories>> Assets_GetAssetDirectoriesAsync()
        {
            return this.ExecuteTableAsync<Tables.AssetDirectories>("Assets_GetAssetDirectories", ArgFactory.Assets_GetAssetDirectories());
        }
        /// <summary>
        /// Only assetItemId is positional and required. ItemPath and FeedId default to null and are
        /// still sent.
        /// </summary>
        public string Assets_GetItem(int? assetItemId, string ItemPath = null, int? FeedId = null)
        {
            // 3 is the index of @AssetItem_Xml, the InputOutput entry at the end of the
            // Assets_GetItem array. The index and that entry must move together.
            return this.ExecuteScalar<string>("Assets_GetItem", ArgFactory.Assets_GetItem(assetItemId, ItemPath, FeedId), 3);
        }
        public Task<string> Assets_GetItemAsync(int? assetItemId, string ItemPath = null, int? FeedId = null)
        {
            return this.ExecuteScalarAsync<string>("Assets_GetItem", ArgFactory.Assets_GetItem(assetItemId, ItemPath, FeedId), 3);
        }
        public Task<string> Assets_GetItemFromPathAsync(int? feedId, string fullPath, YNIndicator? includeDeleted = null, YNIndicator? caseInsensitiveMode = null, YNIndicator? includeProperties = null, YNIndicator? includeMetadata = null)
        {
            // 6 is the index of @AssetItem_Xml, the InputOutput entry at the end of the
            // Assets_GetItemFromPath array. If that array gains or loses entries, this number has
            // to change with it.
            return this.ExecuteScalarAsync<string>("Assets_GetItemFromPath", ArgFactory.Assets_GetItemFromPath(feedId, fullPath, includeDeleted, caseInsensitiveMode, includeProperties, includeMetadata), 6);
        }
        public IEnumerable<Tables.AssetItemOldVersions> Assets_GetItemHistory(int? AssetItem_Id)
        {
            return this.EnumerateTable<Tables.AssetItemOldVersions>("Assets_GetItemHistory", ArgFactory.Assets_GetItemHistory(AssetItem_Id));
        }
        public Task<IList<Tables.AssetItemOldVersions>> Assets_GetItemHistoryAsync(int? AssetItem_Id)
        {
            return this.ExecuteTableAsync<Tables.AssetItemOldVersions>("Assets_GetItemHistory", ArgFactory.Assets_GetItemHistory(AssetItem_Id));
        }
        public IEnumerable<Tables.AssetItems_Extended> Assets_GetItems(int? feedId, int? Directory_Id = null, YNIndicator? recursive = null, YNIndicator? IncludeDeleted = null, YNIndicator? includeProperties = null, YNIndicator? includeMetadata = null)
        {
            return this.EnumerateTable<Tables.AssetItems_Extended>("Assets_GetItems", ArgFactory.Assets_GetItems(feedId, Directory_Id, recursive, IncludeDeleted, includeProperties, includeMetadata));
        }
        public Task<IList<Tables.AssetItems_Extended>> Assets_GetItemsAsync(int? feedId, int? Directory_Id = null, YNIndicator? recursive = null, YNIndicator? IncludeDeleted = null, YNIndicator? includeProperties = null, YNIndicator? includeMetadata = null)
        {
            return this.ExecuteTableAsync<Tables.AssetItems_Extended>("Assets_GetItems", ArgFactory.Assets_GetItems(feedId, Directory_Id, recursive, IncludeDeleted, includeProperties, includeMetadata));
        }
        public void Assets_IncrementDownloadCount(int? Item_Id)
        {
            this.ExecuteNonQuery("Assets_IncrementDownloadCount", ArgFactory.Assets_IncrementDownloadCount(Item_Id));
        }
        public Task Assets_IncrementDownloadCountAsync(int? Item_Id)
        {
            return this.ExecuteNonQueryAsync("Assets_IncrementDownloadCount", ArgFactory.Assets_IncrementDownloadCount(Item_Id));
        }
        public IEnumerable<Tables.AssetItems_SearchResults> Assets_SearchItems(int? Feed_Id, string SearchString, string Asset_Path, int? maxResults)
        {
            return this.EnumerateTable<Tables.AssetItems_SearchResults>("Assets_SearchItems", ArgFactory.Assets_SearchItems(Feed_Id, SearchString, Asset_Path, maxResults));
        }
        public Task<IList<Tables.AssetItems_SearchResults>> Assets_SearchItemsAsync(int? Feed_Id, string SearchString, string Asset_Path, int? maxResults)
        {
            return this.ExecuteTableAsync<Tables.AssetItems_SearchResults>("Assets_SearchItems", ArgFactory.Assets_SearchItems(Feed_Id, SearchString, Asset_Path, maxResults));
        }
        public void Assets_UpdateUserMetadata(int? Asset_Id, System.Collections.IEnumerable UserMetadata, YNIndicator? replace)
        {
            this.ExecuteNonQuery("Assets_UpdateUserMetadata", ArgFactory.Assets_UpdateUserMetadata(Asset_Id, UserMetadata, replace));
        }
        public Task Assets_UpdateUserMetadataAsync(int? Asset_Id, System.Collections.IEnumerable UserMetadata, YNIndicator? replace)
        {
            return this.ExecuteNonQueryAsync("Assets_UpdateUserMetadata", ArgFactory.Assets_UpdateUserMetadata(Asset_Id, UserMetadata, replace));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Assets_CreateOrUpdateItem(
                int? Feed_Id,
                string Value1 = null,
                int? Parent_Id = null,
                string Path = null,
                long? Size = null,
                string Content_Type = null,
                byte[] Md5_Hash = null,
                byte[] Sha1_Hash = null,
                byte[] Sha256_Hash = null,
                byte[] Sha512_Hash = null,
                DateTime? Modified = null,
                DateTime? Created = null,
                YNIndicator? Deleted_Indicator = null,
                int? Id = null,
                DateTime? LastUpdated_Date = null,
                string CacheConfigurationXML_Text = null,
                string ContentType_Text = null,
                string Full_Name = null,
                string Parent_AssetItemId = null,
                byte[] Md5 = null,
                byte[] Sha1 = null,
                byte[] Sha256 = null,
                byte[] Sha512 = null,
                string IsDirectory = null,
                int? AssetItem_Id = null,
                string CacheConfiguration_XML = null,
                int? Asset_Id = null)
            {
                // Callers name the same column in several ways (the name as Value1, path or
                // fullName; the id as id, AssetItemId or Asset_Id; the directory flag as deleted or
                // isDirectory; ...): each column is sent once, from whichever form was given.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@AssetItem_Name", DbType.String, -1, ParameterDirection.Input, Value1 ?? Path ?? Full_Name),
                    new GenericDbParameter("@Parent_AssetItem_Id", DbType.Int32, -1, ParameterDirection.Input, Parent_Id ?? (Parent_AssetItemId is null ? null : int.Parse(Parent_AssetItemId))),
                    new GenericDbParameter("@AssetItem_Size", DbType.Int64, -1, ParameterDirection.Input, Size),
                    new GenericDbParameter("@ContentType_Text", DbType.String, -1, ParameterDirection.Input, Content_Type ?? ContentType_Text),
                    new GenericDbParameter("@MD5Hash_Bytes", DbType.Binary, -1, ParameterDirection.Input, Md5_Hash ?? Md5),
                    new GenericDbParameter("@SHA1Hash_Bytes", DbType.Binary, -1, ParameterDirection.Input, Sha1_Hash ?? Sha1),
                    new GenericDbParameter("@SHA256Hash_Bytes", DbType.Binary, -1, ParameterDirection.Input, Sha256_Hash ?? Sha256),
                    new GenericDbParameter("@SHA512Hash_Bytes", DbType.Binary, -1, ParameterDirection.Input, Sha512_Hash ?? Sha512),
                    new GenericDbParameter("@Modified_Date", DbType.DateTime, -1, ParameterDirection.Input, Modified ?? LastUpdated_Date),
                    new GenericDbParameter("@Created_Date", DbType.DateTime, -1, ParameterDirection.Input, Created),
                    new GenericDbParameter("@Directory_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Deleted_Indicator ?? YNIndicator.TryParse(IsDirectory)),
                    new GenericDbParameter("@CacheConfiguration_XML", DbType.String, -1, ParameterDirection.Input, CacheConfigurationXML_Text ?? CacheConfiguration_XML),
                    new GenericDbParameter("@AssetItem_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Id ?? AssetItem_Id ?? Asset_Id),
                };
            }
            public static GenericDbParameter[] Assets_CreateOrUpdateUserMetadataEntry(
                int? AssetItem_Id = null,
                string Key_Name = null,
                string Value_Text = null,
                YNIndicator? IncludeInResponseHeader_Boolean = null,
                YNIndicator? OverwriteIfExists_Boolean = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@AssetItem_Id", DbType.Int32, -1, ParameterDirection.Input, AssetItem_Id),
                    new GenericDbParameter("@Key_Name", DbType.String, -1, ParameterDirection.Input, Key_Name),
                    new GenericDbParameter("@Value_Text", DbType.String, -1, ParameterDirection.Input, Value_Text),
                    new GenericDbParameter("@IncludeInResponseHeader_Boolean", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeInResponseHeader_Boolean),
                    new GenericDbParameter("@OverwriteIfExists_Boolean", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, OverwriteIfExists_Boolean),
                };
            }
            /// <summary>
            /// VersioningEnabled is sent as a fixed-length ANSI value like the other YNIndicator
            /// flags, and a null is passed through as null.
            /// </summary>
            public static GenericDbParameter[] Assets_DeleteItem(
                int? AssetItem_Id,
                YNIndicator? VersioningEnabled)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@AssetItem_Id", DbType.Int32, -1, ParameterDirection.Input, AssetItem_Id),
                    new GenericDbParameter("@VersioningEnabled", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, VersioningEnabled),
                };
            }
            public static GenericDbParameter[] Assets_DeleteUserMetadataEntry(
                int? AssetItem_Id,
                string Key_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@AssetItem_Id", DbType.Int32, -1, ParameterDirection.Input, AssetItem_Id),
                    new GenericDbParameter("@Key_Name", DbType.String, -1, ParameterDirection.Input, Key_Name),
                };
            }
            /// <summary>
            /// Array.Empty returns one cached empty array instead of allocating a new one per call.
            /// </summary>
            public static GenericDbParameter[] Assets_GetAssetDirectories()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            /// <summary>
            /// The Context methods never pass AssetItem_Xml, so it always goes in as null. It is
            /// here to fill the InputOutput slot at index 3, which they read.
            /// </summary>
            public static GenericDbParameter[] Assets_GetItem(
                int? AssetItem_Id,
                string Item_Path = null,
                int? Feed_Id = null,
                string AssetItem_Xml = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@AssetItem_Id", DbType.Int32, -1, ParameterDirection.Input, AssetItem_Id),
                    new GenericDbParameter("@Item_Path", DbType.String, -1, ParameterDirection.Input, Item_Path),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@AssetItem_Xml", DbType.String, -1, ParameterDirection.InputOutput, AssetItem_Xml),
                };
            }
            /// <summary>
            /// As in Assets_GetItem, AssetItem_Xml is never passed by the Context method and always
            /// starts as null. It holds the InputOutput slot at index 6.
            /// </summary>
            public static GenericDbParameter[] Assets_GetItemFromPath(
                int? Feed_Id,
                string Full_Path,
                YNIndicator? IncludeDeleted = null,
                YNIndicator? CaseInsensitiveMode = null,
                YNIndicator? IncludeProperties_Indicator = null,
                YNIndicator? IncludeMetadata_Indicator = null,
                string AssetItem_Xml = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Full_Path", DbType.String, -1, ParameterDirection.Input, Full_Path),
                    new GenericDbParameter("@IncludeDeleted", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeDeleted),
                    new GenericDbParameter("@CaseInsensitiveMode", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, CaseInsensitiveMode),
                    new GenericDbParameter("@IncludeProperties_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeProperties_Indicator),
                    new GenericDbParameter("@IncludeMetadata_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeMetadata_Indicator),
                    new GenericDbParameter("@AssetItem_Xml", DbType.String, -1, ParameterDirection.InputOutput, AssetItem_Xml),
                };
            }
            public static GenericDbParameter[] Assets_GetItemHistory(
                int? AssetItem_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@AssetItem_Id", DbType.Int32, -1, ParameterDirection.Input, AssetItem_Id),
                };
            }
            /// <summary>
            /// Directory_Id and all four flags default to null and are sent as null, so an omitted
            /// flag reaches the procedure as null rather than as a no.
            /// </summary>
            public static GenericDbParameter[] Assets_GetItems(
                int? Feed_Id,
                int? Directory_Id = null,
                YNIndicator? Recursive_Indicator = null,
                YNIndicator? IncludeDeleted = null,
                YNIndicator? IncludeProperties_Indicator = null,
                YNIndicator? IncludeMetadata_Indicator = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Directory_Id", DbType.Int32, -1, ParameterDirection.Input, Directory_Id),
                    new GenericDbParameter("@Recursive_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Recursive_Indicator),
                    new GenericDbParameter("@IncludeDeleted", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeDeleted),
                    new GenericDbParameter("@IncludeProperties_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeProperties_Indicator),
                    new GenericDbParameter("@IncludeMetadata_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeMetadata_Indicator),
                };
            }
            public static GenericDbParameter[] Assets_IncrementDownloadCount(
                int? Item_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Item_Id", DbType.Int32, -1, ParameterDirection.Input, Item_Id),
                };
            }
            /// <summary>
            /// A null Max_Results is sent as null. No limit is applied on this side.
            /// </summary>
            public static GenericDbParameter[] Assets_SearchItems(
                int? Feed_Id,
                string SearchString,
                string Asset_Path,
                int? Max_Results)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@SearchString", DbType.String, -1, ParameterDirection.Input, SearchString),
                    new GenericDbParameter("@Asset_Path", DbType.String, -1, ParameterDirection.Input, Asset_Path),
                    new GenericDbParameter("@Max_Results", DbType.Int32, -1, ParameterDirection.Input, Max_Results),
                };
            }
            /// <summary>
            /// UserMetadata uses the two-argument GenericDbParameter constructor, without the
            /// DbType, size or direction that every other parameter in this file gives. Its
            /// database type comes from that constructor.
            /// </summary>
            public static GenericDbParameter[] Assets_UpdateUserMetadata(
                int? Asset_Id,
                System.Collections.IEnumerable UserMetadata,
                YNIndicator? Replace_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Asset_Id", DbType.Int32, -1, ParameterDirection.Input, Asset_Id),
                    new GenericDbParameter("@UserMetadata", UserMetadata),
                    new GenericDbParameter("@Replace_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Replace_Indicator),
                };
            }
        }
    }
}
