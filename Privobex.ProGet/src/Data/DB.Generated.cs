using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Data;


namespace Privobex.ProGet.Data
{
    /// <summary>
    /// Provides database access.
    /// </summary>
    public static partial class DB
    {
        /// <summary>
        /// Represents a scope in which database procedures can be invoked.
        /// </summary>
        public partial class Context : ProGetDatabaseContext
        {
            /// <summary>
            /// Invokes the <c>FeedPackageVersions_GetPackagesWithAnalysis</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="FeedIds_Csv">(nullable string) </param>
            /// <param name="Result_Code">(nullable string) </param>
            /// <param name="SinceDays_Count">(nullable int) </param>
            /// <param name="Row_Count">(nullable int) </param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedPackageVersions_WithAnalysis"/> table.</returns>
            public IEnumerable<Tables.FeedPackageVersions_WithAnalysis> FeedPackageVersions_GetPackagesWithAnalysis(string FeedIds_Csv = null, string Result_Code = null, int? SinceDays_Count = null, int? Row_Count = null)
            {
                // The synchronous form hands back an IEnumerable, while the asynchronous form
                // below hands back a completed IList. Callers that need a count or a second pass
                // should use the list form or materialize this one. Every filter defaults to null,
                // so a call with no arguments passes nulls for all four and leaves the filtering
                // to the procedure. FeedIds_Csv is a single string, so several feed ids must be
                // joined by the caller in the form the procedure expects.
                return this.EnumerateTable<Tables.FeedPackageVersions_WithAnalysis>("FeedPackageVersions_GetPackagesWithAnalysis", ArgFactory.FeedPackageVersions_GetPackagesWithAnalysis(FeedIds_Csv, Result_Code, SinceDays_Count, Row_Count));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_GetPackagesWithAnalysis</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="FeedIds_Csv">(nullable string) </param>
            /// <param name="Result_Code">(nullable string) </param>
            /// <param name="SinceDays_Count">(nullable int) </param>
            /// <param name="Row_Count">(nullable int) </param>
            /// <returns>List of the <see cref="Tables.FeedPackageVersions_WithAnalysis"/> table.</returns>
            public Task<IList<Tables.FeedPackageVersions_WithAnalysis>> FeedPackageVersions_GetPackagesWithAnalysisAsync(string FeedIds_Csv = null, string Result_Code = null, int? SinceDays_Count = null, int? Row_Count = null)
            {
                // Uses the same argument factory as the synchronous form, so both send identical
                // parameters; only the result shape differs.
                return this.ExecuteTableAsync<Tables.FeedPackageVersions_WithAnalysis>("FeedPackageVersions_GetPackagesWithAnalysis", ArgFactory.FeedPackageVersions_GetPackagesWithAnalysis(FeedIds_Csv, Result_Code, SinceDays_Count, Row_Count));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_GetPackageVersion</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="PackageType_Name">(nullable string) </param>
            /// <param name="PackageGroup_Name">(nullable string) </param>
            /// <param name="Package_Name">(nullable string) </param>
            /// <param name="Package_Version">(nullable string) </param>
            /// <param name="Qualifier_Text">(nullable string) </param>
            /// <returns><see cref="Tables.FeedPackageVersions_Extended"/> containing the results, or <em>null</em> if no results were returned.</returns>
            public Tables.FeedPackageVersions_Extended FeedPackageVersions_GetPackageVersion(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
            {
                // Feed_Id and PackageVersion_Id have no defaults and must always be passed, even
                // as null. The name-based arguments are optional, which lets one call look a
                // version up either by id or by type, group, name, version and qualifier. When no
                // row matches, the result is null rather than an exception, so callers must check
                // it.
                return this.ExecuteRow<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageVersion", ArgFactory.FeedPackageVersions_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_GetPackageVersion</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="PackageType_Name">(nullable string) </param>
            /// <param name="PackageGroup_Name">(nullable string) </param>
            /// <param name="Package_Name">(nullable string) </param>
            /// <param name="Package_Version">(nullable string) </param>
            /// <param name="Qualifier_Text">(nullable string) </param>
            /// <returns>Task object returning <see cref="Tables.FeedPackageVersions_Extended"/> containing the results, or <em>null</em> if no results were returned.</returns>
            public Task<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageVersionAsync(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
            {
                // Returns a null task result when no row matches, the same as the synchronous
                // form.
                return this.ExecuteRowAsync<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageVersion", ArgFactory.FeedPackageVersions_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_GetPackageVersions</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageName_Id">(nullable int) Package name identifier.</param>
            /// <param name="PackageType_Name">(nullable string) </param>
            /// <param name="PackageGroup_Name">(nullable string) </param>
            /// <param name="Package_Name">(nullable string) </param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedPackageVersions_Extended"/> table.</returns>
            public IEnumerable<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageVersions(int? Feed_Id, int? PackageName_Id = null, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null)
            {
                // PackageName_Id and the three name arguments are optional, so a package can be
                // chosen by id or by name. Feed_Id must still be given positionally.
                return this.EnumerateTable<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageVersions", ArgFactory.FeedPackageVersions_GetPackageVersions(Feed_Id, PackageName_Id, PackageType_Name, PackageGroup_Name, Package_Name));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_GetPackageVersions</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageName_Id">(nullable int) Package name identifier.</param>
            /// <param name="PackageType_Name">(nullable string) </param>
            /// <param name="PackageGroup_Name">(nullable string) </param>
            /// <param name="Package_Name">(nullable string) </param>
            /// <returns>List of the <see cref="Tables.FeedPackageVersions_Extended"/> table.</returns>
            public Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetPackageVersionsAsync(int? Feed_Id, int? PackageName_Id = null, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null)
            {
                // The list is complete when the task finishes, unlike the enumerable from the
                // synchronous form.
                return this.ExecuteTableAsync<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageVersions", ArgFactory.FeedPackageVersions_GetPackageVersions(Feed_Id, PackageName_Id, PackageType_Name, PackageGroup_Name, Package_Name));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_GetPackageVersionsByQualifier</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Qualifier_Text">(string) </param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedPackageVersions_Extended"/> table.</returns>
            public IEnumerable<Tables.FeedPackageVersions_Extended> FeedPackageVersions_GetPackageVersionsByQualifier(int? Feed_Id, string Qualifier_Text)
            {
                // Qualifier_Text has no default here, unlike in the other lookups, so every caller
                // must supply it explicitly.
                return this.EnumerateTable<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageVersionsByQualifier", ArgFactory.FeedPackageVersions_GetPackageVersionsByQualifier(Feed_Id, Qualifier_Text));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_GetPackageVersionsByQualifier</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Qualifier_Text">(string) </param>
            /// <returns>List of the <see cref="Tables.FeedPackageVersions_Extended"/> table.</returns>
            public Task<IList<Tables.FeedPackageVersions_Extended>> FeedPackageVersions_GetPackageVersionsByQualifierAsync(int? Feed_Id, string Qualifier_Text)
            {
                return this.ExecuteTableAsync<Tables.FeedPackageVersions_Extended>("FeedPackageVersions_GetPackageVersionsByQualifier", ArgFactory.FeedPackageVersions_GetPackageVersionsByQualifier(Feed_Id, Qualifier_Text));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_GetRetentionPackages</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="CachedOnly_Indicator">(nullable Y/N) </param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedPackageVersions_Retention"/> table.</returns>
            public IEnumerable<Tables.FeedPackageVersions_Retention> FeedPackageVersions_GetRetentionPackages(int? Feed_Id, YNIndicator? CachedOnly_Indicator)
            {
                // CachedOnly_Indicator has no default and must be passed, even as null. Null, Y
                // and N each reach the procedure as distinct values.
                return this.EnumerateTable<Tables.FeedPackageVersions_Retention>("FeedPackageVersions_GetRetentionPackages", ArgFactory.FeedPackageVersions_GetRetentionPackages(Feed_Id, CachedOnly_Indicator));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_GetRetentionPackages</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="CachedOnly_Indicator">(nullable Y/N) </param>
            /// <returns>List of the <see cref="Tables.FeedPackageVersions_Retention"/> table.</returns>
            public Task<IList<Tables.FeedPackageVersions_Retention>> FeedPackageVersions_GetRetentionPackagesAsync(int? Feed_Id, YNIndicator? CachedOnly_Indicator)
            {
                return this.ExecuteTableAsync<Tables.FeedPackageVersions_Retention>("FeedPackageVersions_GetRetentionPackages", ArgFactory.FeedPackageVersions_GetRetentionPackages(Feed_Id, CachedOnly_Indicator));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_GetTotalSize</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Feed_Size">(nullable long) </param>
            /// <returns>(nullable long) </returns>
            public long? FeedPackageVersions_GetTotalSize(int? Feed_Id, long? Feed_Size = null)
            {
                // The trailing 1 matches the zero-based position of Feed_Size in the argument
                // list, so the scalar result appears to be read from that argument. If the
                // argument order of this procedure changes, this index must change with it.
                return this.ExecuteScalar<long?>("FeedPackageVersions_GetTotalSize", ArgFactory.FeedPackageVersions_GetTotalSize(Feed_Id, Feed_Size), 1);
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_GetTotalSize</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Feed_Size">(nullable long) </param>
            /// <returns>Task object returning (nullable long) </returns>
            public Task<long?> FeedPackageVersions_GetTotalSizeAsync(int? Feed_Id, long? Feed_Size = null)
            {
                // The 1 must match the synchronous call. It is the zero-based position of
                // Feed_Size, and both forms have to read the same argument.
                return this.ExecuteScalarAsync<long?>("FeedPackageVersions_GetTotalSize", ArgFactory.FeedPackageVersions_GetTotalSize(Feed_Id, Feed_Size), 1);
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_GetUniqueQualifiers</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedPackageVersions_Qualifiers"/> table.</returns>
            public IEnumerable<Tables.FeedPackageVersions_Qualifiers> FeedPackageVersions_GetUniqueQualifiers(int? Feed_Id)
            {
                return this.EnumerateTable<Tables.FeedPackageVersions_Qualifiers>("FeedPackageVersions_GetUniqueQualifiers", ArgFactory.FeedPackageVersions_GetUniqueQualifiers(Feed_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_GetUniqueQualifiers</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <returns>List of the <see cref="Tables.FeedPackageVersions_Qualifiers"/> table.</returns>
            public Task<IList<Tables.FeedPackageVersions_Qualifiers>> FeedPackageVersions_GetUniqueQualifiersAsync(int? Feed_Id)
            {
                return this.ExecuteTableAsync<Tables.FeedPackageVersions_Qualifiers>("FeedPackageVersions_GetUniqueQualifiers", ArgFactory.FeedPackageVersions_GetUniqueQualifiers(Feed_Id));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_ImportData</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(int) Feed identifier.</param>
            /// <param name="PackageType_Name">(string) </param>
            /// <param name="PackageGroup_Name">(string) </param>
            /// <param name="Package_Name">(string) </param>
            /// <param name="Package_Version">(string) </param>
            /// <param name="Qualifier_Text">(string) </param>
            /// <param name="Published_Date">(nullable DateTime) </param>
            /// <param name="Package_Size">(nullable long) </param>
            /// <param name="Download_Count">(nullable long) </param>
            /// <param name="LastDownloaded_Date">(nullable DateTime) </param>
            /// <param name="Cached_Indicator">(nullable Y/N) </param>
            /// <param name="Listed_Indicator">(nullable Y/N) </param>
            /// <param name="Manifest_Bytes">(varbinary) </param>
            /// <param name="Hash_MD5_Bytes">(binary) </param>
            /// <param name="Hash_SHA1_Bytes">(binary) </param>
            /// <param name="Hash_SHA256_Bytes">(binary) </param>
            /// <param name="Hash_SHA512_Bytes">(binary) </param>
            /// <param name="FileName_Text">(nullable string) </param>
            /// <param name="PackageName_Id">(nullable int) </param>
            /// <returns><see cref="int"/> containing the results.</returns>
            public int? FeedPackageVersions_ImportData(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, string FileName_Text, int? PackageName_Id = null)
            {
                // The trailing 18 matches the zero-based position of PackageName_Id, the
                // nineteenth and last argument, so the returned int comes from that slot. Adding
                // or reordering an argument before it means updating this number in both the
                // synchronous and asynchronous forms.
                return this.ExecuteScalar<int?>("FeedPackageVersions_ImportData", ArgFactory.FeedPackageVersions_ImportData(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, FileName_Text, PackageName_Id), 18);
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_ImportData</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(int) Feed identifier.</param>
            /// <param name="PackageType_Name">(string) </param>
            /// <param name="PackageGroup_Name">(string) </param>
            /// <param name="Package_Name">(string) </param>
            /// <param name="Package_Version">(string) </param>
            /// <param name="Qualifier_Text">(string) </param>
            /// <param name="Published_Date">(nullable DateTime) </param>
            /// <param name="Package_Size">(nullable long) </param>
            /// <param name="Download_Count">(nullable long) </param>
            /// <param name="LastDownloaded_Date">(nullable DateTime) </param>
            /// <param name="Cached_Indicator">(nullable Y/N) </param>
            /// <param name="Listed_Indicator">(nullable Y/N) </param>
            /// <param name="Manifest_Bytes">(varbinary) </param>
            /// <param name="Hash_MD5_Bytes">(binary) </param>
            /// <param name="Hash_SHA1_Bytes">(binary) </param>
            /// <param name="Hash_SHA256_Bytes">(binary) </param>
            /// <param name="Hash_SHA512_Bytes">(binary) </param>
            /// <param name="FileName_Text">(nullable string) </param>
            /// <param name="PackageName_Id">(nullable int) </param>
            /// <returns>Task object returning <see cref="int"/> containing the results.</returns>
            public Task<int?> FeedPackageVersions_ImportDataAsync(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, string FileName_Text, int? PackageName_Id = null)
            {
                // The 18 is the same zero-based index of PackageName_Id used by the synchronous
                // form. Keep the two in step, or the two forms will return different values for
                // one call.
                return this.ExecuteScalarAsync<int?>("FeedPackageVersions_ImportData", ArgFactory.FeedPackageVersions_ImportData(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, FileName_Text, PackageName_Id), 18);
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_MergePackageVersion</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="Source_PackageVersion_Id">(nullable int) </param>
            /// <param name="Target_PackageVersion_Id">(nullable int) </param>
            /// <param name="SourceAction_Code">(string) </param>
            /// <returns>(string) </returns>
            public string FeedPackageVersions_MergePackageVersion(int? Feed_Id, int? Source_PackageVersion_Id, int? Target_PackageVersion_Id, string SourceAction_Code = null)
            {
                // The trailing 3 matches the zero-based position of SourceAction_Code, so the
                // string result is read from that argument. When SourceAction_Code is left null,
                // the caller still gets whatever the procedure puts there.
                return this.ExecuteScalar<string>("FeedPackageVersions_MergePackageVersion", ArgFactory.FeedPackageVersions_MergePackageVersion(Feed_Id, Source_PackageVersion_Id, Target_PackageVersion_Id, SourceAction_Code), 3);
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_MergePackageVersion</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="Source_PackageVersion_Id">(nullable int) </param>
            /// <param name="Target_PackageVersion_Id">(nullable int) </param>
            /// <param name="SourceAction_Code">(string) </param>
            /// <returns>Task object returning (string) </returns>
            public Task<string> FeedPackageVersions_MergePackageVersionAsync(int? Feed_Id, int? Source_PackageVersion_Id, int? Target_PackageVersion_Id, string SourceAction_Code = null)
            {
                // The 3 must stay equal to the synchronous form's index of SourceAction_Code.
                return this.ExecuteScalarAsync<string>("FeedPackageVersions_MergePackageVersion", ArgFactory.FeedPackageVersions_MergePackageVersion(Feed_Id, Source_PackageVersion_Id, Target_PackageVersion_Id, SourceAction_Code), 3);
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_OverrideMetadata</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="LastDownloaded_Date">(nullable DateTime) </param>
            /// <param name="Download_Count">(nullable int) </param>
            /// <param name="Published_Date">(nullable DateTime) </param>
            /// <param name="PublishedBy_User_Name">(string) </param>
            /// <param name="Origin_Url">(string) </param>
            public void FeedPackageVersions_OverrideMetadata(int? Feed_Id, int? PackageVersion_Id, DateTime? LastDownloaded_Date = null, int? Download_Count = null, DateTime? Published_Date = null, string PublishedBy_User_Name = null, string Origin_Url = null)
            {
                // Every metadata argument after PackageVersion_Id defaults to null, so a caller
                // can set only the fields it names. Whether a null leaves a stored value unchanged
                // is decided by the procedure. Download_Count is an int here but a long in
                // ImportData, so counts above int.MaxValue cannot be passed through this call.
                this.ExecuteNonQuery("FeedPackageVersions_OverrideMetadata", ArgFactory.FeedPackageVersions_OverrideMetadata(Feed_Id, PackageVersion_Id, LastDownloaded_Date, Download_Count, Published_Date, PublishedBy_User_Name, Origin_Url));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_OverrideMetadata</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="LastDownloaded_Date">(nullable DateTime) </param>
            /// <param name="Download_Count">(nullable int) </param>
            /// <param name="Published_Date">(nullable DateTime) </param>
            /// <param name="PublishedBy_User_Name">(string) </param>
            /// <param name="Origin_Url">(string) </param>
            /// <returns>Task object.</returns>
            public Task FeedPackageVersions_OverrideMetadataAsync(int? Feed_Id, int? PackageVersion_Id, DateTime? LastDownloaded_Date = null, int? Download_Count = null, DateTime? Published_Date = null, string PublishedBy_User_Name = null, string Origin_Url = null)
            {
                return this.ExecuteNonQueryAsync("FeedPackageVersions_OverrideMetadata", ArgFactory.FeedPackageVersions_OverrideMetadata(Feed_Id, PackageVersion_Id, LastDownloaded_Date, Download_Count, Published_Date, PublishedBy_User_Name, Origin_Url));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_RecordDownload</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="PackageName_Id">(nullable int) Package name identifier.</param>
            public void FeedPackageVersions_RecordDownload(int? Feed_Id, int? PackageVersion_Id, int? PackageName_Id)
            {
                // All three ids are required positionally. This records a single download; for
                // many downloads at once, the bulk form takes one table argument.
                this.ExecuteNonQuery("FeedPackageVersions_RecordDownload", ArgFactory.FeedPackageVersions_RecordDownload(Feed_Id, PackageVersion_Id, PackageName_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_RecordDownload</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="PackageName_Id">(nullable int) Package name identifier.</param>
            /// <returns>Task object.</returns>
            public Task FeedPackageVersions_RecordDownloadAsync(int? Feed_Id, int? PackageVersion_Id, int? PackageName_Id)
            {
                return this.ExecuteNonQueryAsync("FeedPackageVersions_RecordDownload", ArgFactory.FeedPackageVersions_RecordDownload(Feed_Id, PackageVersion_Id, PackageName_Id));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_RecordDownloadBulk</c> procedure.
            /// </summary>
            /// <typeparam name="TPackageDownloadEntry">type of IPackageDownloadEntry</typeparam>
            /// <param name="Downloads_Table">(table) </param>
            public void FeedPackageVersions_RecordDownloadBulk<TPackageDownloadEntry>(IEnumerable<TPackageDownloadEntry> Downloads_Table) where TPackageDownloadEntry : TableTypes.IPackageDownloadEntry
            {
                // The whole Downloads_Table sequence goes to the procedure as a single table
                // argument, in one call. The generic constraint means any element type
                // implementing IPackageDownloadEntry can be passed without copying it into a fixed
                // class first.
                this.ExecuteNonQuery("FeedPackageVersions_RecordDownloadBulk", ArgFactory.FeedPackageVersions_RecordDownloadBulk(Downloads_Table));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_RecordDownloadBulk</c> procedure.
            /// </summary>
            /// <typeparam name="TPackageDownloadEntry">type of IPackageDownloadEntry</typeparam>
            /// <param name="Downloads_Table">(table) </param>
            /// <returns>Task object.</returns>
            public Task FeedPackageVersions_RecordDownloadBulkAsync<TPackageDownloadEntry>(IEnumerable<TPackageDownloadEntry> Downloads_Table) where TPackageDownloadEntry : TableTypes.IPackageDownloadEntry
            {
                // This takes the same table argument as the synchronous bulk form.
                return this.ExecuteNonQueryAsync("FeedPackageVersions_RecordDownloadBulk", ArgFactory.FeedPackageVersions_RecordDownloadBulk(Downloads_Table));
            }

            /// <summary>
            /// Invokes the <c>FeedPackageVersions_SetAnalysis</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="Result_Code">(string) </param>
            /// <param name="Detail_Text">(string) </param>
            public void FeedPackageVersions_SetAnalysis(int? Feed_Id, int? PackageVersion_Id, string Result_Code, string Detail_Text)
            {
                // Result_Code and Detail_Text have no defaults, so both must be passed, even as
                // null. Result_Code is also the filter accepted by
                // FeedPackageVersions_GetPackagesWithAnalysis.
                this.ExecuteNonQuery("FeedPackageVersions_SetAnalysis", ArgFactory.FeedPackageVersions_SetAnalysis(Feed_Id, PackageVersion_Id, Result_Code, Detail_Text));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedPackageVersions_SetAnalysis</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="PackageVersion_Id">(nullable int) Package version identifier.</param>
            /// <param name="Result_Code">(string) </param>
            /// <param name="Detail_Text">(string) </param>
            /// <returns>Task object.</returns>
            public Task FeedPackageVersions_SetAnalysisAsync(int? Feed_Id, int? PackageVersion_Id, string Result_Code, string Detail_Text)
            {
                return this.ExecuteNonQueryAsync("FeedPackageVersions_SetAnalysis", ArgFactory.FeedPackageVersions_SetAnalysis(Feed_Id, PackageVersion_Id, Result_Code, Detail_Text));
            }

            /// <summary>
            /// Invokes the <c>FeedReplications_CreateOrUpdateReplication</c> procedure and returns the results.
            /// </summary>
            /// <param name="FeedReplication_Configuration">(nullable string) </param>
            /// <param name="Draft_Indicator">(Y/N) </param>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            /// <returns>(nullable int) </returns>
            public int? FeedReplications_CreateOrUpdateReplication(string FeedReplication_Configuration, YNIndicator? Draft_Indicator = null, int? FeedReplication_Id = null)
            {
                // The trailing 2 matches the zero-based position of FeedReplication_Id. The
                // returned id therefore comes from that argument, whether the call creates a
                // replication (id passed as null) or updates one (id given).
                return this.ExecuteScalar<int?>("FeedReplications_CreateOrUpdateReplication", ArgFactory.FeedReplications_CreateOrUpdateReplication(FeedReplication_Configuration, Draft_Indicator, FeedReplication_Id), 2);
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedReplications_CreateOrUpdateReplication</c> procedure and returns the results.
            /// </summary>
            /// <param name="FeedReplication_Configuration">(nullable string) </param>
            /// <param name="Draft_Indicator">(Y/N) </param>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            /// <returns>Task object returning (nullable int) </returns>
            public Task<int?> FeedReplications_CreateOrUpdateReplicationAsync(string FeedReplication_Configuration, YNIndicator? Draft_Indicator = null, int? FeedReplication_Id = null)
            {
                // The 2 is the zero-based index of FeedReplication_Id, and it must match the
                // synchronous form.
                return this.ExecuteScalarAsync<int?>("FeedReplications_CreateOrUpdateReplication", ArgFactory.FeedReplications_CreateOrUpdateReplication(FeedReplication_Configuration, Draft_Indicator, FeedReplication_Id), 2);
            }

            /// <summary>
            /// Invokes the <c>FeedReplications_DeleteReplication</c> procedure.
            /// </summary>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            public void FeedReplications_DeleteReplication(int? FeedReplication_Id)
            {
                // The only input is FeedReplication_Id.
                this.ExecuteNonQuery("FeedReplications_DeleteReplication", ArgFactory.FeedReplications_DeleteReplication(FeedReplication_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedReplications_DeleteReplication</c> procedure.
            /// </summary>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            /// <returns>Task object.</returns>
            public Task FeedReplications_DeleteReplicationAsync(int? FeedReplication_Id)
            {
                return this.ExecuteNonQueryAsync("FeedReplications_DeleteReplication", ArgFactory.FeedReplications_DeleteReplication(FeedReplication_Id));
            }

            /// <summary>
            /// Invokes the <c>FeedReplications_GetReplication</c> procedure and returns the results.
            /// </summary>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            /// <returns><see cref="Tables.FeedReplications"/> containing the results, or <em>null</em> if no results were returned.</returns>
            public Tables.FeedReplications FeedReplications_GetReplication(int? FeedReplication_Id)
            {
                // Returns null when no replication has the given id.
                return this.ExecuteRow<Tables.FeedReplications>("FeedReplications_GetReplication", ArgFactory.FeedReplications_GetReplication(FeedReplication_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedReplications_GetReplication</c> procedure and returns the results.
            /// </summary>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            /// <returns>Task object returning <see cref="Tables.FeedReplications"/> containing the results, or <em>null</em> if no results were returned.</returns>
            public Task<Tables.FeedReplications> FeedReplications_GetReplicationAsync(int? FeedReplication_Id)
            {
                return this.ExecuteRowAsync<Tables.FeedReplications>("FeedReplications_GetReplication", ArgFactory.FeedReplications_GetReplication(FeedReplication_Id));
            }

            /// <summary>
            /// Invokes the <c>FeedReplications_GetReplications</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedReplications"/> table.</returns>
            public IEnumerable<Tables.FeedReplications> FeedReplications_GetReplications()
            {
                // Takes no arguments and returns every row the procedure yields.
                return this.EnumerateTable<Tables.FeedReplications>("FeedReplications_GetReplications", ArgFactory.FeedReplications_GetReplications());
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedReplications_GetReplications</c> procedure and returns the results as a list.
            /// </summary>
            /// <returns>List of the <see cref="Tables.FeedReplications"/> table.</returns>
            public Task<IList<Tables.FeedReplications>> FeedReplications_GetReplicationsAsync()
            {
                return this.ExecuteTableAsync<Tables.FeedReplications>("FeedReplications_GetReplications", ArgFactory.FeedReplications_GetReplications());
            }

            /// <summary>
            /// Invokes the <c>FeedReplications_PurgeDrafts</c> procedure.
            /// </summary>
            /// <param name="Before_Date">(nullable DateTime) </param>
            public void FeedReplications_PurgeDrafts(DateTime? Before_Date)
            {
                // Before_Date is required positionally but may be null. The cut-off applied for
                // null is up to the procedure.
                this.ExecuteNonQuery("FeedReplications_PurgeDrafts", ArgFactory.FeedReplications_PurgeDrafts(Before_Date));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedReplications_PurgeDrafts</c> procedure.
            /// </summary>
            /// <param name="Before_Date">(nullable DateTime) </param>
            /// <returns>Task object.</returns>
            public Task FeedReplications_PurgeDraftsAsync(DateTime? Before_Date)
            {
                return this.ExecuteNonQueryAsync("FeedReplications_PurgeDrafts", ArgFactory.FeedReplications_PurgeDrafts(Before_Date));
            }

            /// <summary>
            /// Invokes the <c>FeedReplications_SetLastRunDate</c> procedure.
            /// </summary>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            public void FeedReplications_SetLastRunDate(int? FeedReplication_Id)
            {
                // No date is passed, so the last-run time is set on the database side rather than
                // from the caller's clock.
                this.ExecuteNonQuery("FeedReplications_SetLastRunDate", ArgFactory.FeedReplications_SetLastRunDate(FeedReplication_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedReplications_SetLastRunDate</c> procedure.
            /// </summary>
            /// <param name="FeedReplication_Id">(nullable int) </param>
            /// <returns>Task object.</returns>
            public Task FeedReplications_SetLastRunDateAsync(int? FeedReplication_Id)
            {
                return this.ExecuteNonQueryAsync("FeedReplications_SetLastRunDate", ArgFactory.FeedReplications_SetLastRunDate(FeedReplication_Id));
            }

            /// <summary>
            /// Invokes the <c>FeedRetentionRules_CreateOrUpdateRule</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="FeedRetention_Configuration">(nullable string) </param>
            /// <param name="Active_Indicator">(Y/N) </param>
            /// <param name="Sequence_Number">(nullable int) </param>
            /// <returns>(nullable int) </returns>
            public int? FeedRetentionRules_CreateOrUpdateRule(int? Feed_Id, string FeedRetention_Configuration = null, YNIndicator? Active_Indicator = null, int? Sequence_Number = null)
            {
                // The trailing 3 matches the zero-based position of Sequence_Number, so the rule's
                // sequence number is what comes back. With Sequence_Number left null, the returned
                // value is the one the procedure assigns.
                return this.ExecuteScalar<int?>("FeedRetentionRules_CreateOrUpdateRule", ArgFactory.FeedRetentionRules_CreateOrUpdateRule(Feed_Id, FeedRetention_Configuration, Active_Indicator, Sequence_Number), 3);
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedRetentionRules_CreateOrUpdateRule</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="FeedRetention_Configuration">(nullable string) </param>
            /// <param name="Active_Indicator">(Y/N) </param>
            /// <param name="Sequence_Number">(nullable int) </param>
            /// <returns>Task object returning (nullable int) </returns>
            public Task<int?> FeedRetentionRules_CreateOrUpdateRuleAsync(int? Feed_Id, string FeedRetention_Configuration = null, YNIndicator? Active_Indicator = null, int? Sequence_Number = null)
            {
                // The 3 is the zero-based index of Sequence_Number, and it must match the
                // synchronous form.
                return this.ExecuteScalarAsync<int?>("FeedRetentionRules_CreateOrUpdateRule", ArgFactory.FeedRetentionRules_CreateOrUpdateRule(Feed_Id, FeedRetention_Configuration, Active_Indicator, Sequence_Number), 3);
            }

            /// <summary>
            /// Invokes the <c>FeedRetentionRules_DeleteRule</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="Sequence_Number">(nullable int) </param>
            public void FeedRetentionRules_DeleteRule(int? Feed_Id, int? Sequence_Number)
            {
                // A rule is addressed by the pair Feed_Id and Sequence_Number, not by a rule id of
                // its own.
                this.ExecuteNonQuery("FeedRetentionRules_DeleteRule", ArgFactory.FeedRetentionRules_DeleteRule(Feed_Id, Sequence_Number));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedRetentionRules_DeleteRule</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="Sequence_Number">(nullable int) </param>
            /// <returns>Task object.</returns>
            public Task FeedRetentionRules_DeleteRuleAsync(int? Feed_Id, int? Sequence_Number)
            {
                return this.ExecuteNonQueryAsync("FeedRetentionRules_DeleteRule", ArgFactory.FeedRetentionRules_DeleteRule(Feed_Id, Sequence_Number));
            }

            /// <summary>
            /// Invokes the <c>FeedRetentionRules_GetRules</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedRetentionRules_Extended"/> table.</returns>
            public IEnumerable<Tables.FeedRetentionRules_Extended> FeedRetentionRules_GetRules(int? Feed_Id)
            {
                // Rows come back in whatever order the procedure returns them. Callers that depend
                // on rule order should use the Sequence_Number in each row.
                return this.EnumerateTable<Tables.FeedRetentionRules_Extended>("FeedRetentionRules_GetRules", ArgFactory.FeedRetentionRules_GetRules(Feed_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedRetentionRules_GetRules</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <returns>List of the <see cref="Tables.FeedRetentionRules_Extended"/> table.</returns>
            public Task<IList<Tables.FeedRetentionRules_Extended>> FeedRetentionRules_GetRulesAsync(int? Feed_Id)
            {
                return this.ExecuteTableAsync<Tables.FeedRetentionRules_Extended>("FeedRetentionRules_GetRules", ArgFactory.FeedRetentionRules_GetRules(Feed_Id));
            }

            /// <summary>
            /// Invokes the <c>FeedRetentionRules_ResequenceRule</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="First_Sequence_Number">(nullable int) </param>
            /// <param name="Second_Sequence_Number">(nullable int) </param>
            public void FeedRetentionRules_ResequenceRule(int? Feed_Id, int? First_Sequence_Number, int? Second_Sequence_Number)
            {
                // Takes two sequence numbers within one feed. The effect on the rules at those
                // positions is decided by the procedure.
                this.ExecuteNonQuery("FeedRetentionRules_ResequenceRule", ArgFactory.FeedRetentionRules_ResequenceRule(Feed_Id, First_Sequence_Number, Second_Sequence_Number));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedRetentionRules_ResequenceRule</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="First_Sequence_Number">(nullable int) </param>
            /// <param name="Second_Sequence_Number">(nullable int) </param>
            /// <returns>Task object.</returns>
            public Task FeedRetentionRules_ResequenceRuleAsync(int? Feed_Id, int? First_Sequence_Number, int? Second_Sequence_Number)
            {
                return this.ExecuteNonQueryAsync("FeedRetentionRules_ResequenceRule", ArgFactory.FeedRetentionRules_ResequenceRule(Feed_Id, First_Sequence_Number, Second_Sequence_Number));
            }

            /// <summary>
            /// Invokes the <c>FeedRetentionRules_SetLastDeletedExecution</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="Sequence_Number">(nullable int) </param>
            /// <param name="LastDeleted_Execution_Id">(nullable int) </param>
            /// <param name="LastDeleted_Count">(nullable int) </param>
            public void FeedRetentionRules_SetLastDeletedExecution(int? Feed_Id, int? Sequence_Number, int? LastDeleted_Execution_Id, int? LastDeleted_Count)
            {
                // Stores both the execution id and the deleted count for the rule at Feed_Id and
                // Sequence_Number. Both are int?, so a null can be recorded.
                this.ExecuteNonQuery("FeedRetentionRules_SetLastDeletedExecution", ArgFactory.FeedRetentionRules_SetLastDeletedExecution(Feed_Id, Sequence_Number, LastDeleted_Execution_Id, LastDeleted_Count));
            }

            /// <summary>
            /// Asynchronously invokes the <c>FeedRetentionRules_SetLastDeletedExecution</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) </param>
            /// <param name="Sequence_Number">(nullable int) </param>
            /// <param name="LastDeleted_Execution_Id">(nullable int) </param>
            /// <param name="LastDeleted_Count">(nullable int) </param>
            /// <returns>Task object.</returns>
            public Task FeedRetentionRules_SetLastDeletedExecutionAsync(int? Feed_Id, int? Sequence_Number, int? LastDeleted_Execution_Id, int? LastDeleted_Count)
            {
                return this.ExecuteNonQueryAsync("FeedRetentionRules_SetLastDeletedExecution", ArgFactory.FeedRetentionRules_SetLastDeletedExecution(Feed_Id, Sequence_Number, LastDeleted_Execution_Id, LastDeleted_Count));
            }

            /// <summary>
            /// Invokes the <c>Feeds_AddFeedConnector</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Connector_Id">(nullable int) </param>
            public void Feeds_AddFeedConnector(int? Feed_Id, int? Connector_Id)
            {
                // Links an existing connector to a feed by the two ids. No connector data is
                // passed here.
                this.ExecuteNonQuery("Feeds_AddFeedConnector", ArgFactory.Feeds_AddFeedConnector(Feed_Id, Connector_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_AddFeedConnector</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Connector_Id">(nullable int) </param>
            /// <returns>Task object.</returns>
            public Task Feeds_AddFeedConnectorAsync(int? Feed_Id, int? Connector_Id)
            {
                return this.ExecuteNonQueryAsync("Feeds_AddFeedConnector", ArgFactory.Feeds_AddFeedConnector(Feed_Id, Connector_Id));
            }

            /// <summary>
            /// Invokes the <c>Feeds_CreateFeed</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Name">(string) Feed name.</param>
            /// <param name="FeedType_Name">(string) </param>
            /// <param name="FeedConfiguration_Xml">(string) </param>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <returns>(nullable int) </returns>
            public int? Feeds_CreateFeed(string Feed_Name, string FeedType_Name, string FeedConfiguration_Xml, int? Feed_Id = null)
            {
                // The trailing 3 matches the zero-based position of Feed_Id, so the new or given
                // feed id is returned through that argument. A null Feed_Id leaves the choice of
                // id to the procedure.
                return this.ExecuteScalar<int?>("Feeds_CreateFeed", ArgFactory.Feeds_CreateFeed(Feed_Name, FeedType_Name, FeedConfiguration_Xml, Feed_Id), 3);
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_CreateFeed</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Name">(string) Feed name.</param>
            /// <param name="FeedType_Name">(string) </param>
            /// <param name="FeedConfiguration_Xml">(string) </param>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <returns>Task object returning (nullable int) </returns>
            public Task<int?> Feeds_CreateFeedAsync(string Feed_Name, string FeedType_Name, string FeedConfiguration_Xml, int? Feed_Id = null)
            {
                // The 3 is the zero-based index of Feed_Id, and it must match the synchronous
                // form.
                return this.ExecuteScalarAsync<int?>("Feeds_CreateFeed", ArgFactory.Feeds_CreateFeed(Feed_Name, FeedType_Name, FeedConfiguration_Xml, Feed_Id), 3);
            }

            /// <summary>
            /// Invokes the <c>Feeds_DeleteFeed</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            public void Feeds_DeleteFeed(int? Feed_Id)
            {
                // Only the id is passed. Anything that depends on the feed, such as its
                // connectors, rules or versions, is handled by the procedure.
                this.ExecuteNonQuery("Feeds_DeleteFeed", ArgFactory.Feeds_DeleteFeed(Feed_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_DeleteFeed</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <returns>Task object.</returns>
            public Task Feeds_DeleteFeedAsync(int? Feed_Id)
            {
                return this.ExecuteNonQueryAsync("Feeds_DeleteFeed", ArgFactory.Feeds_DeleteFeed(Feed_Id));
            }

            /// <summary>
            /// Invokes the <c>Feeds_DeleteFeedConnector</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Connector_Id">(nullable int) </param>
            public void Feeds_DeleteFeedConnector(int? Feed_Id, int? Connector_Id)
            {
                // Removes only the link between the feed and the connector named by the two ids.
                this.ExecuteNonQuery("Feeds_DeleteFeedConnector", ArgFactory.Feeds_DeleteFeedConnector(Feed_Id, Connector_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_DeleteFeedConnector</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Connector_Id">(nullable int) </param>
            /// <returns>Task object.</returns>
            public Task Feeds_DeleteFeedConnectorAsync(int? Feed_Id, int? Connector_Id)
            {
                return this.ExecuteNonQueryAsync("Feeds_DeleteFeedConnector", ArgFactory.Feeds_DeleteFeedConnector(Feed_Id, Connector_Id));
            }

            /// <summary>
            /// Invokes the <c>Feeds_GetAlternateNames</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedAlternateNames"/> table.</returns>
            public IEnumerable<Tables.FeedAlternateNames> Feeds_GetAlternateNames()
            {
                // Takes no arguments and returns the full set of rows.
                return this.EnumerateTable<Tables.FeedAlternateNames>("Feeds_GetAlternateNames", ArgFactory.Feeds_GetAlternateNames());
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_GetAlternateNames</c> procedure and returns the results as a list.
            /// </summary>
            /// <returns>List of the <see cref="Tables.FeedAlternateNames"/> table.</returns>
            public Task<IList<Tables.FeedAlternateNames>> Feeds_GetAlternateNamesAsync()
            {
                return this.ExecuteTableAsync<Tables.FeedAlternateNames>("Feeds_GetAlternateNames", ArgFactory.Feeds_GetAlternateNames());
            }

            /// <summary>
            /// Invokes the <c>Feeds_GetFeed</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Feed_Name">(string) Feed name.</param>
            /// <returns><see cref="Tables.Feeds"/> containing the results, or <em>null</em> if no results were returned.</returns>
            public Tables.Feeds Feeds_GetFeed(int? Feed_Id = null, string Feed_Name = null)
            {
                // Both arguments default to null, so a feed can be found by id or by name. A call
                // with neither sends two nulls. The result is null when nothing matches.
                return this.ExecuteRow<Tables.Feeds>("Feeds_GetFeed", ArgFactory.Feeds_GetFeed(Feed_Id, Feed_Name));
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_GetFeed</c> procedure and returns the results.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Feed_Name">(string) Feed name.</param>
            /// <returns>Task object returning <see cref="Tables.Feeds"/> containing the results, or <em>null</em> if no results were returned.</returns>
            public Task<Tables.Feeds> Feeds_GetFeedAsync(int? Feed_Id = null, string Feed_Name = null)
            {
                return this.ExecuteRowAsync<Tables.Feeds>("Feeds_GetFeed", ArgFactory.Feeds_GetFeed(Feed_Id, Feed_Name));
            }

            /// <summary>
            /// Invokes the <c>Feeds_GetFeedConnectors</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Feed_Name">(string) Feed name.</param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedConnectors_Extended"/> table.</returns>
            public IEnumerable<Tables.FeedConnectors_Extended> Feeds_GetFeedConnectors(int? Feed_Id = null, string Feed_Name = null)
            {
                // Like Feeds_GetFeed, this accepts an id or a name, and both default to null.
                return this.EnumerateTable<Tables.FeedConnectors_Extended>("Feeds_GetFeedConnectors", ArgFactory.Feeds_GetFeedConnectors(Feed_Id, Feed_Name));
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_GetFeedConnectors</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Feed_Name">(string) Feed name.</param>
            /// <returns>List of the <see cref="Tables.FeedConnectors_Extended"/> table.</returns>
            public Task<IList<Tables.FeedConnectors_Extended>> Feeds_GetFeedConnectorsAsync(int? Feed_Id = null, string Feed_Name = null)
            {
                return this.ExecuteTableAsync<Tables.FeedConnectors_Extended>("Feeds_GetFeedConnectors", ArgFactory.Feeds_GetFeedConnectors(Feed_Id, Feed_Name));
            }

            /// <summary>
            /// Invokes the <c>Feeds_GetFeeds</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="IncludeInactive_Indicator">(Y/N) </param>
            /// <returns>Enumerable collection of the <see cref="Tables.Feeds"/> table.</returns>
            public IEnumerable<Tables.Feeds> Feeds_GetFeeds(YNIndicator? IncludeInactive_Indicator)
            {
                // IncludeInactive_Indicator has no default and must be passed, even as null.
                return this.EnumerateTable<Tables.Feeds>("Feeds_GetFeeds", ArgFactory.Feeds_GetFeeds(IncludeInactive_Indicator));
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_GetFeeds</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="IncludeInactive_Indicator">(Y/N) </param>
            /// <returns>List of the <see cref="Tables.Feeds"/> table.</returns>
            public Task<IList<Tables.Feeds>> Feeds_GetFeedsAsync(YNIndicator? IncludeInactive_Indicator)
            {
                return this.ExecuteTableAsync<Tables.Feeds>("Feeds_GetFeeds", ArgFactory.Feeds_GetFeeds(IncludeInactive_Indicator));
            }

            /// <summary>
            /// Invokes the <c>Feeds_GetFeedSizes</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedStorageStats"/> table.</returns>
            public IEnumerable<Tables.FeedStorageStats> Feeds_GetFeedSizes()
            {
                // Takes no arguments; it returns one storage row per row from the procedure.
                return this.EnumerateTable<Tables.FeedStorageStats>("Feeds_GetFeedSizes", ArgFactory.Feeds_GetFeedSizes());
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_GetFeedSizes</c> procedure and returns the results as a list.
            /// </summary>
            /// <returns>List of the <see cref="Tables.FeedStorageStats"/> table.</returns>
            public Task<IList<Tables.FeedStorageStats>> Feeds_GetFeedSizesAsync()
            {
                return this.ExecuteTableAsync<Tables.FeedStorageStats>("Feeds_GetFeedSizes", ArgFactory.Feeds_GetFeedSizes());
            }

            /// <summary>
            /// Invokes the <c>Feeds_GetHealth</c> procedure and returns the results as an enumerable collection.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <returns>Enumerable collection of the <see cref="Tables.FeedHealthReports"/> table.</returns>
            public IEnumerable<Tables.FeedHealthReports> Feeds_GetHealth(int? Feed_Id = null)
            {
                // Feed_Id defaults to null, so the call can be made without naming a feed.
                return this.EnumerateTable<Tables.FeedHealthReports>("Feeds_GetHealth", ArgFactory.Feeds_GetHealth(Feed_Id));
            }

            /// <summary>
            /// Asynchronously invokes the <c>Feeds_GetHealth</c> procedure and returns the results as a list.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <returns>List of the <see cref="Tables.FeedHealthReports"/> table.</returns>
            public Task<IList<Tables.FeedHealthReports>> Feeds_GetHealthAsync(int? Feed_Id = null)
            {
                return this.ExecuteTableAsync<Tables.FeedHealthReports>("Feeds_GetHealth", ArgFactory.Feeds_GetHealth(Feed_Id));
            }

            /// <summary>
            /// Invokes the <c>Feeds_IncrementSize</c> procedure.
            /// </summary>
            /// <param name="Feed_Id">(nullable int) Feed identifier.</param>
            /// <param name="Delta_Size">(nullable long) </param>
            /// <param name="Cached_Indicator">(nullable Y/N) </param>
            public void Feeds_IncrementSize(int? Feed_Id, long? Delta_Size, YNIndicator? Cached_Indicator)
            {
                // Delta_Size is a signed long, so a negative value can be passed to lower the
                // size. Cached_Indicator is sent with it, so one call can be told apart by whether
                // it concerns cached content. There is no asynchronous form of this call in this
                // class.
                this.ExecuteNonQuery("Feeds_IncrementSize", ArgFactory.Feeds_IncrementSize(Feed_Id, Delta_Size, Cached_Indicator));
            }
        }
    }
}
