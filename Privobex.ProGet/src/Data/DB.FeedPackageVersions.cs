using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static void FeedPackageVersions_CreateOrUpdatePackageVersion(int? feedId, int? packageVersionId = null, DateTime? FeedPackageVersion_Date = null, int? operationsUserId = null, string Value4 = null, string Value5 = null, YNIndicator? Value6 = null, string Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, string Value11 = null, string Value12 = null, string Value13 = null, YNIndicator? Value14 = null, string DeprecatedReason = null, string Value16 = null, string Value17 = null, string Value18 = null, long? length = null, YNIndicator? hasAssetDirectory = null, YNIndicator? packageIndexCompleted = null, byte[] pom = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, string uploadedFrom = null, long? fileSizeBytes = null, DateTime? publishDate = null, string publishedBy = null, long? Package_Size = null, YNIndicator? cached = null, YNIndicator? listed = null, YNIndicator? allow = null, byte[] manifest = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string fileName = null, string originUrl = null, byte[] Hash_MD5 = null, byte[] Hash_SHA1 = null, byte[] Hash_SHA256 = null, byte[] Hash_SHA512 = null, string Package = null, string Package_Name = null, string Package_Group = null, string Package_Version = null, string Package_Title = null, string Package_Description = null, string Package_Summary = null, string Package_Url = null, string PackageIcon_Content_Type = null, string PackageIcon_Bits = null, string ReadmeType = null, string ReadmeText = null, string ReadmeHtml = null, int? SourceRepository_Id = null, int? SourceCommitId = null, string ProjectUrl = null, int? Created_Package_Version_Id = null, YNIndicator? Cached = null, YNIndicator? Listed = null, YNIndicator? Allow = null, YNIndicator? Deprecated = null, string DeprecationReason = null, string Package_Hash = null, string Metadata_JSON = null, string Title_Text = null, string Description_Text = null, string ReadMe_ContentType_Text = null, string License_Expression = null, YNIndicator? Enhanced_Indicator = null, YNIndicator? IsDeprecated = null, string DeprecatedMessage = null, YNIndicator? force_Indicator = null)
        => Context.Default.FeedPackageVersions_CreateOrUpdatePackageVersion(feedId, packageVersionId, FeedPackageVersion_Date, operationsUserId, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, Value13, Value14, DeprecatedReason, Value16, Value17, Value18, length, hasAssetDirectory, packageIndexCompleted, pom, md5Hash, sha1Hash, sha256Hash, sha512Hash, uploadedFrom, fileSizeBytes, publishDate, publishedBy, Package_Size, cached, listed, allow, manifest, md5, sha1, sha256, sha512, fileName, originUrl, Hash_MD5, Hash_SHA1, Hash_SHA256, Hash_SHA512, Package, Package_Name, Package_Group, Package_Version, Package_Title, Package_Description, Package_Summary, Package_Url, PackageIcon_Content_Type, PackageIcon_Bits, ReadmeType, ReadmeText, ReadmeHtml, SourceRepository_Id, SourceCommitId, ProjectUrl, Created_Package_Version_Id, Cached, Listed, Allow, Deprecated, DeprecationReason, Package_Hash, Metadata_JSON, Title_Text, Description_Text, ReadMe_ContentType_Text, License_Expression, Enhanced_Indicator, IsDeprecated, DeprecatedMessage, force_Indicator);

    /// <summary>
    /// Takes the same 78 arguments in the same order as the sync form. A parameter added, removed
    /// or moved must change here, in the sync form, in both Context methods and in the ArgFactory
    /// method together, because each layer forwards by position.
    /// </summary>
    public static Task FeedPackageVersions_CreateOrUpdatePackageVersionAsync(int? feedId, int? packageVersionId = null, DateTime? FeedPackageVersion_Date = null, int? operationsUserId = null, string Value4 = null, string Value5 = null, YNIndicator? Value6 = null, string Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, string Value11 = null, string Value12 = null, string Value13 = null, YNIndicator? Value14 = null, string DeprecatedReason = null, string Value16 = null, string Value17 = null, string Value18 = null, long? length = null, YNIndicator? hasAssetDirectory = null, YNIndicator? packageIndexCompleted = null, byte[] pom = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, string uploadedFrom = null, long? fileSizeBytes = null, DateTime? publishDate = null, string publishedBy = null, long? Package_Size = null, YNIndicator? cached = null, YNIndicator? listed = null, YNIndicator? allow = null, byte[] manifest = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string fileName = null, string originUrl = null, byte[] Hash_MD5 = null, byte[] Hash_SHA1 = null, byte[] Hash_SHA256 = null, byte[] Hash_SHA512 = null, string Package = null, string Package_Name = null, string Package_Group = null, string Package_Version = null, string Package_Title = null, string Package_Description = null, string Package_Summary = null, string Package_Url = null, string PackageIcon_Content_Type = null, string PackageIcon_Bits = null, string ReadmeType = null, string ReadmeText = null, string ReadmeHtml = null, int? SourceRepository_Id = null, int? SourceCommitId = null, string ProjectUrl = null, int? Created_Package_Version_Id = null, YNIndicator? Cached = null, YNIndicator? Listed = null, YNIndicator? Allow = null, YNIndicator? Deprecated = null, string DeprecationReason = null, string Package_Hash = null, string Metadata_JSON = null, string Title_Text = null, string Description_Text = null, string ReadMe_ContentType_Text = null, string License_Expression = null, YNIndicator? Enhanced_Indicator = null, YNIndicator? IsDeprecated = null, string DeprecatedMessage = null, YNIndicator? force_Indicator = null)
        => Context.Default.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(feedId, packageVersionId, FeedPackageVersion_Date, operationsUserId, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, Value13, Value14, DeprecatedReason, Value16, Value17, Value18, length, hasAssetDirectory, packageIndexCompleted, pom, md5Hash, sha1Hash, sha256Hash, sha512Hash, uploadedFrom, fileSizeBytes, publishDate, publishedBy, Package_Size, cached, listed, allow, manifest, md5, sha1, sha256, sha512, fileName, originUrl, Hash_MD5, Hash_SHA1, Hash_SHA256, Hash_SHA512, Package, Package_Name, Package_Group, Package_Version, Package_Title, Package_Description, Package_Summary, Package_Url, PackageIcon_Content_Type, PackageIcon_Bits, ReadmeType, ReadmeText, ReadmeHtml, SourceRepository_Id, SourceCommitId, ProjectUrl, Created_Package_Version_Id, Cached, Listed, Allow, Deprecated, DeprecationReason, Package_Hash, Metadata_JSON, Title_Text, Description_Text, ReadMe_ContentType_Text, License_Expression, Enhanced_Indicator, IsDeprecated, DeprecatedMessage, force_Indicator);

    /// <summary>
    /// A package version is addressed by feed id and version id together; both are sent even when
    /// null.
    /// </summary>
    public static void FeedPackageVersions_DeletePackageVersion(int? Feed_Id, int? PackageVersion_Id)
        => Context.Default.FeedPackageVersions_DeletePackageVersion(Feed_Id, PackageVersion_Id);

    public static Task FeedPackageVersions_DeletePackageVersionAsync(int? Feed_Id, int? PackageVersion_Id)
        => Context.Default.FeedPackageVersions_DeletePackageVersionAsync(Feed_Id, PackageVersion_Id);

    public static Tables.FeedPackageVersionAnalyses FeedPackageVersions_GetAnalysis(int? Feed_Id, int? Package_Id)
        => Context.Default.FeedPackageVersions_GetAnalysis(Feed_Id, Package_Id);

    public static Task<Tables.FeedPackageVersionAnalyses> FeedPackageVersions_GetAnalysisAsync(int? Feed_Id, int? Package_Id)
        => Context.Default.FeedPackageVersions_GetAnalysisAsync(Feed_Id, Package_Id);

    /// <summary>
    /// Several feeds go in one string, for example "1,4,7" for feeds 1, 4 and 7. This layer sends
    /// it unchanged as a single String parameter and does no splitting or checking.
    /// </summary>
    public static IList<Tables.FeedPackageVersionAnalyses_Stats> FeedPackageVersions_GetAnalysisStatistics(string FeedIdsCommaSeparated)
        => Context.Default.FeedPackageVersions_GetAnalysisStatistics(FeedIdsCommaSeparated).ToList();

    public static Task<IList<Tables.FeedPackageVersionAnalyses_Stats>> FeedPackageVersions_GetAnalysisStatisticsAsync(string FeedIdsCommaSeparated)
        => Context.Default.FeedPackageVersions_GetAnalysisStatisticsAsync(FeedIdsCommaSeparated);

    /// <summary>
    /// The sync form copies the rows into a list with ToList, so it returns IList just as the async
    /// form does; the Context method itself returns only IEnumerable.
    /// </summary>
    public static IList<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetEdgeNodeData(int? Feed_Id)
        => Context.Default.FeedPackageVersions_GetEdgeNodeData(Feed_Id).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetEdgeNodeDataAsync(int? Feed_Id)
        => Context.Default.FeedPackageVersions_GetEdgeNodeDataAsync(Feed_Id);

    /// <summary>
    /// StableOnly and SearchTerm default to null here, but the async form declares no defaults, so
    /// async callers must pass both, null included.
    /// </summary>
    public static IList<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetLatestPackageVersions(int? Feed_Id, YNIndicator? StableOnly = null, string SearchTerm = null)
        => Context.Default.FeedPackageVersions_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetLatestPackageVersionsAsync(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        => Context.Default.FeedPackageVersions_GetLatestPackageVersionsAsync(Feed_Id, StableOnly, SearchTerm);

    /// <summary>
    /// Looks up a single row by feed and file name; the name is sent unchanged as a String
    /// parameter.
    /// </summary>
    public static Tables.FeedPackageVersions_Extended FeedPackageVersions_GetPackageFromFileName(int? Feed_Id, string File_Name)
        => Context.Default.FeedPackageVersions_GetPackageFromFileName(Feed_Id, File_Name);

    public static Task<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageFromFileNameAsync(int? Feed_Id, string File_Name)
        => Context.Default.FeedPackageVersions_GetPackageFromFileNameAsync(Feed_Id, File_Name);

    /// <summary>
    /// All seven values are sent on every call, with unset ones as null. The version id and the
    /// type, group, name, version and qualifier strings all reach the procedure together.
    /// </summary>
    public static Tables.FeedPackageVersions_Extended FeedPackageVersions_GetPackageVersion(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
        => Context.Default.FeedPackageVersions_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text);

    public static Task<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageVersionAsync(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
        => Context.Default.FeedPackageVersions_GetPackageVersionAsync(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text);

    public static IList<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageVersions(int? Feed_Id, int? PackageName_Id = null, string PackageType_Name = null, string PackageGroup_Name = null, string packageName = null)
        => Context.Default.FeedPackageVersions_GetPackageVersions(Feed_Id, PackageName_Id, PackageType_Name, PackageGroup_Name, packageName).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetPackageVersionsAsync(int? Feed_Id, int? PackageName_Id = null, string PackageType_Name = null, string PackageGroup_Name = null, string packageName = null)
        => Context.Default.FeedPackageVersions_GetPackageVersionsAsync(Feed_Id, PackageName_Id, PackageType_Name, PackageGroup_Name, packageName);

    public static IList<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageVersionsByQualifier(int? Feed_Id, string Qualifier_Text)
        => Context.Default.FeedPackageVersions_GetPackageVersionsByQualifier(Feed_Id, Qualifier_Text).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetPackageVersionsByQualifierAsync(int? Feed_Id, string Qualifier_Text)
        => Context.Default.FeedPackageVersions_GetPackageVersionsByQualifierAsync(Feed_Id, Qualifier_Text);

    /// <summary>
    /// Every filter is optional. FeedIds_Csv takes several feeds in one string, such as "2,3", and
    /// is sent unchanged; SinceDays_Count and Row_Count are Int32.
    /// </summary>
    public static IList<Tables.FeedPackageVersions_WithAnalysis> FeedPackageVersions_GetPackagesWithAnalysis(string FeedIds_Csv = null, string Result_Code = null, int? SinceDays_Count = null, int? Row_Count = null)
        => Context.Default.FeedPackageVersions_GetPackagesWithAnalysis(FeedIds_Csv, Result_Code, SinceDays_Count, Row_Count).ToList();

    public static Task<IList<Tables.FeedPackageVersions_WithAnalysis>> FeedPackageVersions_GetPackagesWithAnalysisAsync(string FeedIds_Csv = null, string Result_Code = null, int? SinceDays_Count = null, int? Row_Count = null)
        => Context.Default.FeedPackageVersions_GetPackagesWithAnalysisAsync(FeedIds_Csv, Result_Code, SinceDays_Count, Row_Count);

    /// <summary>
    /// CachedOnly_Indicator has no default, so callers pass it explicitly, null included.
    /// </summary>
    public static IList<Tables.FeedPackageVersions_Retention> FeedPackageVersions_GetRetentionPackages(int? Feed_Id, YNIndicator? CachedOnly_Indicator)
        => Context.Default.FeedPackageVersions_GetRetentionPackages(Feed_Id, CachedOnly_Indicator).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Retention>> FeedPackageVersions_GetRetentionPackagesAsync(int? Feed_Id, YNIndicator? CachedOnly_Indicator)
        => Context.Default.FeedPackageVersions_GetRetentionPackagesAsync(Feed_Id, CachedOnly_Indicator);

    /// <summary>
    /// Feed_Size is sent as an InputOutput Int64, so the procedure can write a value back into it,
    /// and the caller may leave it null. long? holds totals past int.MaxValue, which is
    /// 2,147,483,647 bytes or about 2 GiB.
    /// </summary>
    public static long? FeedPackageVersions_GetTotalSize(int? Feed_Id, long? Feed_Size = null)
        => Context.Default.FeedPackageVersions_GetTotalSize(Feed_Id, Feed_Size);

    public static Task<long?> FeedPackageVersions_GetTotalSizeAsync(int? Feed_Id, long? Feed_Size = null)
        => Context.Default.FeedPackageVersions_GetTotalSizeAsync(Feed_Id, Feed_Size);

    public static IList<Tables.FeedPackageVersions_Qualifiers> FeedPackageVersions_GetUniqueQualifiers(int? Feed_Id)
        => Context.Default.FeedPackageVersions_GetUniqueQualifiers(Feed_Id).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Qualifiers>> FeedPackageVersions_GetUniqueQualifiersAsync(int? Feed_Id)
        => Context.Default.FeedPackageVersions_GetUniqueQualifiersAsync(Feed_Id);

    /// <summary>
    /// Only feedId is required. The names used here, such as packageName, packageSize,
    /// downloadCount and cachedIndicator, differ from the ArgFactory names and are matched by
    /// position. PackageName_Id is the one InputOutput parameter, so the procedure can write a
    /// value back into it. Manifest_Bytes is a VarBinaryInput rather than byte[], and it defaults
    /// to default rather than null.
    /// </summary>
    public static int? FeedPackageVersions_ImportData(int? feedId, string PackageType_Name = null, string PackageGroup_Name = null, string packageName = null, string Package_Version = null, string Qualifier_Text = null, DateTime? Published_Date = null, long? packageSize = null, long? downloadCount = null, DateTime? LastDownloaded_Date = null, YNIndicator? cachedIndicator = null, YNIndicator? Listed_Indicator = null, VarBinaryInput Manifest_Bytes = default, byte[] Hash_MD5_Bytes = null, byte[] Hash_SHA1_Bytes = null, byte[] Hash_SHA256_Bytes = null, byte[] Hash_SHA512_Bytes = null, string FileName_Text = null, int? PackageName_Id = null)
        => Context.Default.FeedPackageVersions_ImportData(feedId, PackageType_Name, PackageGroup_Name, packageName, Package_Version, Qualifier_Text, Published_Date, packageSize, downloadCount, LastDownloaded_Date, cachedIndicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, FileName_Text, PackageName_Id);

    public static Task<int?> FeedPackageVersions_ImportDataAsync(int? feedId, string PackageType_Name = null, string PackageGroup_Name = null, string packageName = null, string Package_Version = null, string Qualifier_Text = null, DateTime? Published_Date = null, long? packageSize = null, long? downloadCount = null, DateTime? LastDownloaded_Date = null, YNIndicator? cachedIndicator = null, YNIndicator? Listed_Indicator = null, VarBinaryInput Manifest_Bytes = default, byte[] Hash_MD5_Bytes = null, byte[] Hash_SHA1_Bytes = null, byte[] Hash_SHA256_Bytes = null, byte[] Hash_SHA512_Bytes = null, string FileName_Text = null, int? PackageName_Id = null)
        => Context.Default.FeedPackageVersions_ImportDataAsync(feedId, PackageType_Name, PackageGroup_Name, packageName, Package_Version, Qualifier_Text, Published_Date, packageSize, downloadCount, LastDownloaded_Date, cachedIndicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, FileName_Text, PackageName_Id);

    /// <summary>
    /// SourceAction_Code is sent as InputOutput, so the procedure can replace the code passed in;
    /// it defaults to null.
    /// </summary>
    public static string FeedPackageVersions_MergePackageVersion(int? Feed_Id, int? Source_PackageVersion_Id, int? Target_PackageVersion_Id, string SourceAction_Code = null)
        => Context.Default.FeedPackageVersions_MergePackageVersion(Feed_Id, Source_PackageVersion_Id, Target_PackageVersion_Id, SourceAction_Code);

    public static Task<string> FeedPackageVersions_MergePackageVersionAsync(int? Feed_Id, int? Source_PackageVersion_Id, int? Target_PackageVersion_Id, string SourceAction_Code = null)
        => Context.Default.FeedPackageVersions_MergePackageVersionAsync(Feed_Id, Source_PackageVersion_Id, Target_PackageVersion_Id, SourceAction_Code);

    /// <summary>
    /// Download_Count is int? here, so a count above 2,147,483,647 can't be passed; ImportData
    /// takes the same count as long?.
    /// </summary>
    public static void FeedPackageVersions_OverrideMetadata(int? Feed_Id, int? PackageVersion_Id, DateTime? LastDownloaded_Date = null, int? Download_Count = null, DateTime? Published_Date = null, string PublishedBy_User_Name = null, string Origin_Url = null)
        => Context.Default.FeedPackageVersions_OverrideMetadata(Feed_Id, PackageVersion_Id, LastDownloaded_Date, Download_Count, Published_Date, PublishedBy_User_Name, Origin_Url);

    public static Task FeedPackageVersions_OverrideMetadataAsync(int? Feed_Id, int? PackageVersion_Id, DateTime? LastDownloaded_Date = null, int? Download_Count = null, DateTime? Published_Date = null, string PublishedBy_User_Name = null, string Origin_Url = null)
        => Context.Default.FeedPackageVersions_OverrideMetadataAsync(Feed_Id, PackageVersion_Id, LastDownloaded_Date, Download_Count, Published_Date, PublishedBy_User_Name, Origin_Url);

    /// <summary>
    /// Needs the package name id as well as the version id; all three values are sent as given,
    /// null included.
    /// </summary>
    public static void FeedPackageVersions_RecordDownload(int? Feed_Id, int? PackageVersion_Id, int? PackageName_Id)
        => Context.Default.FeedPackageVersions_RecordDownload(Feed_Id, PackageVersion_Id, PackageName_Id);

    public static Task FeedPackageVersions_RecordDownloadAsync(int? Feed_Id, int? PackageVersion_Id, int? PackageName_Id)
        => Context.Default.FeedPackageVersions_RecordDownloadAsync(Feed_Id, PackageVersion_Id, PackageName_Id);

    /// <summary>
    /// The constraint limits entries to IPackageDownloadEntry. The sequence is handed to
    /// Context.Default unchanged, with no ToList here.
    /// </summary>
    public static void FeedPackageVersions_RecordDownloadBulk<TPackageDownloadEntry>(IEnumerable<TPackageDownloadEntry> Downloads_Table) where TPackageDownloadEntry : TableTypes.IPackageDownloadEntry
        => Context.Default.FeedPackageVersions_RecordDownloadBulk(Downloads_Table);

    public static Task FeedPackageVersions_RecordDownloadBulkAsync<TPackageDownloadEntry>(IEnumerable<TPackageDownloadEntry> Downloads_Table) where TPackageDownloadEntry : TableTypes.IPackageDownloadEntry
        => Context.Default.FeedPackageVersions_RecordDownloadBulkAsync(Downloads_Table);

    /// <summary>
    /// Result_Code and Detail_Text are free strings at this layer, and no code list is checked
    /// here.
    /// </summary>
    public static void FeedPackageVersions_SetAnalysis(int? Feed_Id, int? PackageVersion_Id, string Result_Code, string Detail_Text)
        => Context.Default.FeedPackageVersions_SetAnalysis(Feed_Id, PackageVersion_Id, Result_Code, Detail_Text);

    public static Task FeedPackageVersions_SetAnalysisAsync(int? Feed_Id, int? PackageVersion_Id, string Result_Code, string Detail_Text)
        => Context.Default.FeedPackageVersions_SetAnalysisAsync(Feed_Id, PackageVersion_Id, Result_Code, Detail_Text);

    partial class Context
    {
        /// <summary>
        /// Forwards all 78 arguments to ArgFactory by position. Many neighbouring arguments share a
        /// type, in runs of string, YNIndicator? and byte[], so swapping two of them still compiles
        /// and sends each value to the other's procedure parameter.
        /// </summary>
        public void FeedPackageVersions_CreateOrUpdatePackageVersion(int? feedId, int? packageVersionId = null, DateTime? FeedPackageVersion_Date = null, int? operationsUserId = null, string Value4 = null, string Value5 = null, YNIndicator? Value6 = null, string Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, string Value11 = null, string Value12 = null, string Value13 = null, YNIndicator? Value14 = null, string DeprecatedReason = null, string Value16 = null, string Value17 = null, string Value18 = null, long? length = null, YNIndicator? hasAssetDirectory = null, YNIndicator? packageIndexCompleted = null, byte[] pom = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, string uploadedFrom = null, long? fileSizeBytes = null, DateTime? publishDate = null, string publishedBy = null, long? Package_Size = null, YNIndicator? cached = null, YNIndicator? listed = null, YNIndicator? allow = null, byte[] manifest = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string fileName = null, string originUrl = null, byte[] Hash_MD5 = null, byte[] Hash_SHA1 = null, byte[] Hash_SHA256 = null, byte[] Hash_SHA512 = null, string Package = null, string Package_Name = null, string Package_Group = null, string Package_Version = null, string Package_Title = null, string Package_Description = null, string Package_Summary = null, string Package_Url = null, string PackageIcon_Content_Type = null, string PackageIcon_Bits = null, string ReadmeType = null, string ReadmeText = null, string ReadmeHtml = null, int? SourceRepository_Id = null, int? SourceCommitId = null, string ProjectUrl = null, int? Created_Package_Version_Id = null, YNIndicator? Cached = null, YNIndicator? Listed = null, YNIndicator? Allow = null, YNIndicator? Deprecated = null, string DeprecationReason = null, string Package_Hash = null, string Metadata_JSON = null, string Title_Text = null, string Description_Text = null, string ReadMe_ContentType_Text = null, string License_Expression = null, YNIndicator? Enhanced_Indicator = null, YNIndicator? IsDeprecated = null, string DeprecatedMessage = null, YNIndicator? force_Indicator = null)
        {
            // The positional hand-off renames several arguments: operationsUserId becomes
            // @OperationsUser_Id, hasAssetDirectory becomes @AssetDirectory_Indicator,
            // SourceCommitId becomes @SourceCommit_Id and force_Indicator becomes
            // @Force_Indicator.
            this.ExecuteNonQuery("FeedPackageVersions_CreateOrUpdatePackageVersion", ArgFactory.FeedPackageVersions_CreateOrUpdatePackageVersion(feedId, packageVersionId, FeedPackageVersion_Date, operationsUserId, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, Value13, Value14, DeprecatedReason, Value16, Value17, Value18, length, hasAssetDirectory, packageIndexCompleted, pom, md5Hash, sha1Hash, sha256Hash, sha512Hash, uploadedFrom, fileSizeBytes, publishDate, publishedBy, Package_Size, cached, listed, allow, manifest, md5, sha1, sha256, sha512, fileName, originUrl, Hash_MD5, Hash_SHA1, Hash_SHA256, Hash_SHA512, Package, Package_Name, Package_Group, Package_Version, Package_Title, Package_Description, Package_Summary, Package_Url, PackageIcon_Content_Type, PackageIcon_Bits, ReadmeType, ReadmeText, ReadmeHtml, SourceRepository_Id, SourceCommitId, ProjectUrl, Created_Package_Version_Id, Cached, Listed, Allow, Deprecated, DeprecationReason, Package_Hash, Metadata_JSON, Title_Text, Description_Text, ReadMe_ContentType_Text, License_Expression, Enhanced_Indicator, IsDeprecated, DeprecatedMessage, force_Indicator));
        }
        public Task FeedPackageVersions_CreateOrUpdatePackageVersionAsync(int? feedId, int? packageVersionId = null, DateTime? FeedPackageVersion_Date = null, int? operationsUserId = null, string Value4 = null, string Value5 = null, YNIndicator? Value6 = null, string Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, string Value11 = null, string Value12 = null, string Value13 = null, YNIndicator? Value14 = null, string DeprecatedReason = null, string Value16 = null, string Value17 = null, string Value18 = null, long? length = null, YNIndicator? hasAssetDirectory = null, YNIndicator? packageIndexCompleted = null, byte[] pom = null, byte[] md5Hash = null, byte[] sha1Hash = null, byte[] sha256Hash = null, byte[] sha512Hash = null, string uploadedFrom = null, long? fileSizeBytes = null, DateTime? publishDate = null, string publishedBy = null, long? Package_Size = null, YNIndicator? cached = null, YNIndicator? listed = null, YNIndicator? allow = null, byte[] manifest = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string fileName = null, string originUrl = null, byte[] Hash_MD5 = null, byte[] Hash_SHA1 = null, byte[] Hash_SHA256 = null, byte[] Hash_SHA512 = null, string Package = null, string Package_Name = null, string Package_Group = null, string Package_Version = null, string Package_Title = null, string Package_Description = null, string Package_Summary = null, string Package_Url = null, string PackageIcon_Content_Type = null, string PackageIcon_Bits = null, string ReadmeType = null, string ReadmeText = null, string ReadmeHtml = null, int? SourceRepository_Id = null, int? SourceCommitId = null, string ProjectUrl = null, int? Created_Package_Version_Id = null, YNIndicator? Cached = null, YNIndicator? Listed = null, YNIndicator? Allow = null, YNIndicator? Deprecated = null, string DeprecationReason = null, string Package_Hash = null, string Metadata_JSON = null, string Title_Text = null, string Description_Text = null, string ReadMe_ContentType_Text = null, string License_Expression = null, YNIndicator? Enhanced_Indicator = null, YNIndicator? IsDeprecated = null, string DeprecatedMessage = null, YNIndicator? force_Indicator = null)
        {
            return this.ExecuteNonQueryAsync("FeedPackageVersions_CreateOrUpdatePackageVersion", ArgFactory.FeedPackageVersions_CreateOrUpdatePackageVersion(feedId, packageVersionId, FeedPackageVersion_Date, operationsUserId, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, Value13, Value14, DeprecatedReason, Value16, Value17, Value18, length, hasAssetDirectory, packageIndexCompleted, pom, md5Hash, sha1Hash, sha256Hash, sha512Hash, uploadedFrom, fileSizeBytes, publishDate, publishedBy, Package_Size, cached, listed, allow, manifest, md5, sha1, sha256, sha512, fileName, originUrl, Hash_MD5, Hash_SHA1, Hash_SHA256, Hash_SHA512, Package, Package_Name, Package_Group, Package_Version, Package_Title, Package_Description, Package_Summary, Package_Url, PackageIcon_Content_Type, PackageIcon_Bits, ReadmeType, ReadmeText, ReadmeHtml, SourceRepository_Id, SourceCommitId, ProjectUrl, Created_Package_Version_Id, Cached, Listed, Allow, Deprecated, DeprecationReason, Package_Hash, Metadata_JSON, Title_Text, Description_Text, ReadMe_ContentType_Text, License_Expression, Enhanced_Indicator, IsDeprecated, DeprecatedMessage, force_Indicator));
        }
        public void FeedPackageVersions_DeletePackageVersion(int? Feed_Id, int? PackageVersion_Id)
        {
            this.ExecuteNonQuery("FeedPackageVersions_DeletePackageVersion", ArgFactory.FeedPackageVersions_DeletePackageVersion(Feed_Id, PackageVersion_Id));
        }
        public Task FeedPackageVersions_DeletePackageVersionAsync(int? Feed_Id, int? PackageVersion_Id)
        {
            return this.ExecuteNonQueryAsync("FeedPackageVersions_DeletePackageVersion", ArgFactory.FeedPackageVersions_DeletePackageVersion(Feed_Id, PackageVersion_Id));
        }
        /// <summary>
        /// Returns one mapped row and builds its parameters from the same ArgFactory method as the
        /// async form.
        /// </summary>
        public Tables.FeedPackageVersionAnalyses FeedPackageVersions_GetAnalysis(int? Feed_Id, int? Package_Id)
        {
            return this.ExecuteRow<Tables.FeedPackageVersionAnalyses>("FeedPackageVersions_GetAnalysis", ArgFactory.FeedPackageVersions_GetAnalysis(Feed_Id, Package_Id));
        }
        public Task<Tables.FeedPackageVersionAnalyses> FeedPackageVersions_GetAnalysisAsync(int? Feed_Id, int? Package_Id)
        {
            return this.ExecuteRowAsync<Tables.FeedPackageVersionAnalyses>("FeedPackageVersions_GetAnalysis", ArgFactory.FeedPackageVersions_GetAnalysis(Feed_Id, Package_Id));
        }
        /// <summary>
        /// Returns the result of EnumerateTable unchanged; only the DB-level wrapper materialises
        /// it with ToList.
        /// </summary>
        public IEnumerable<Tables.FeedPackageVersionAnalyses_Stats> FeedPackageVersions_GetAnalysisStatistics(string FeedIdsCommaSeparated)
        {
            return this.EnumerateTable<Tables.FeedPackageVersionAnalyses_Stats>("FeedPackageVersions_GetAnalysisStatistics", ArgFactory.FeedPackageVersions_GetAnalysisStatistics(FeedIdsCommaSeparated));
        }
        public Task<IList<Tables.FeedPackageVersionAnalyses_Stats>> FeedPackageVersions_GetAnalysisStatisticsAsync(string FeedIdsCommaSeparated)
        {
            return this.ExecuteTableAsync<Tables.FeedPackageVersionAnalyses_Stats>("FeedPackageVersions_GetAnalysisStatistics", ArgFactory.FeedPackageVersions_GetAnalysisStatistics(FeedIdsCommaSeparated));
        }
        public IEnumerable<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetEdgeNodeData(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetEdgeNodeData", ArgFactory.FeedPackageVersions_GetEdgeNodeData(Feed_Id));
        }
        public Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetEdgeNodeDataAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetEdgeNodeData", ArgFactory.FeedPackageVersions_GetEdgeNodeData(Feed_Id));
        }
        public IEnumerable<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetLatestPackageVersions(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.EnumerateTable<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetLatestPackageVersions", ArgFactory.FeedPackageVersions_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        public Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetLatestPackageVersionsAsync(int? Feed_Id, YNIndicator? StableOnly, string SearchTerm)
        {
            return this.ExecuteTableAsync<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetLatestPackageVersions", ArgFactory.FeedPackageVersions_GetLatestPackageVersions(Feed_Id, StableOnly, SearchTerm));
        }
        public Tables.FeedPackageVersions_Extended FeedPackageVersions_GetPackageFromFileName(int? Feed_Id, string File_Name)
        {
            return this.ExecuteRow<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageFromFileName", ArgFactory.FeedPackageVersions_GetPackageFromFileName(Feed_Id, File_Name));
        }
        public Task<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageFromFileNameAsync(int? Feed_Id, string File_Name)
        {
            return this.ExecuteRowAsync<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageFromFileName", ArgFactory.FeedPackageVersions_GetPackageFromFileName(Feed_Id, File_Name));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Parameter names here differ from the callers' names, such as OperationsUser_Id for
            /// operationsUserId, Length for length and Cached_Indicator2 for Cached, because
            /// callers pass by position. There are three separate sets of hash arrays:
            /// Md5_Hash..Sha512_Hash, Md5..Sha512 and Hash_MD5..Hash_SHA512, and each set has its
            /// own procedure parameters. Hash lengths are not checked here: a digest is 16 bytes
            /// for MD5, 20 for SHA-1, 32 for SHA-256 and 64 for SHA-512.
            /// </summary>
            public static GenericDbParameter[] FeedPackageVersions_CreateOrUpdatePackageVersion(
                int? Feed_Id,
                int? PackageVersion_Id = null,
                DateTime? FeedPackageVersion_Date = null,
                int? OperationsUser_Id = null,
                string Value4 = null,
                string Value5 = null,
                YNIndicator? Value6 = null,
                string Value7 = null,
                string Value8 = null,
                string Value9 = null,
                string Value10 = null,
                string Value11 = null,
                string Value12 = null,
                string Value13 = null,
                YNIndicator? Value14 = null,
                string DeprecatedReason = null,
                string Value16 = null,
                string Value17 = null,
                string Value18 = null,
                long? Length = null,
                YNIndicator? AssetDirectory_Indicator = null,
                YNIndicator? PackageIndexCompleted_Indicator = null,
                byte[] Pom = null,
                byte[] Md5_Hash = null,
                byte[] Sha1_Hash = null,
                byte[] Sha256_Hash = null,
                byte[] Sha512_Hash = null,
                string UploadedFrom = null,
                long? FileSize_Bytes = null,
                DateTime? Publish_Date = null,
                string PublishedBy = null,
                long? Package_Size = null,
                YNIndicator? Cached_Indicator = null,
                YNIndicator? Listed_Indicator = null,
                YNIndicator? Allow_Indicator = null,
                byte[] Manifest = null,
                byte[] Md5 = null,
                byte[] Sha1 = null,
                byte[] Sha256 = null,
                byte[] Sha512 = null,
                string File_Name = null,
                string Origin_Url = null,
                byte[] Hash_MD5 = null,
                byte[] Hash_SHA1 = null,
                byte[] Hash_SHA256 = null,
                byte[] Hash_SHA512 = null,
                string Package = null,
                string Package_Name = null,
                string Package_Group = null,
                string Package_Version = null,
                string Package_Title = null,
                string Package_Description = null,
                string Package_Summary = null,
                string Package_Url = null,
                string PackageIcon_Content_Type = null,
                string PackageIcon_Bits = null,
                string Readme_Type = null,
                string Readme_Text = null,
                string ReadmeHtml = null,
                int? SourceRepository_Id = null,
                int? SourceCommit_Id = null,
                string Project_Url = null,
                int? Created_Package_Version_Id = null,
                YNIndicator? Cached_Indicator2 = null,
                YNIndicator? Listed_Indicator2 = null,
                YNIndicator? Allow_Indicator2 = null,
                YNIndicator? Deprecated_Indicator = null,
                string DeprecationReason = null,
                string Package_Hash = null,
                string Metadata_JSON = null,
                string Title_Text = null,
                string Description_Text = null,
                string ReadMe_ContentType_Text = null,
                string License_Expression = null,
                YNIndicator? Enhanced_Indicator = null,
                YNIndicator? Deprecated_Indicator2 = null,
                string DeprecatedMessage = null,
                YNIndicator? Force_Indicator = null)
            {
                // Entries follow the argument order. Every YNIndicator goes out as
                // AnsiStringFixedLength, every byte[] as Binary, every id as Int32 and every size
                // or length as Int64. A new parameter should use the DbType its kind already uses.
                // A fresh array is built per call, so no parameter object is shared between
                // executions.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@FeedPackageVersion_Date", DbType.DateTime, -1, ParameterDirection.Input, FeedPackageVersion_Date),
                    new GenericDbParameter("@OperationsUser_Id", DbType.Int32, -1, ParameterDirection.Input, OperationsUser_Id),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                    new GenericDbParameter("@Value6", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value6),
                    new GenericDbParameter("@Value7", DbType.String, -1, ParameterDirection.Input, Value7),
                    new GenericDbParameter("@Value8", DbType.String, -1, ParameterDirection.Input, Value8),
                    new GenericDbParameter("@Value9", DbType.String, -1, ParameterDirection.Input, Value9),
                    new GenericDbParameter("@Value10", DbType.String, -1, ParameterDirection.Input, Value10),
                    new GenericDbParameter("@Value11", DbType.String, -1, ParameterDirection.Input, Value11),
                    new GenericDbParameter("@Value12", DbType.String, -1, ParameterDirection.Input, Value12),
                    new GenericDbParameter("@Value13", DbType.String, -1, ParameterDirection.Input, Value13),
                    new GenericDbParameter("@Value14", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value14),
                    new GenericDbParameter("@DeprecatedReason", DbType.String, -1, ParameterDirection.Input, DeprecatedReason),
                    new GenericDbParameter("@Value16", DbType.String, -1, ParameterDirection.Input, Value16),
                    new GenericDbParameter("@Value17", DbType.String, -1, ParameterDirection.Input, Value17),
                    new GenericDbParameter("@Value18", DbType.String, -1, ParameterDirection.Input, Value18),
                    new GenericDbParameter("@Length", DbType.Int64, -1, ParameterDirection.Input, Length),
                    new GenericDbParameter("@AssetDirectory_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, AssetDirectory_Indicator),
                    new GenericDbParameter("@PackageIndexCompleted_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, PackageIndexCompleted_Indicator),
                    new GenericDbParameter("@Pom", DbType.Binary, -1, ParameterDirection.Input, Pom),
                    new GenericDbParameter("@Md5_Hash", DbType.Binary, -1, ParameterDirection.Input, Md5_Hash),
                    new GenericDbParameter("@Sha1_Hash", DbType.Binary, -1, ParameterDirection.Input, Sha1_Hash),
                    new GenericDbParameter("@Sha256_Hash", DbType.Binary, -1, ParameterDirection.Input, Sha256_Hash),
                    new GenericDbParameter("@Sha512_Hash", DbType.Binary, -1, ParameterDirection.Input, Sha512_Hash),
                    new GenericDbParameter("@UploadedFrom", DbType.String, -1, ParameterDirection.Input, UploadedFrom),
                    new GenericDbParameter("@FileSize_Bytes", DbType.Int64, -1, ParameterDirection.Input, FileSize_Bytes),
                    new GenericDbParameter("@Publish_Date", DbType.DateTime, -1, ParameterDirection.Input, Publish_Date),
                    new GenericDbParameter("@PublishedBy", DbType.String, -1, ParameterDirection.Input, PublishedBy),
                    new GenericDbParameter("@Package_Size", DbType.Int64, -1, ParameterDirection.Input, Package_Size),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                    new GenericDbParameter("@Listed_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Listed_Indicator),
                    new GenericDbParameter("@Allow_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Allow_Indicator),
                    new GenericDbParameter("@Manifest", DbType.Binary, -1, ParameterDirection.Input, Manifest),
                    new GenericDbParameter("@Md5", DbType.Binary, -1, ParameterDirection.Input, Md5),
                    new GenericDbParameter("@Sha1", DbType.Binary, -1, ParameterDirection.Input, Sha1),
                    new GenericDbParameter("@Sha256", DbType.Binary, -1, ParameterDirection.Input, Sha256),
                    new GenericDbParameter("@Sha512", DbType.Binary, -1, ParameterDirection.Input, Sha512),
                    new GenericDbParameter("@File_Name", DbType.String, -1, ParameterDirection.Input, File_Name),
                    new GenericDbParameter("@Origin_Url", DbType.String, -1, ParameterDirection.Input, Origin_Url),
                    new GenericDbParameter("@Hash_MD5", DbType.Binary, -1, ParameterDirection.Input, Hash_MD5),
                    new GenericDbParameter("@Hash_SHA1", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA1),
                    new GenericDbParameter("@Hash_SHA256", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA256),
                    new GenericDbParameter("@Hash_SHA512", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA512),
                    new GenericDbParameter("@Package", DbType.String, -1, ParameterDirection.Input, Package),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Group", DbType.String, -1, ParameterDirection.Input, Package_Group),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Package_Title", DbType.String, -1, ParameterDirection.Input, Package_Title),
                    new GenericDbParameter("@Package_Description", DbType.String, -1, ParameterDirection.Input, Package_Description),
                    new GenericDbParameter("@Package_Summary", DbType.String, -1, ParameterDirection.Input, Package_Summary),
                    new GenericDbParameter("@Package_Url", DbType.String, -1, ParameterDirection.Input, Package_Url),
                    new GenericDbParameter("@PackageIcon_Content_Type", DbType.String, -1, ParameterDirection.Input, PackageIcon_Content_Type),
                    new GenericDbParameter("@PackageIcon_Bits", DbType.String, -1, ParameterDirection.Input, PackageIcon_Bits),
                    new GenericDbParameter("@Readme_Type", DbType.String, -1, ParameterDirection.Input, Readme_Type),
                    new GenericDbParameter("@Readme_Text", DbType.String, -1, ParameterDirection.Input, Readme_Text),
                    new GenericDbParameter("@ReadmeHtml", DbType.String, -1, ParameterDirection.Input, ReadmeHtml),
                    new GenericDbParameter("@SourceRepository_Id", DbType.Int32, -1, ParameterDirection.Input, SourceRepository_Id),
                    new GenericDbParameter("@SourceCommit_Id", DbType.Int32, -1, ParameterDirection.Input, SourceCommit_Id),
                    new GenericDbParameter("@Project_Url", DbType.String, -1, ParameterDirection.Input, Project_Url),
                    new GenericDbParameter("@Created_Package_Version_Id", DbType.Int32, -1, ParameterDirection.Input, Created_Package_Version_Id),
                    new GenericDbParameter("@Cached_Indicator2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator2),
                    new GenericDbParameter("@Listed_Indicator2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Listed_Indicator2),
                    new GenericDbParameter("@Allow_Indicator2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Allow_Indicator2),
                    new GenericDbParameter("@Deprecated_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Deprecated_Indicator),
                    new GenericDbParameter("@DeprecationReason", DbType.String, -1, ParameterDirection.Input, DeprecationReason),
                    new GenericDbParameter("@Package_Hash", DbType.String, -1, ParameterDirection.Input, Package_Hash),
                    new GenericDbParameter("@Metadata_JSON", DbType.String, -1, ParameterDirection.Input, Metadata_JSON),
                    new GenericDbParameter("@Title_Text", DbType.String, -1, ParameterDirection.Input, Title_Text),
                    new GenericDbParameter("@Description_Text", DbType.String, -1, ParameterDirection.Input, Description_Text),
                    new GenericDbParameter("@ReadMe_ContentType_Text", DbType.String, -1, ParameterDirection.Input, ReadMe_ContentType_Text),
                    new GenericDbParameter("@License_Expression", DbType.String, -1, ParameterDirection.Input, License_Expression),
                    new GenericDbParameter("@Enhanced_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Enhanced_Indicator),
                    new GenericDbParameter("@Deprecated_Indicator2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Deprecated_Indicator2),
                    new GenericDbParameter("@DeprecatedMessage", DbType.String, -1, ParameterDirection.Input, DeprecatedMessage),
                    new GenericDbParameter("@Force_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Force_Indicator),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_DeletePackageVersion(
                int? Feed_Id,
                int? PackageVersion_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_GetAnalysis(
                int? Feed_Id,
                int? Package_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Id", DbType.Int32, -1, ParameterDirection.Input, Package_Id),
                };
            }
            /// <summary>
            /// One String parameter carries the whole comma list; it is not split or validated
            /// here.
            /// </summary>
            public static GenericDbParameter[] FeedPackageVersions_GetAnalysisStatistics(
                string FeedIdsCommaSeparated)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedIdsCommaSeparated", DbType.String, -1, ParameterDirection.Input, FeedIdsCommaSeparated),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_GetEdgeNodeData(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// StableOnly goes out as a fixed-length ANSI string like the other indicators, and
            /// SearchTerm is sent unchanged.
            /// </summary>
            public static GenericDbParameter[] FeedPackageVersions_GetLatestPackageVersions(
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
            public static GenericDbParameter[] FeedPackageVersions_GetPackageFromFileName(
                int? Feed_Id,
                string File_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@File_Name", DbType.String, -1, ParameterDirection.Input, File_Name),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_GetPackageVersion(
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
            /// <summary>
            /// The name id and the type, group and name strings are all sent, with unset ones going
            /// as null.
            /// </summary>
            public static GenericDbParameter[] FeedPackageVersions_GetPackageVersions(
                int? Feed_Id,
                int? PackageName_Id = null,
                string PackageType_Name = null,
                string PackageGroup_Name = null,
                string Package_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_GetPackageVersionsByQualifier(
                int? Feed_Id,
                string Qualifier_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                };
            }
            /// <summary>
            /// All four filters default to null and are always present in the array, so the
            /// procedure receives four parameters on every call.
            /// </summary>
            public static GenericDbParameter[] FeedPackageVersions_GetPackagesWithAnalysis(
                string FeedIds_Csv = null,
                string Result_Code = null,
                int? SinceDays_Count = null,
                int? Row_Count = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedIds_Csv", DbType.String, -1, ParameterDirection.Input, FeedIds_Csv),
                    new GenericDbParameter("@Result_Code", DbType.String, -1, ParameterDirection.Input, Result_Code),
                    new GenericDbParameter("@SinceDays_Count", DbType.Int32, -1, ParameterDirection.Input, SinceDays_Count),
                    new GenericDbParameter("@Row_Count", DbType.Int32, -1, ParameterDirection.Input, Row_Count),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_GetRetentionPackages(
                int? Feed_Id,
                YNIndicator? CachedOnly_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@CachedOnly_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, CachedOnly_Indicator),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_GetTotalSize(
                int? Feed_Id,
                long? Feed_Size = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Feed_Size", DbType.Int64, -1, ParameterDirection.InputOutput, Feed_Size),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_GetUniqueQualifiers(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Download_Count and Package_Size are Int64 here, while the download count in
            /// OverrideMetadata is Int32.
            /// </summary>
            public static GenericDbParameter[] FeedPackageVersions_ImportData(
                int? Feed_Id,
                string PackageType_Name = null,
                string PackageGroup_Name = null,
                string Package_Name = null,
                string Package_Version = null,
                string Qualifier_Text = null,
                DateTime? Published_Date = null,
                long? Package_Size = null,
                long? Download_Count = null,
                DateTime? LastDownloaded_Date = null,
                YNIndicator? Cached_Indicator = null,
                YNIndicator? Listed_Indicator = null,
                VarBinaryInput Manifest_Bytes = default,
                byte[] Hash_MD5_Bytes = null,
                byte[] Hash_SHA1_Bytes = null,
                byte[] Hash_SHA256_Bytes = null,
                byte[] Hash_SHA512_Bytes = null,
                string FileName_Text = null,
                int? PackageName_Id = null)
            {
                // @PackageName_Id is InputOutput so a value can come back from the procedure;
                // every other parameter is Input only. Manifest_Bytes is sent as Binary, the same
                // as the byte[] hashes.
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
                    new GenericDbParameter("@FileName_Text", DbType.String, -1, ParameterDirection.Input, FileName_Text),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageName_Id),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_MergePackageVersion(
                int? Feed_Id,
                int? Source_PackageVersion_Id,
                int? Target_PackageVersion_Id,
                string SourceAction_Code = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Source_PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, Source_PackageVersion_Id),
                    new GenericDbParameter("@Target_PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, Target_PackageVersion_Id),
                    new GenericDbParameter("@SourceAction_Code", DbType.String, -1, ParameterDirection.InputOutput, SourceAction_Code),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_OverrideMetadata(
                int? Feed_Id,
                int? PackageVersion_Id,
                DateTime? LastDownloaded_Date = null,
                int? Download_Count = null,
                DateTime? Published_Date = null,
                string PublishedBy_User_Name = null,
                string Origin_Url = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@LastDownloaded_Date", DbType.DateTime, -1, ParameterDirection.Input, LastDownloaded_Date),
                    new GenericDbParameter("@Download_Count", DbType.Int32, -1, ParameterDirection.Input, Download_Count),
                    new GenericDbParameter("@Published_Date", DbType.DateTime, -1, ParameterDirection.Input, Published_Date),
                    new GenericDbParameter("@PublishedBy_User_Name", DbType.String, -1, ParameterDirection.Input, PublishedBy_User_Name),
                    new GenericDbParameter("@Origin_Url", DbType.String, -1, ParameterDirection.Input, Origin_Url),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_RecordDownload(
                int? Feed_Id,
                int? PackageVersion_Id,
                int? PackageName_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                };
            }
            /// <summary>
            /// Takes the non-generic IEnumerable, so one method serves any entry type; every
            /// IEnumerable&lt;T&gt; converts to it implicitly.
            /// </summary>
            public static GenericDbParameter[] FeedPackageVersions_RecordDownloadBulk(
                System.Collections.IEnumerable Downloads_Table)
            {
                // Built with the two-argument constructor, so no DbType, size or direction is
                // given, unlike every other parameter built here.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Downloads_Table", Downloads_Table),
                };
            }
            public static GenericDbParameter[] FeedPackageVersions_SetAnalysis(
                int? Feed_Id,
                int? PackageVersion_Id,
                string Result_Code,
                string Detail_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@Result_Code", DbType.String, -1, ParameterDirection.Input, Result_Code),
                    new GenericDbParameter("@Detail_Text", DbType.String, -1, ParameterDirection.Input, Detail_Text),
                };
            }
        }
    }
}
