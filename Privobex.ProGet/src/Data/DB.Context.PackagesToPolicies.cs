/*
 * Exposes named database procedures as typed methods on DB.Context. Every method builds its
 * argument set through the ArgFactory method of the same name and passes it, with the procedure
 * name as a string, to one of the context's execution helpers: non-query, scalar, single row,
 * table, or a multi-result reader. Most operations come as a sync and async pair that share the
 * procedure name and argument builder, so a change to one of a pair has to be mirrored in the
 * other. Policies_GetAllPolicyData is the only method with steps of its own: it reads six result
 * sets from one execution in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Data;

namespace Privobex.ProGet.Data;

public static partial class DB
{
    public sealed partial class Context : ProGetDatabaseContext
    {
        /// <summary>
        /// Async only, and returns an IList. The feed ids arrive packed into the single FeedIds_Csv
        /// string, and the search text, cached and no-license flags, order-by name, descending flag
        /// and skip/take counts are forwarded unchanged. Any argument left null is passed to
        /// ArgFactory as null; nothing is defaulted or validated here.
        /// </summary>
        public async Task<IList<Tables.FeedPackageVersions_Extended>> Packages_GetPackagesAsync(string FeedIds_Csv, string PackgeIdSearch_Text, YNIndicator? Cached_Indicator, YNIndicator? NoLicense_Indicator, string OrderBy_Name, YNIndicator? OrderByDesc_Indicator, int? Skip_Count, int? Take_Count)
        {
            return await this.ExecuteTableAsync<Tables.FeedPackageVersions_Extended>("Packages_GetPackages", ArgFactory.Packages_GetPackages(FeedIds_Csv, PackgeIdSearch_Text, Cached_Indicator, NoLicense_Indicator, OrderBy_Name, OrderByDesc_Indicator, Skip_Count, Take_Count));
        }
        /// <summary>
        /// Void wrapper. The result of ExecuteNonQuery is discarded, so callers cannot learn from
        /// this method how many records the procedure touched. Feed, cutoff date and the old-table
        /// flag are all nullable and passed through as given.
        /// </summary>
        public void Packages_PurgeDeleteRecords(int? Feed_Id, DateTime? Before_Date, YNIndicator? UseOldTable_Indicator)
        {
            this.ExecuteNonQuery("Packages_PurgeDeleteRecords", ArgFactory.Packages_PurgeDeleteRecords(Feed_Id, Before_Date, UseOldTable_Indicator));
        }
        /// <summary>
        /// Same procedure name and argument builder as the sync form above, so both forms send
        /// identical arguments.
        /// </summary>
        public async Task Packages_PurgeDeleteRecordsAsync(int? Feed_Id, DateTime? Before_Date, YNIndicator? UseOldTable_Indicator)
        {
            await this.ExecuteNonQueryAsync("Packages_PurgeDeleteRecords", ArgFactory.Packages_PurgeDeleteRecords(Feed_Id, Before_Date, UseOldTable_Indicator));
        }
        /// <summary>
        /// Group, package name, version and file type are byte arrays here, unlike the string-typed
        /// deployment and promotion recorders below. The arrays go to ArgFactory as received, so
        /// the caller decides their encoding.
        /// </summary>
        public void Packages_RecordPackageDelete(int? Feed_Id, byte[] Group_Name, byte[] Package_Name, byte[] Version_Text, byte[] File_Type, DateTime? DeletedOn_Date)
        {
            this.ExecuteNonQuery("Packages_RecordPackageDelete", ArgFactory.Packages_RecordPackageDelete(Feed_Id, Group_Name, Package_Name, Version_Text, File_Type, DeletedOn_Date));
        }
        public async Task Packages_RecordPackageDeleteAsync(int? Feed_Id, byte[] Group_Name, byte[] Package_Name, byte[] Version_Text, byte[] File_Type, DateTime? DeletedOn_Date)
        {
            await this.ExecuteNonQueryAsync("Packages_RecordPackageDelete", ArgFactory.Packages_RecordPackageDelete(Feed_Id, Group_Name, Package_Name, Version_Text, File_Type, DeletedOn_Date));
        }
        /// <summary>
        /// Returns the scalar as a nullable int. PackageDeployment_Id is optional and defaults to
        /// null. The trailing literal 10 is the zero-based position of PackageDeployment_Id in the
        /// argument list: Feed_Id is 0 and Description_Text is 9. Every scalar wrapper in this
        /// class pairs its literal with its final Id parameter the same way, so reordering or
        /// inserting parameters breaks that pairing unless the literal changes with them.
        /// </summary>
        public int? Packages_RecordPackageDeployment(int? Feed_Id, string Package_Name, string Group_Name, string Version_Text, string Application_Name, string Url_Text, string DeploymentTarget_Name, DateTime? Deployment_Date, string DeployedBy_User_Name, string Description_Text, int? PackageDeployment_Id = default)
        {
            return this.ExecuteScalar<int?>("Packages_RecordPackageDeployment", ArgFactory.Packages_RecordPackageDeployment(Feed_Id, Package_Name, Group_Name, Version_Text, Application_Name, Url_Text, DeploymentTarget_Name, Deployment_Date, DeployedBy_User_Name, Description_Text, PackageDeployment_Id)
            , 10);
        }
        /// <summary>
        /// Async twin of the deployment recorder. It keeps the same literal 10 and the same
        /// argument order.
        /// </summary>
        public async Task<int?> Packages_RecordPackageDeploymentAsync(int? Feed_Id, string Package_Name, string Group_Name, string Version_Text, string Application_Name, string Url_Text, string DeploymentTarget_Name, DateTime? Deployment_Date, string DeployedBy_User_Name, string Description_Text, int? PackageDeployment_Id = default)
        {
            return await this.ExecuteScalarAsync<int?>("Packages_RecordPackageDeployment", ArgFactory.Packages_RecordPackageDeployment(Feed_Id, Package_Name, Group_Name, Version_Text, Application_Name, Url_Text, DeploymentTarget_Name, Deployment_Date, DeployedBy_User_Name, Description_Text, PackageDeployment_Id)
            , 10);
        }
        /// <summary>
        /// The generic constraint lets callers pass any sequence of a type implementing
        /// IPackageLicenseEntry as the license table, with no conversion to a concrete collection
        /// first. The method hands Licenses_Table to ArgFactory unchanged, along with the package
        /// version id.
        /// </summary>
        public void Packages_RecordPackageLicenses<TPackageLicenseEntry>(int? PackageVersion_Id, IEnumerable<TPackageLicenseEntry> Licenses_Table)
          where TPackageLicenseEntry : TableTypes.IPackageLicenseEntry
        {
            this.ExecuteNonQuery("Packages_RecordPackageLicenses", ArgFactory.Packages_RecordPackageLicenses(PackageVersion_Id, Licenses_Table));
        }
        /// <summary>
        /// Async twin, with the same constraint on TPackageLicenseEntry as the sync form.
        /// </summary>
        public async Task Packages_RecordPackageLicensesAsync<TPackageLicenseEntry>(int? PackageVersion_Id, IEnumerable<TPackageLicenseEntry> Licenses_Table)
          where TPackageLicenseEntry : TableTypes.IPackageLicenseEntry
        {
            await this.ExecuteNonQueryAsync("Packages_RecordPackageLicenses", ArgFactory.Packages_RecordPackageLicenses(PackageVersion_Id, Licenses_Table));
        }
        /// <summary>
        /// The version and group come before the feed names, which here are names, not ids.
        /// New_Version_Text and PackagePromotion_Id are optional and default to null. The literal 8
        /// is the zero-based position of PackagePromotion_Id: Package_Name is 0 and
        /// New_Version_Text is 7.
        /// </summary>
        public int? Packages_RecordPackagePromotion(string Package_Name, string Version_Text, string Group_Name, string From_Feed_Name, string To_Feed_Name, string PromotedBy_User_Name, string Comments_Text, string New_Version_Text = null, int? PackagePromotion_Id = default)
        {
            return this.ExecuteScalar<int?>("Packages_RecordPackagePromotion", ArgFactory.Packages_RecordPackagePromotion(Package_Name, Version_Text, Group_Name, From_Feed_Name, To_Feed_Name, PromotedBy_User_Name, Comments_Text, New_Version_Text, PackagePromotion_Id)
            , 8);
        }
        /// <summary>
        /// Async twin of the promotion recorder, with the same literal 8.
        /// </summary>
        public async Task<int?> Packages_RecordPackagePromotionAsync(string Package_Name, string Version_Text, string Group_Name, string From_Feed_Name, string To_Feed_Name, string PromotedBy_User_Name, string Comments_Text, string New_Version_Text = null, int? PackagePromotion_Id = default)
        {
            return await this.ExecuteScalarAsync<int?>("Packages_RecordPackagePromotion", ArgFactory.Packages_RecordPackagePromotion(Package_Name, Version_Text, Group_Name, From_Feed_Name, To_Feed_Name, PromotedBy_User_Name, Comments_Text, New_Version_Text, PackagePromotion_Id)
            , 8);
        }
        /// <summary>
        /// The argument order carries meaning: the canonical id comes first and the duplicate
        /// second. Both are plain nullable ints, so swapping them compiles and sends the ids to the
        /// procedure in opposite roles.
        /// </summary>
        public void PackageVersionIds_DeduplicateId(int? Canonical_PackageVersion_Id, int? Duplicate_PackageVersion_Id)
        {
            this.ExecuteNonQuery("PackageVersionIds_DeduplicateId", ArgFactory.PackageVersionIds_DeduplicateId(Canonical_PackageVersion_Id, Duplicate_PackageVersion_Id));
        }
        /// <summary>
        /// Async twin. It sends the canonical and duplicate ids in the same order as the sync form.
        /// </summary>
        public async Task PackageVersionIds_DeduplicateIdAsync(int? Canonical_PackageVersion_Id, int? Duplicate_PackageVersion_Id)
        {
            await this.ExecuteNonQueryAsync("PackageVersionIds_DeduplicateId", ArgFactory.PackageVersionIds_DeduplicateId(Canonical_PackageVersion_Id, Duplicate_PackageVersion_Id));
        }
        /// <summary>
        /// Takes no inputs, yet still calls ArgFactory so every call has the same shape. The sync
        /// form returns the IEnumerable from EnumerateTable, while the async form below returns an
        /// IList that callers can index and count.
        /// </summary>
        public IEnumerable<Tables.PackageVersionIds_Extended> PackageVersionIds_GetDuplicates()
        {
            return this.EnumerateTable<Tables.PackageVersionIds_Extended>("PackageVersionIds_GetDuplicates", ArgFactory.PackageVersionIds_GetDuplicates());
        }
        /// <summary>
        /// Async twin of the duplicate lookup, returning IList instead of IEnumerable.
        /// </summary>
        public async Task<IList<Tables.PackageVersionIds_Extended>> PackageVersionIds_GetDuplicatesAsync()
        {
            return await this.ExecuteTableAsync<Tables.PackageVersionIds_Extended>("PackageVersionIds_GetDuplicates", ArgFactory.PackageVersionIds_GetDuplicates());
        }
        /// <summary>
        /// No inputs. Same return-type split as the duplicate query: IEnumerable here, IList from
        /// the async form.
        /// </summary>
        public IEnumerable<Tables.PackageVersionIds_Extended> PackageVersionIds_GetInUse()
        {
            return this.EnumerateTable<Tables.PackageVersionIds_Extended>("PackageVersionIds_GetInUse", ArgFactory.PackageVersionIds_GetInUse());
        }
        /// <summary>
        /// Async twin of the in-use lookup.
        /// </summary>
        public async Task<IList<Tables.PackageVersionIds_Extended>> PackageVersionIds_GetInUseAsync()
        {
            return await this.ExecuteTableAsync<Tables.PackageVersionIds_Extended>("PackageVersionIds_GetInUse", ArgFactory.PackageVersionIds_GetInUse());
        }
        /// <summary>
        /// Identifies the version by a numeric PackageName_Id plus version and qualifier strings.
        /// CreateId_Indicator and PackageVersion_Id are optional. The literal 4 is
        /// PackageVersion_Id's zero-based position: PackageName_Id 0, Package_Version 1,
        /// Qualifier_Text 2, CreateId_Indicator 3.
        /// </summary>
        public int? PackageVersionIds_GetOrCreatePackageVersionId(int? PackageName_Id, string Package_Version, string Qualifier_Text, YNIndicator? CreateId_Indicator = default, int? PackageVersion_Id = default)
        {
            return this.ExecuteScalar<int?>("PackageVersionIds_GetOrCreatePackageVersionId", ArgFactory.PackageVersionIds_GetOrCreatePackageVersionId(PackageName_Id, Package_Version, Qualifier_Text, CreateId_Indicator, PackageVersion_Id)
            , 4);
        }
        /// <summary>
        /// Async twin. The literal 4 and the argument order are the same as in the sync form.
        /// </summary>
        public async Task<int?> PackageVersionIds_GetOrCreatePackageVersionIdAsync(int? PackageName_Id, string Package_Version, string Qualifier_Text, YNIndicator? CreateId_Indicator = default, int? PackageVersion_Id = default)
        {
            return await this.ExecuteScalarAsync<int?>("PackageVersionIds_GetOrCreatePackageVersionId", ArgFactory.PackageVersionIds_GetOrCreatePackageVersionId(PackageName_Id, Package_Version, Qualifier_Text, CreateId_Indicator, PackageVersion_Id)
            , 4);
        }
        /// <summary>
        /// Unlike the get-or-create above, this identifies the package by type, group and name
        /// strings rather than a name id. The literal 5 matches PackageVersion_Id's zero-based
        /// position after the five strings, numbered 0 to 4.
        /// </summary>
        public int? PackageVersionIds_GetPackageVersionId(string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, int? PackageVersion_Id = default)
        {
            return this.ExecuteScalar<int?>("PackageVersionIds_GetPackageVersionId", ArgFactory.PackageVersionIds_GetPackageVersionId(PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, PackageVersion_Id)
            , 5);
        }
        /// <summary>
        /// Async twin of the string-keyed lookup, with the same literal 5.
        /// </summary>
        public async Task<int?> PackageVersionIds_GetPackageVersionIdAsync(string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, int? PackageVersion_Id = default)
        {
            return await this.ExecuteScalarAsync<int?>("PackageVersionIds_GetPackageVersionId", ArgFactory.PackageVersionIds_GetPackageVersionId(PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, PackageVersion_Id)
            , 5);
        }
        /// <summary>
        /// Only PgvdId_Text is required. Policy, project, assessment type, expiry date and user
        /// name all default to null, and null is sent when they are omitted. Nothing is returned,
        /// so the caller gets no id for the assessment.
        /// </summary>
        public void PgvdAssessments_AssessVulnerability(string PgvdId_Text, int? Policy_Id = default, int? Project_Id = default, int? AssessmentType_Id = default, DateTime? Expiry_Date = default, string AssessedBy_User_Name = null)
        {
            this.ExecuteNonQuery("PgvdAssessments_AssessVulnerability", ArgFactory.PgvdAssessments_AssessVulnerability(PgvdId_Text, Policy_Id, Project_Id, AssessmentType_Id, Expiry_Date, AssessedBy_User_Name));
        }
        public async Task PgvdAssessments_AssessVulnerabilityAsync(string PgvdId_Text, int? Policy_Id = default, int? Project_Id = default, int? AssessmentType_Id = default, DateTime? Expiry_Date = default, string AssessedBy_User_Name = null)
        {
            await this.ExecuteNonQueryAsync("PgvdAssessments_AssessVulnerability", ArgFactory.PgvdAssessments_AssessVulnerability(PgvdId_Text, Policy_Id, Project_Id, AssessmentType_Id, Expiry_Date, AssessedBy_User_Name));
        }
        /// <summary>
        /// Deletes by a single nullable id. A null id still reaches the procedure, because this
        /// method performs no check.
        /// </summary>
        public void PgvdAssessments_DeleteAssessment(int? Assessment_Id)
        {
            this.ExecuteNonQuery("PgvdAssessments_DeleteAssessment", ArgFactory.PgvdAssessments_DeleteAssessment(Assessment_Id));
        }
        /// <summary>
        /// Async twin of the assessment delete.
        /// </summary>
        public async Task PgvdAssessments_DeleteAssessmentAsync(int? Assessment_Id)
        {
            await this.ExecuteNonQueryAsync("PgvdAssessments_DeleteAssessment", ArgFactory.PgvdAssessments_DeleteAssessment(Assessment_Id));
        }
        /// <summary>
        /// Vulnerability_Id is optional. When omitted, null is passed to the procedure rather than
        /// the call being rejected.
        /// </summary>
        public IEnumerable<Tables.PgvdAssessments_Extended> PgvdAssessments_GetAssessments(int? Vulnerability_Id = default)
        {
            return this.EnumerateTable<Tables.PgvdAssessments_Extended>("PgvdAssessments_GetAssessments", ArgFactory.PgvdAssessments_GetAssessments(Vulnerability_Id));
        }
        /// <summary>
        /// Async twin. It returns IList where the sync form returns IEnumerable.
        /// </summary>
        public async Task<IList<Tables.PgvdAssessments_Extended>> PgvdAssessments_GetAssessmentsAsync(int? Vulnerability_Id = default)
        {
            return await this.ExecuteTableAsync<Tables.PgvdAssessments_Extended>("PgvdAssessments_GetAssessments", ArgFactory.PgvdAssessments_GetAssessments(Vulnerability_Id));
        }
        /// <summary>
        /// The CVSS range and the Pvrs list arrive as strings and are forwarded unparsed, and
        /// Color_Value is an int. The literal 8 is AssessmentType_Id's zero-based position:
        /// AssessmentType_Name 0 through Description_Text 7.
        /// </summary>
        public int? PgvdAssessmentTypes_CreateOrUpdateAssessmentType(string AssessmentType_Name, int? Expiration_Days, string Severity_Code, int? Color_Value, string AutoAssess_CVSS_Range, YNIndicator? Active_Indicator, string AutoAssess_Pvrs_Csv, string Description_Text, int? AssessmentType_Id = default)
        {
            return this.ExecuteScalar<int?>("PgvdAssessmentTypes_CreateOrUpdateAssessmentType", ArgFactory.PgvdAssessmentTypes_CreateOrUpdateAssessmentType(AssessmentType_Name, Expiration_Days, Severity_Code, Color_Value, AutoAssess_CVSS_Range, Active_Indicator, AutoAssess_Pvrs_Csv, Description_Text, AssessmentType_Id)
            , 8);
        }
        /// <summary>
        /// Async twin of the assessment-type upsert, with the same literal 8.
        /// </summary>
        public async Task<int?> PgvdAssessmentTypes_CreateOrUpdateAssessmentTypeAsync(string AssessmentType_Name, int? Expiration_Days, string Severity_Code, int? Color_Value, string AutoAssess_CVSS_Range, YNIndicator? Active_Indicator, string AutoAssess_Pvrs_Csv, string Description_Text, int? AssessmentType_Id = default)
        {
            return await this.ExecuteScalarAsync<int?>("PgvdAssessmentTypes_CreateOrUpdateAssessmentType", ArgFactory.PgvdAssessmentTypes_CreateOrUpdateAssessmentType(AssessmentType_Name, Expiration_Days, Severity_Code, Color_Value, AutoAssess_CVSS_Range, Active_Indicator, AutoAssess_Pvrs_Csv, Description_Text, AssessmentType_Id)
            , 8);
        }
        /// <summary>
        /// Deletes by a single nullable assessment type id.
        /// </summary>
        public void PgvdAssessmentTypes_DeleteAssessmentType(int? AssessmentType_Id)
        {
            this.ExecuteNonQuery("PgvdAssessmentTypes_DeleteAssessmentType", ArgFactory.PgvdAssessmentTypes_DeleteAssessmentType(AssessmentType_Id));
        }
        public async Task PgvdAssessmentTypes_DeleteAssessmentTypeAsync(int? AssessmentType_Id)
        {
            await this.ExecuteNonQueryAsync("PgvdAssessmentTypes_DeleteAssessmentType", ArgFactory.PgvdAssessmentTypes_DeleteAssessmentType(AssessmentType_Id));
        }
        /// <summary>
        /// IncludeInactive_Indicator has no default, so every caller must pass it, though null is
        /// allowed by the type.
        /// </summary>
        public IEnumerable<Tables.PgvdAssessmentTypes> PgvdAssessmentTypes_GetPgvdAssessmentTypes(YNIndicator? IncludeInactive_Indicator)
        {
            return this.EnumerateTable<Tables.PgvdAssessmentTypes>("PgvdAssessmentTypes_GetPgvdAssessmentTypes", ArgFactory.PgvdAssessmentTypes_GetPgvdAssessmentTypes(IncludeInactive_Indicator));
        }
        /// <summary>
        /// Async twin. It returns IList rather than IEnumerable.
        /// </summary>
        public async Task<IList<Tables.PgvdAssessmentTypes>> PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(YNIndicator? IncludeInactive_Indicator)
        {
            return await this.ExecuteTableAsync<Tables.PgvdAssessmentTypes>("PgvdAssessmentTypes_GetPgvdAssessmentTypes", ArgFactory.PgvdAssessmentTypes_GetPgvdAssessmentTypes(IncludeInactive_Indicator));
        }
        /// <summary>
        /// The comment is addressed by the text PgvdId_Text, but the delete below uses the numeric
        /// Vulnerability_Id with the sequence. Comment_Sequence is optional, and its literal 4
        /// matches its zero-based position after PgvdId_Text, Comment_Text, CommentedBy_User_Name
        /// and CommentedOn_Date.
        /// </summary>
        public int? PgvdComments_CreateOrUpdateComment(string PgvdId_Text, string Comment_Text, string CommentedBy_User_Name, DateTime? CommentedOn_Date, int? Comment_Sequence = default)
        {
            return this.ExecuteScalar<int?>("PgvdComments_CreateOrUpdateComment", ArgFactory.PgvdComments_CreateOrUpdateComment(PgvdId_Text, Comment_Text, CommentedBy_User_Name, CommentedOn_Date, Comment_Sequence)
            , 4);
        }
        /// <summary>
        /// Async twin of the comment upsert, with the same literal 4.
        /// </summary>
        public async Task<int?> PgvdComments_CreateOrUpdateCommentAsync(string PgvdId_Text, string Comment_Text, string CommentedBy_User_Name, DateTime? CommentedOn_Date, int? Comment_Sequence = default)
        {
            return await this.ExecuteScalarAsync<int?>("PgvdComments_CreateOrUpdateComment", ArgFactory.PgvdComments_CreateOrUpdateComment(PgvdId_Text, Comment_Text, CommentedBy_User_Name, CommentedOn_Date, Comment_Sequence)
            , 4);
        }
        /// <summary>
        /// Requires both the numeric vulnerability id and the comment sequence. Neither has a
        /// default, and this method does not convert from the text id used by the upsert.
        /// </summary>
        public void PgvdComments_DeleteComment(int? Vulnerability_Id, int? Comment_Sequence)
        {
            this.ExecuteNonQuery("PgvdComments_DeleteComment", ArgFactory.PgvdComments_DeleteComment(Vulnerability_Id, Comment_Sequence));
        }
        public async Task PgvdComments_DeleteCommentAsync(int? Vulnerability_Id, int? Comment_Sequence)
        {
            await this.ExecuteNonQueryAsync("PgvdComments_DeleteComment", ArgFactory.PgvdComments_DeleteComment(Vulnerability_Id, Comment_Sequence));
        }
        /// <summary>
        /// Rows come back as Tables.PgvdComments26. Vulnerability_Id is optional and passed as null
        /// when omitted.
        /// </summary>
        public IEnumerable<Tables.PgvdComments26> PgvdComments_GetComments(int? Vulnerability_Id = default)
        {
            return this.EnumerateTable<Tables.PgvdComments26>("PgvdComments_GetComments", ArgFactory.PgvdComments_GetComments(Vulnerability_Id));
        }
        /// <summary>
        /// Async twin of the comment query.
        /// </summary>
        public async Task<IList<Tables.PgvdComments26>> PgvdComments_GetCommentsAsync(int? Vulnerability_Id = default)
        {
            return await this.ExecuteTableAsync<Tables.PgvdComments26>("PgvdComments_GetComments", ArgFactory.PgvdComments_GetComments(Vulnerability_Id));
        }
        /// <summary>
        /// No filter arguments, so the result covers every row the procedure returns.
        /// </summary>
        public IEnumerable<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetAllVulnerabilities()
        {
            return this.EnumerateTable<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetAllVulnerabilities", ArgFactory.PgvdVulnerabilities_GetAllVulnerabilities());
        }
        public async Task<IList<Tables.PgvdVulnerabilities_Extended>> PgvdVulnerabilities_GetAllVulnerabilitiesAsync()
        {
            return await this.ExecuteTableAsync<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetAllVulnerabilities", ArgFactory.PgvdVulnerabilities_GetAllVulnerabilities());
        }
        /// <summary>
        /// Filters by one nullable build id, passed through unchecked.
        /// </summary>
        public IEnumerable<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetBuildVulnerabilities(int? ProjectBuild_Id)
        {
            return this.EnumerateTable<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetBuildVulnerabilities", ArgFactory.PgvdVulnerabilities_GetBuildVulnerabilities(ProjectBuild_Id));
        }
        public async Task<IList<Tables.PgvdVulnerabilities_Extended>> PgvdVulnerabilities_GetBuildVulnerabilitiesAsync(int? ProjectBuild_Id)
        {
            return await this.ExecuteTableAsync<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetBuildVulnerabilities", ArgFactory.PgvdVulnerabilities_GetBuildVulnerabilities(ProjectBuild_Id));
        }
        /// <summary>
        /// Returns a single row via ExecuteRow, keyed only by the text id.
        /// </summary>
        public Tables.PgvdVulnerabilities_Extended PgvdVulnerabilities_GetOrCreateVulnerability(string PgvdId_Text)
        {
            return this.ExecuteRow<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetOrCreateVulnerability", ArgFactory.PgvdVulnerabilities_GetOrCreateVulnerability(PgvdId_Text));
        }
        /// <summary>
        /// Async twin. It returns the same single-row type as the sync form.
        /// </summary>
        public async Task<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetOrCreateVulnerabilityAsync(string PgvdId_Text)
        {
            return await this.ExecuteRowAsync<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetOrCreateVulnerability", ArgFactory.PgvdVulnerabilities_GetOrCreateVulnerability(PgvdId_Text));
        }
        /// <summary>
        /// Both keys are optional and default to null. The method does not require either one, so
        /// calling it with no arguments sends two nulls.
        /// </summary>
        public Tables.PgvdVulnerabilities_Extended PgvdVulnerabilities_GetVulnerability(int? Vulnerability_Id = default, string PgvdId_Text = null)
        {
            return this.ExecuteRow<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetVulnerability", ArgFactory.PgvdVulnerabilities_GetVulnerability(Vulnerability_Id, PgvdId_Text));
        }
        /// <summary>
        /// Async twin of the single-vulnerability lookup.
        /// </summary>
        public async Task<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetVulnerabilityAsync(int? Vulnerability_Id = default, string PgvdId_Text = null)
        {
            return await this.ExecuteRowAsync<Tables.PgvdVulnerabilities_Extended>("PgvdVulnerabilities_GetVulnerability", ArgFactory.PgvdVulnerabilities_GetVulnerability(Vulnerability_Id, PgvdId_Text));
        }
        /// <summary>
        /// Links a vulnerability id to a package version id. Both are nullable and forwarded as
        /// given.
        /// </summary>
        public void PgvdVulnerabilities_SetPackageVersion(int? Vulnerability_Id, int? PackageVersion_Id)
        {
            this.ExecuteNonQuery("PgvdVulnerabilities_SetPackageVersion", ArgFactory.PgvdVulnerabilities_SetPackageVersion(Vulnerability_Id, PackageVersion_Id));
        }
        /// <summary>
        /// Async twin of the link call.
        /// </summary>
        public async Task PgvdVulnerabilities_SetPackageVersionAsync(int? Vulnerability_Id, int? PackageVersion_Id)
        {
            await this.ExecuteNonQueryAsync("PgvdVulnerabilities_SetPackageVersion", ArgFactory.PgvdVulnerabilities_SetPackageVersion(Vulnerability_Id, PackageVersion_Id));
        }
        /// <summary>
        /// Package version ids are packed into the single string PackageVersionIds_Csv, not a
        /// collection. Both it and GlobalPvrs_Category default to null.
        /// </summary>
        public void PgvdVulnerabilities_UpdateVulnerability(string PgvdId_Text, string PackageVersionIds_Csv = null, int? GlobalPvrs_Category = default)
        {
            this.ExecuteNonQuery("PgvdVulnerabilities_UpdateVulnerability", ArgFactory.PgvdVulnerabilities_UpdateVulnerability(PgvdId_Text, PackageVersionIds_Csv, GlobalPvrs_Category));
        }
        /// <summary>
        /// Async twin, with the same optional arguments.
        /// </summary>
        public async Task PgvdVulnerabilities_UpdateVulnerabilityAsync(string PgvdId_Text, string PackageVersionIds_Csv = null, int? GlobalPvrs_Category = default)
        {
            await this.ExecuteNonQueryAsync("PgvdVulnerabilities_UpdateVulnerability", ArgFactory.PgvdVulnerabilities_UpdateVulnerability(PgvdId_Text, PackageVersionIds_Csv, GlobalPvrs_Category));
        }
        /// <summary>
        /// The exception's configuration is a single string forwarded as is. The literal 2 is
        /// PolicyException_Id's zero-based position, after Policy_Id (0) and
        /// PolicyException_Configuration (1).
        /// </summary>
        public int? Policies_CreateOrUpdateException(int? Policy_Id, string PolicyException_Configuration, int? PolicyException_Id = default)
        {
            return this.ExecuteScalar<int?>("Policies_CreateOrUpdateException", ArgFactory.Policies_CreateOrUpdateException(Policy_Id, PolicyException_Configuration, PolicyException_Id)
            , 2);
        }
        /// <summary>
        /// Async twin of the exception upsert, with the same literal 2.
        /// </summary>
        public async Task<int?> Policies_CreateOrUpdateExceptionAsync(int? Policy_Id, string PolicyException_Configuration, int? PolicyException_Id = default)
        {
            return await this.ExecuteScalarAsync<int?>("Policies_CreateOrUpdateException", ArgFactory.Policies_CreateOrUpdateException(Policy_Id, PolicyException_Configuration, PolicyException_Id)
            , 2);
        }
        /// <summary>
        /// The priority override and both configuration blocks are strings passed unparsed. The
        /// literal 4 is Policy_Id's zero-based position, after the four strings numbered 0 to 3.
        /// </summary>
        public int? Policies_CreateOrUpdatePolicy(string Policy_Name, string PriorityOverride_Code, string OtherRules_Configuration, string RiskProfile_Configuration, int? Policy_Id = default)
        {
            return this.ExecuteScalar<int?>("Policies_CreateOrUpdatePolicy", ArgFactory.Policies_CreateOrUpdatePolicy(Policy_Name, PriorityOverride_Code, OtherRules_Configuration, RiskProfile_Configuration, Policy_Id)
            , 4);
        }
        /// <summary>
        /// Async twin of the policy upsert.
        /// </summary>
        public async Task<int?> Policies_CreateOrUpdatePolicyAsync(string Policy_Name, string PriorityOverride_Code, string OtherRules_Configuration, string RiskProfile_Configuration, int? Policy_Id = default)
        {
            return await this.ExecuteScalarAsync<int?>("Policies_CreateOrUpdatePolicy", ArgFactory.Policies_CreateOrUpdatePolicy(Policy_Name, PriorityOverride_Code, OtherRules_Configuration, RiskProfile_Configuration, Policy_Id)
            , 4);
        }
        /// <summary>
        /// Deletes a single policy exception by its nullable id.
        /// </summary>
        public void Policies_DeleteException(int? PolicyException_Id)
        {
            this.ExecuteNonQuery("Policies_DeleteException", ArgFactory.Policies_DeleteException(PolicyException_Id));
        }
        public async Task Policies_DeleteExceptionAsync(int? PolicyException_Id)
        {
            await this.ExecuteNonQueryAsync("Policies_DeleteException", ArgFactory.Policies_DeleteException(PolicyException_Id));
        }
        /// <summary>
        /// Deletes a policy by its nullable id. Nothing more is done here.
        /// </summary>
        public void Policies_DeletePolicy(int? Policy_Id)
        {
            this.ExecuteNonQuery("Policies_DeletePolicy", ArgFactory.Policies_DeletePolicy(Policy_Id));
        }
        public async Task Policies_DeletePolicyAsync(int? Policy_Id)
        {
            await this.ExecuteNonQueryAsync("Policies_DeletePolicy", ArgFactory.Policies_DeletePolicy(Policy_Id));
        }
        /// <summary>
        /// Sync only. All policy tables are read from one procedure execution and bundled into a
        /// single Outputs.Policies_GetAllPolicyData object.
        /// </summary>
        public Outputs.Policies_GetAllPolicyData Policies_GetAllPolicyData()
        {
            // Kept in a local because the same args object is used twice: first to execute the
            // procedure, then as the target of CopyOutputValues after reading.
            var args = ArgFactory.Policies_GetAllPolicyData();
            // The using block disposes results when the method returns or throws, including the
            // early return from inside the block below.
            using (var results = this.Execute("Policies_GetAllPolicyData", args, DatabaseCommandReturnType.DataReader))
            {
                // The six reads run one after another on the same results object. Their order
                // therefore decides which result set fills which property, so moving any of these
                // lines assigns data to the wrong table type.
                var Policies = DatabaseContext.ReadAndAdvance<Tables.Policies>(results);
                var PolicyAssessmentTypeRules26 = DatabaseContext.ReadAndAdvance<Tables.PolicyAssessmentTypeRules26>(results);
                var PolicyLicenseRules = DatabaseContext.ReadAndAdvance<Tables.PolicyLicenseRules>(results);
                var PolicyExceptions = DatabaseContext.ReadAndAdvance<Tables.PolicyExceptions>(results);
                var FeedPolicies = DatabaseContext.ReadAndAdvance<Tables.FeedPolicies>(results);
                var ProjectPolicies = DatabaseContext.ReadAndAdvance<Tables.ProjectPolicies>(results);
                // Runs only after all six result sets have been read and before results is
                // disposed, so the reader is still open when the values are copied into args.
                results.CopyOutputValues(args);
                // Each property is filled from the local with the same name. This object is the
                // only value returned, and args is not returned.
                return new Outputs.Policies_GetAllPolicyData {Policies = Policies, PolicyAssessmentTypeRules26 = PolicyAssessmentTypeRules26, PolicyLicenseRules = PolicyLicenseRules, PolicyExceptions = PolicyExceptions, FeedPolicies = FeedPolicies, ProjectPolicies = ProjectPolicies};
            }
        }    }
}
