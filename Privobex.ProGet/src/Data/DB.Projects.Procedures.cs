using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The project (null when there is none) with its feed and policy links.
    /// </summary>
    public static Outputs.Projects_GetProjectInfo Projects_GetProjectInfo(int? Project_Id)
        => Context.Default.Projects_GetProjectInfo(Project_Id);

    /// <summary>
    /// Every static wrapper here forwards to Context.Default with its arguments in the same order.
    /// Called with all defaults, this one sends null for all five parameters.
    /// </summary>
    public static int? Projects_CreateOrUpdateRelease(int? Project_Id = null, string Version_Number = null, string ProjectRelease_Configuration = null, YNIndicator? Inactive_Indicator = null, int? ProjectRelease_Id = null)
        => Context.Default.Projects_CreateOrUpdateRelease(Project_Id, Version_Number, ProjectRelease_Configuration, Inactive_Indicator, ProjectRelease_Id);

    public static Task<int?> Projects_CreateOrUpdateReleaseAsync(int? Project_Id = null, string Version_Number = null, string ProjectRelease_Configuration = null, YNIndicator? Inactive_Indicator = null, int? ProjectRelease_Id = null)
        => Context.Default.Projects_CreateOrUpdateReleaseAsync(Project_Id, Version_Number, ProjectRelease_Configuration, Inactive_Indicator, ProjectRelease_Id);

    public static void Projects_CreateOrUpdateReleaseComment(int? projectReleaseId, string TxtComment = null, int? Comment_Sequence = null, string comment = null)
        => Context.Default.Projects_CreateOrUpdateReleaseComment(projectReleaseId, TxtComment, Comment_Sequence, comment);

    public static Task Projects_CreateOrUpdateReleaseCommentAsync(int? projectReleaseId, string TxtComment = null, int? Comment_Sequence = null, string comment = null)
        => Context.Default.Projects_CreateOrUpdateReleaseCommentAsync(projectReleaseId, TxtComment, Comment_Sequence, comment);

    public static void Projects_CreateReleasePackage(int? ProjectRelease_Id, int? Type, string Group, string Name_Name, string Version, string Value5)
        => Context.Default.Projects_CreateReleasePackage(ProjectRelease_Id, Type, Group, Name_Name, Version, Value5);

    public static Task Projects_CreateReleasePackageAsync(int? ProjectRelease_Id, int? Type, string Group, string Name_Name, string Version, string Value5)
        => Context.Default.Projects_CreateReleasePackageAsync(ProjectRelease_Id, Type, Group, Name_Name, Version, Value5);

    public static void Projects_DeleteRelease(int? Project_Id)
        => Context.Default.Projects_DeleteRelease(Project_Id);

    public static Task Projects_DeleteReleaseAsync(int? Project_Id)
        => Context.Default.Projects_DeleteReleaseAsync(Project_Id);

    public static void Projects_DeleteReleaseComment(int? ProjectRelease_Id, int? CommentSequense)
        => Context.Default.Projects_DeleteReleaseComment(ProjectRelease_Id, CommentSequense);

    public static Task Projects_DeleteReleaseCommentAsync(int? ProjectRelease_Id, int? CommentSequense)
        => Context.Default.Projects_DeleteReleaseCommentAsync(ProjectRelease_Id, CommentSequense);

    public static void Projects_DeleteReleaseIssue(int? ProjectRelease_Id, int? Project_Sequence)
        => Context.Default.Projects_DeleteReleaseIssue(ProjectRelease_Id, Project_Sequence);

    public static Task Projects_DeleteReleaseIssueAsync(int? ProjectRelease_Id, int? Project_Sequence)
        => Context.Default.Projects_DeleteReleaseIssueAsync(ProjectRelease_Id, Project_Sequence);

    public static void Projects_DeleteReleasePackage(int? ProjectRelease_Id, int? Package_Id)
        => Context.Default.Projects_DeleteReleasePackage(ProjectRelease_Id, Package_Id);

    public static Task Projects_DeleteReleasePackageAsync(int? ProjectRelease_Id, int? Package_Id)
        => Context.Default.Projects_DeleteReleasePackageAsync(ProjectRelease_Id, Package_Id);

    public static void Projects_DeleteSbom(int? ProjectReleaseSbom_Id)
        => Context.Default.Projects_DeleteSbom(ProjectReleaseSbom_Id);

    public static Task Projects_DeleteSbomAsync(int? ProjectReleaseSbom_Id)
        => Context.Default.Projects_DeleteSbomAsync(ProjectReleaseSbom_Id);

    public static Tables.ProjectBuildSboms Projects_GetBuildSbom(int? Sbom_Id)
        => Context.Default.Projects_GetBuildSbom(Sbom_Id);

    public static Task<Tables.ProjectBuildSboms> Projects_GetBuildSbomAsync(int? Sbom_Id)
        => Context.Default.Projects_GetBuildSbomAsync(Sbom_Id);

    /// <summary>
    /// ToList turns the IEnumerable from the context into the IList this wrapper promises, and it
    /// reads every row before returning. The async wrapper needs no conversion because
    /// ExecuteTableAsync already returns IList.
    /// </summary>
    public static IList<Tables.ProjectBuildSboms> Projects_GetBuildSboms(int? ProjectBuild_Id, string Value1 = null)
        => Context.Default.Projects_GetBuildSboms(ProjectBuild_Id, Value1).ToList();

    public static Task<IList<Tables.ProjectBuildSboms>> Projects_GetBuildSbomsAsync(int? ProjectBuild_Id, string Value1 = null)
        => Context.Default.Projects_GetBuildSbomsAsync(ProjectBuild_Id, Value1);

    public static IList<Tables.ProjectBuildStages> Projects_GetBuildStages()
        => Context.Default.Projects_GetBuildStages().ToList();

    public static Task<IList<Tables.ProjectBuildStages>> Projects_GetBuildStagesAsync()
        => Context.Default.Projects_GetBuildStagesAsync();

    /// <summary>
    /// All six filters default to null and are passed on in order. ToList reads every row before
    /// returning.
    /// </summary>
    public static IList<Tables.ProjectBuilds_Extended> Projects_GetBuilds(int? Project_Id = null, YNIndicator? includeArchived = null, string status = null, string releaseNumber = null, int? pageSize = null, YNIndicator? shouldFilterByLastBuild = null)
        => Context.Default.Projects_GetBuilds(Project_Id, includeArchived, status, releaseNumber, pageSize, shouldFilterByLastBuild).ToList();

    public static Task<IList<Tables.ProjectBuilds_Extended>> Projects_GetBuildsAsync(int? Project_Id = null, YNIndicator? includeArchived = null, string status = null, string releaseNumber = null, int? pageSize = null, YNIndicator? shouldFilterByLastBuild = null)
        => Context.Default.Projects_GetBuildsAsync(Project_Id, includeArchived, status, releaseNumber, pageSize, shouldFilterByLastBuild);

    public static IList<Tables.ProjectBuilds_Extended> Projects_GetBuildsByPackage(string Value0, string PackageGroup, string Package_Name, string Package_Version, string Value4 = null, string Value5 = null)
        => Context.Default.Projects_GetBuildsByPackage(Value0, PackageGroup, Package_Name, Package_Version, Value4, Value5).ToList();

    public static Task<IList<Tables.ProjectBuilds_Extended>> Projects_GetBuildsByPackageAsync(string Value0, string PackageGroup, string Package_Name, string Package_Version, string Value4 = null, string Value5 = null)
        => Context.Default.Projects_GetBuildsByPackageAsync(Value0, PackageGroup, Package_Name, Package_Version, Value4, Value5);

    public static Tables.ProjectIssues_Extended Projects_GetIssue(int? Project_Id, int? Issue_Number)
        => Context.Default.Projects_GetIssue(Project_Id, Issue_Number);

    public static Task<Tables.ProjectIssues_Extended> Projects_GetIssueAsync(int? Project_Id, int? Issue_Number)
        => Context.Default.Projects_GetIssueAsync(Project_Id, Issue_Number);

    public static Tables.Projects Projects_GetProject(int? Project_Id, string Project_Name = null)
        => Context.Default.Projects_GetProject(Project_Id, Project_Name);

    public static Task<Tables.Projects> Projects_GetProjectAsync(int? Project_Id, string Project_Name = null)
        => Context.Default.Projects_GetProjectAsync(Project_Id, Project_Name);

    public static IList<Tables.Projects> Projects_GetProjects()
        => Context.Default.Projects_GetProjects().ToList();

    public static Task<IList<Tables.Projects>> Projects_GetProjectsAsync()
        => Context.Default.Projects_GetProjectsAsync();

    /// <summary>
    /// Dashboard rows use Tables.Projects_WithLatestBuild, not Tables.Projects.
    /// </summary>
    public static IList<Tables.Projects_WithLatestBuild> Projects_GetProjectsDashboard()
        => Context.Default.Projects_GetProjectsDashboard().ToList();

    public static Task<IList<Tables.Projects_WithLatestBuild>> Projects_GetProjectsDashboardAsync()
        => Context.Default.Projects_GetProjectsDashboardAsync();

    public static Tables.ProjectBuildComments Projects_GetReleaseComment(int? ProjectRelease_Id, int? Comment_Sequence)
        => Context.Default.Projects_GetReleaseComment(ProjectRelease_Id, Comment_Sequence);

    public static Task<Tables.ProjectBuildComments> Projects_GetReleaseCommentAsync(int? ProjectRelease_Id, int? Comment_Sequence)
        => Context.Default.Projects_GetReleaseCommentAsync(ProjectRelease_Id, Comment_Sequence);

    public static IList<Tables.ProjectReleases> Projects_GetReleases(int? Project_Id)
        => Context.Default.Projects_GetReleases(Project_Id).ToList();

    public static Task<IList<Tables.ProjectReleases>> Projects_GetReleasesAsync(int? Project_Id)
        => Context.Default.Projects_GetReleasesAsync(Project_Id);

    public static Tables.ProjectReleaseSboms Projects_GetSbom(int? Project_Id)
        => Context.Default.Projects_GetSbom(Project_Id);

    public static Task<Tables.ProjectReleaseSboms> Projects_GetSbomAsync(int? Project_Id)
        => Context.Default.Projects_GetSbomAsync(Project_Id);

    public static IList<Tables.ProjectReleaseSboms> Projects_GetSboms(int? ProjectRelease_Id)
        => Context.Default.Projects_GetSboms(ProjectRelease_Id).ToList();

    public static Task<IList<Tables.ProjectReleaseSboms>> Projects_GetSbomsAsync(int? ProjectRelease_Id)
        => Context.Default.Projects_GetSbomsAsync(ProjectRelease_Id);

    public static void Projects_PromoteBuild(int? ProjectBuild_Id, string ProjectBuildStage_Name)
        => Context.Default.Projects_PromoteBuild(ProjectBuild_Id, ProjectBuildStage_Name);

    public static Task Projects_PromoteBuildAsync(int? ProjectBuild_Id, string ProjectBuildStage_Name)
        => Context.Default.Projects_PromoteBuildAsync(ProjectBuild_Id, ProjectBuildStage_Name);

    public static void Projects_ResolveIssue(int? Project_Id, int? Issue_Sequence)
        => Context.Default.Projects_ResolveIssue(Project_Id, Issue_Sequence);

    public static Task Projects_ResolveIssueAsync(int? Project_Id, int? Issue_Sequence)
        => Context.Default.Projects_ResolveIssueAsync(Project_Id, Issue_Sequence);

    public static void Projects_ResolveReleaseIssue(int? ProjectRelease_Id, int? Issue_Sequence, string resolvedByUserName, string Value3 = null, string resolutionComment = null)
        => Context.Default.Projects_ResolveReleaseIssue(ProjectRelease_Id, Issue_Sequence, resolvedByUserName, Value3, resolutionComment);

    public static Task Projects_ResolveReleaseIssueAsync(int? ProjectRelease_Id, int? Issue_Sequence, string resolvedByUserName, string Value3 = null, string resolutionComment = null)
        => Context.Default.Projects_ResolveReleaseIssueAsync(ProjectRelease_Id, Issue_Sequence, resolvedByUserName, Value3, resolutionComment);

    public static void Projects_SetBuildStatus(int? ProjectBuild_Id, string Value1)
        => Context.Default.Projects_SetBuildStatus(ProjectBuild_Id, Value1);

    public static Task Projects_SetBuildStatusAsync(int? ProjectBuild_Id, string Value1)
        => Context.Default.Projects_SetBuildStatusAsync(ProjectBuild_Id, Value1);

    public static void Projects_SetPackageAnalysis(int? ProjectBuild_Id, int? PackageVersion_Id, string Result_Code, string Value3)
        => Context.Default.Projects_SetPackageAnalysis(ProjectBuild_Id, PackageVersion_Id, Result_Code, Value3);

    public static Task Projects_SetPackageAnalysisAsync(int? ProjectBuild_Id, int? PackageVersion_Id, string Result_Code, string Value3)
        => Context.Default.Projects_SetPackageAnalysisAsync(ProjectBuild_Id, PackageVersion_Id, Result_Code, Value3);

    /// <summary>
    /// ToList consumes every row the procedure yields before this method returns, so callers get a
    /// complete list rather than a sequence still tied to the command.
    /// </summary>
    public static IList<Tables.ProjectIssues_Extended> Projects_UpdateIssuesForBuild(int? ProjectBuild_Id)
        => Context.Default.Projects_UpdateIssuesForBuild(ProjectBuild_Id).ToList();

    public static Task<IList<Tables.ProjectIssues_Extended>> Projects_UpdateIssuesForBuildAsync(int? ProjectBuild_Id)
        => Context.Default.Projects_UpdateIssuesForBuildAsync(ProjectBuild_Id);

    partial class Context
    {
        /// <summary>
        /// Result sets in order: the project, its feeds, its policies.
        /// </summary>
        public Outputs.Projects_GetProjectInfo Projects_GetProjectInfo(int? Project_Id)
        {
            // Unlike Projects_GetBuildInfo, this method has no early return. Projects is null when
            // the first set has no row, and the feed and policy sets are still read. A missing
            // project therefore yields an outputs object with null Projects, not null.
            var args = ArgFactory.Projects_GetProjectInfo(Project_Id);
            using var results = this.Execute("Projects_GetProjectInfo", args, DatabaseCommandReturnType.MultipleResults);
            // The sets are consumed in order: the project, then its feeds, then its policies. Each
            // ReadAndAdvance takes one set, so this order must match the procedure's.
            var outputs = new Outputs.Projects_GetProjectInfo
            {
                Projects = ReadAndAdvance<Tables.Projects>(results).FirstOrDefault(),
                ProjectFeeds = ReadAndAdvance<Tables.ProjectFeeds>(results),
                ProjectPolicies = ReadAndAdvance<Tables.ProjectPolicies>(results)
            };
            // Output values are copied only after all three sets have been read.
            results.CopyOutputValues(args);
            return outputs;
        }
        /// <summary>
        /// Package identity goes as five strings and the build id as Int32, all Input. The call
        /// returns nothing, so no id for the stored package comes back.
        /// </summary>
        public void Projects_CreateBuildPackage(int? ProjectBuild_Id, string? PackageType_Name, string? PackageGroup_Name, string? Package_Name, string? Package_Version, string? Qualifier_Text)
        {
            this.ExecuteNonQuery("Projects_CreateBuildPackage", ArgFactory.Projects_CreateBuildPackage(ProjectBuild_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
        }
        public Task Projects_CreateBuildPackageAsync(int? ProjectBuild_Id, string? PackageType_Name, string? PackageGroup_Name, string? Package_Name, string? Package_Version, string? Qualifier_Text)
        {
            return this.ExecuteNonQueryAsync("Projects_CreateBuildPackage", ArgFactory.Projects_CreateBuildPackage(ProjectBuild_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
        }
        /// <summary>
        /// Every argument defaults to null, so callers name only the ones they set. ProjectBuild_Id
        /// comes last and travels as InputOutput; its position is where the index 9 below comes
        /// from.
        /// </summary>
        public int? Projects_CreateOrUpdateBuild(int? Project_Id = null, string? Release_Number = null, string? Build_Number = null, string? ProjectBuildStage_Name = null, string? BuildStatus_Code = null, string? ProjectBuild_Configuration = null, DateTime? LastAnalyzed_Date = null, string? LastAnalyzed_Result_Code = null, int? Vulnerability_Count = null, int? ProjectBuild_Id = null)
        {
            // The 9 is the position of @ProjectBuild_Id, the tenth and only InputOutput entry in
            // ArgFactory.Projects_CreateOrUpdateBuild. Reordering that array without changing this
            // number would read back a different parameter.
            return this.ExecuteScalar<int?>("Projects_CreateOrUpdateBuild", ArgFactory.Projects_CreateOrUpdateBuild(Project_Id, Release_Number, Build_Number, ProjectBuildStage_Name, BuildStatus_Code, ProjectBuild_Configuration, LastAnalyzed_Date, LastAnalyzed_Result_Code, Vulnerability_Count, ProjectBuild_Id), 9);
        }
        public Task<int?> Projects_CreateOrUpdateBuildAsync(int? Project_Id = null, string? Release_Number = null, string? Build_Number = null, string? ProjectBuildStage_Name = null, string? BuildStatus_Code = null, string? ProjectBuild_Configuration = null, DateTime? LastAnalyzed_Date = null, string? LastAnalyzed_Result_Code = null, int? Vulnerability_Count = null, int? ProjectBuild_Id = null)
        {
            // Uses the same index 9 as the synchronous call. Both must change together with the
            // parameter array.
            return this.ExecuteScalarAsync<int?>("Projects_CreateOrUpdateBuild", ArgFactory.Projects_CreateOrUpdateBuild(Project_Id, Release_Number, Build_Number, ProjectBuildStage_Name, BuildStatus_Code, ProjectBuild_Configuration, LastAnalyzed_Date, LastAnalyzed_Result_Code, Vulnerability_Count, ProjectBuild_Id), 9);
        }
        public int? Projects_CreateOrUpdateBuildComment(int? ProjectBuild_Id, string? Comment_Text, int? Comment_Sequence = null)
        {
            // Index 2 matches @Comment_Sequence, the third and only InputOutput entry in
            // ArgFactory.Projects_CreateOrUpdateBuildComment.
            return this.ExecuteScalar<int?>("Projects_CreateOrUpdateBuildComment", ArgFactory.Projects_CreateOrUpdateBuildComment(ProjectBuild_Id, Comment_Text, Comment_Sequence), 2);
        }
        public Task<int?> Projects_CreateOrUpdateBuildCommentAsync(int? ProjectBuild_Id, string? Comment_Text, int? Comment_Sequence = null)
        {
            // Same index 2 as the synchronous call. Keep it in step with the position of
            // @Comment_Sequence.
            return this.ExecuteScalarAsync<int?>("Projects_CreateOrUpdateBuildComment", ArgFactory.Projects_CreateOrUpdateBuildComment(ProjectBuild_Id, Comment_Text, Comment_Sequence), 2);
        }
        public int? Projects_CreateOrUpdateBuildStage(string? ProjectBuildStage_Name, string? ProjectBuildStage_Configuration, int? ProjectBuildStage_Id = null)
        {
            // Index 2 matches @ProjectBuildStage_Id, the last of three parameters and the only
            // InputOutput one.
            return this.ExecuteScalar<int?>("Projects_CreateOrUpdateBuildStage", ArgFactory.Projects_CreateOrUpdateBuildStage(ProjectBuildStage_Name, ProjectBuildStage_Configuration, ProjectBuildStage_Id), 2);
        }
        public Task<int?> Projects_CreateOrUpdateBuildStageAsync(string? ProjectBuildStage_Name, string? ProjectBuildStage_Configuration, int? ProjectBuildStage_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Projects_CreateOrUpdateBuildStage", ArgFactory.Projects_CreateOrUpdateBuildStage(ProjectBuildStage_Name, ProjectBuildStage_Configuration, ProjectBuildStage_Id), 2);
        }
        public int? Projects_CreateOrUpdateProject(string? Project_Name, string? Project_Description, string? Project_Owner, string? Project_Configuration, int? FeedGroup_Id, string? PolicyIds_Csv = null, string? FeedIds_Csv = null, int? Project_Id = null)
        {
            // Index 7 matches @Project_Id, the eighth and last parameter and the only InputOutput
            // one. Moving it or adding a parameter after it changes the index this call must pass.
            return this.ExecuteScalar<int?>("Projects_CreateOrUpdateProject", ArgFactory.Projects_CreateOrUpdateProject(Project_Name, Project_Description, Project_Owner, Project_Configuration, FeedGroup_Id, PolicyIds_Csv, FeedIds_Csv, Project_Id), 7);
        }
        public Task<int?> Projects_CreateOrUpdateProjectAsync(string? Project_Name, string? Project_Description, string? Project_Owner, string? Project_Configuration, int? FeedGroup_Id, string? PolicyIds_Csv = null, string? FeedIds_Csv = null, int? Project_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Projects_CreateOrUpdateProject", ArgFactory.Projects_CreateOrUpdateProject(Project_Name, Project_Description, Project_Owner, Project_Configuration, FeedGroup_Id, PolicyIds_Csv, FeedIds_Csv, Project_Id), 7);
        }
        public int? Projects_CreateOrUpdateRelease(int? Project_Id = null, string Version_Number = null, string ProjectRelease_Configuration = null, YNIndicator? Inactive_Indicator = null, int? ProjectRelease_Id = null)
        {
            // Index 0 matches @Project_Id, which is first in this procedure's array and marked
            // InputOutput. @ProjectRelease_Id, last in the array, goes as Input only.
            return this.ExecuteScalar<int?>("Projects_CreateOrUpdateRelease", ArgFactory.Projects_CreateOrUpdateRelease(Project_Id, Version_Number, ProjectRelease_Configuration, Inactive_Indicator, ProjectRelease_Id), 0);
        }
        public Task<int?> Projects_CreateOrUpdateReleaseAsync(int? Project_Id = null, string Version_Number = null, string ProjectRelease_Configuration = null, YNIndicator? Inactive_Indicator = null, int? ProjectRelease_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Projects_CreateOrUpdateRelease", ArgFactory.Projects_CreateOrUpdateRelease(Project_Id, Version_Number, ProjectRelease_Configuration, Inactive_Indicator, ProjectRelease_Id), 0);
        }
        /// <summary>
        /// Comment_Sequence goes as Input only and the call returns nothing. Unlike
        /// Projects_CreateOrUpdateBuildComment, no sequence number comes back from here.
        /// </summary>
        public void Projects_CreateOrUpdateReleaseComment(int? projectReleaseId, string TxtComment = null, int? Comment_Sequence = null, string comment = null)
        {
            // The lowercase comment argument fills the factory's Comment parameter and is sent as
            // @Comment. TxtComment is a separate value, sent as @TxtComment.
            this.ExecuteNonQuery("Projects_CreateOrUpdateReleaseComment", ArgFactory.Projects_CreateOrUpdateReleaseComment(projectReleaseId, TxtComment, Comment_Sequence, comment));
        }
        public Task Projects_CreateOrUpdateReleaseCommentAsync(int? projectReleaseId, string TxtComment = null, int? Comment_Sequence = null, string comment = null)
        {
            return this.ExecuteNonQueryAsync("Projects_CreateOrUpdateReleaseComment", ArgFactory.Projects_CreateOrUpdateReleaseComment(projectReleaseId, TxtComment, Comment_Sequence, comment));
        }
        public void Projects_CreateReleasePackage(int? ProjectRelease_Id, int? Type, string Group, string Name_Name, string Version, string Value5)
        {
            this.ExecuteNonQuery("Projects_CreateReleasePackage", ArgFactory.Projects_CreateReleasePackage(ProjectRelease_Id, Type, Group, Name_Name, Version, Value5));
        }
        public Task Projects_CreateReleasePackageAsync(int? ProjectRelease_Id, int? Type, string Group, string Name_Name, string Version, string Value5)
        {
            return this.ExecuteNonQueryAsync("Projects_CreateReleasePackage", ArgFactory.Projects_CreateReleasePackage(ProjectRelease_Id, Type, Group, Name_Name, Version, Value5));
        }
        /// <summary>
        /// Delete and set methods here run as non-queries and return nothing to the caller.
        /// </summary>
        public void Projects_DeleteBuild(int? ProjectBuild_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteBuild", ArgFactory.Projects_DeleteBuild(ProjectBuild_Id));
        }
        public Task Projects_DeleteBuildAsync(int? ProjectBuild_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteBuild", ArgFactory.Projects_DeleteBuild(ProjectBuild_Id));
        }
        public void Projects_DeleteBuildComment(int? ProjectBuild_Id, int? Comment_Sequence)
        {
            this.ExecuteNonQuery("Projects_DeleteBuildComment", ArgFactory.Projects_DeleteBuildComment(ProjectBuild_Id, Comment_Sequence));
        }
        public Task Projects_DeleteBuildCommentAsync(int? ProjectBuild_Id, int? Comment_Sequence)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteBuildComment", ArgFactory.Projects_DeleteBuildComment(ProjectBuild_Id, Comment_Sequence));
        }
        public void Projects_DeleteBuildPackage(int? ProjectBuild_Id, int? PackageVersion_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteBuildPackage", ArgFactory.Projects_DeleteBuildPackage(ProjectBuild_Id, PackageVersion_Id));
        }
        public Task Projects_DeleteBuildPackageAsync(int? ProjectBuild_Id, int? PackageVersion_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteBuildPackage", ArgFactory.Projects_DeleteBuildPackage(ProjectBuild_Id, PackageVersion_Id));
        }
        public void Projects_DeleteBuildSbom(int? ProjectBuildSbom_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteBuildSbom", ArgFactory.Projects_DeleteBuildSbom(ProjectBuildSbom_Id));
        }
        public Task Projects_DeleteBuildSbomAsync(int? ProjectBuildSbom_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteBuildSbom", ArgFactory.Projects_DeleteBuildSbom(ProjectBuildSbom_Id));
        }
        public void Projects_DeleteBuildStage(int? ProjectBuildStage_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteBuildStage", ArgFactory.Projects_DeleteBuildStage(ProjectBuildStage_Id));
        }
        public Task Projects_DeleteBuildStageAsync(int? ProjectBuildStage_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteBuildStage", ArgFactory.Projects_DeleteBuildStage(ProjectBuildStage_Id));
        }
        public void Projects_DeleteIssue(int? Project_Id, int? Issue_Sequence)
        {
            this.ExecuteNonQuery("Projects_DeleteIssue", ArgFactory.Projects_DeleteIssue(Project_Id, Issue_Sequence));
        }
        public Task Projects_DeleteIssueAsync(int? Project_Id, int? Issue_Sequence)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteIssue", ArgFactory.Projects_DeleteIssue(Project_Id, Issue_Sequence));
        }
        public void Projects_DeleteProject(int? Project_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteProject", ArgFactory.Projects_DeleteProject(Project_Id));
        }
        public Task Projects_DeleteProjectAsync(int? Project_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteProject", ArgFactory.Projects_DeleteProject(Project_Id));
        }
        public void Projects_DeleteRelease(int? Project_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteRelease", ArgFactory.Projects_DeleteRelease(Project_Id));
        }
        public Task Projects_DeleteReleaseAsync(int? Project_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteRelease", ArgFactory.Projects_DeleteRelease(Project_Id));
        }
        public void Projects_DeleteReleaseComment(int? ProjectRelease_Id, int? CommentSequense)
        {
            this.ExecuteNonQuery("Projects_DeleteReleaseComment", ArgFactory.Projects_DeleteReleaseComment(ProjectRelease_Id, CommentSequense));
        }
        public Task Projects_DeleteReleaseCommentAsync(int? ProjectRelease_Id, int? CommentSequense)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteReleaseComment", ArgFactory.Projects_DeleteReleaseComment(ProjectRelease_Id, CommentSequense));
        }
        public void Projects_DeleteReleaseIssue(int? ProjectRelease_Id, int? Project_Sequence)
        {
            this.ExecuteNonQuery("Projects_DeleteReleaseIssue", ArgFactory.Projects_DeleteReleaseIssue(ProjectRelease_Id, Project_Sequence));
        }
        public Task Projects_DeleteReleaseIssueAsync(int? ProjectRelease_Id, int? Project_Sequence)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteReleaseIssue", ArgFactory.Projects_DeleteReleaseIssue(ProjectRelease_Id, Project_Sequence));
        }
        public void Projects_DeleteReleasePackage(int? ProjectRelease_Id, int? Package_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteReleasePackage", ArgFactory.Projects_DeleteReleasePackage(ProjectRelease_Id, Package_Id));
        }
        public Task Projects_DeleteReleasePackageAsync(int? ProjectRelease_Id, int? Package_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteReleasePackage", ArgFactory.Projects_DeleteReleasePackage(ProjectRelease_Id, Package_Id));
        }
        public void Projects_DeleteSbom(int? ProjectReleaseSbom_Id)
        {
            this.ExecuteNonQuery("Projects_DeleteSbom", ArgFactory.Projects_DeleteSbom(ProjectReleaseSbom_Id));
        }
        public Task Projects_DeleteSbomAsync(int? ProjectReleaseSbom_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_DeleteSbom", ArgFactory.Projects_DeleteSbom(ProjectReleaseSbom_Id));
        }
        /// <summary>
        /// Projects_GetBuild and Projects_GetBuildByProject both read one row into
        /// Tables.ProjectBuilds_Extended. The second selects by project id and a Build_Number
        /// string instead of by build id.
        /// </summary>
        public Tables.ProjectBuilds_Extended Projects_GetBuild(int? ProjectBuild_Id)
        {
            return this.ExecuteRow<Tables.ProjectBuilds_Extended>("Projects_GetBuild", ArgFactory.Projects_GetBuild(ProjectBuild_Id));
        }
        public Task<Tables.ProjectBuilds_Extended> Projects_GetBuildAsync(int? ProjectBuild_Id)
        {
            return this.ExecuteRowAsync<Tables.ProjectBuilds_Extended>("Projects_GetBuild", ArgFactory.Projects_GetBuild(ProjectBuild_Id));
        }
        /// <summary>
        /// Build_Number is a string here, so no numeric conversion happens on this side.
        /// </summary>
        public Tables.ProjectBuilds_Extended Projects_GetBuildByProject(int? Project_Id, string? Build_Number)
        {
            return this.ExecuteRow<Tables.ProjectBuilds_Extended>("Projects_GetBuildByProject", ArgFactory.Projects_GetBuildByProject(Project_Id, Build_Number));
        }
        public Task<Tables.ProjectBuilds_Extended> Projects_GetBuildByProjectAsync(int? Project_Id, string? Build_Number)
        {
            return this.ExecuteRowAsync<Tables.ProjectBuilds_Extended>("Projects_GetBuildByProject", ArgFactory.Projects_GetBuildByProject(Project_Id, Build_Number));
        }
        public Tables.ProjectBuildComments Projects_GetBuildComment(int? ProjectBuild_Id, int? Comment_Sequence)
        {
            return this.ExecuteRow<Tables.ProjectBuildComments>("Projects_GetBuildComment", ArgFactory.Projects_GetBuildComment(ProjectBuild_Id, Comment_Sequence));
        }
        public Task<Tables.ProjectBuildComments> Projects_GetBuildCommentAsync(int? ProjectBuild_Id, int? Comment_Sequence)
        {
            return this.ExecuteRowAsync<Tables.ProjectBuildComments>("Projects_GetBuildComment", ArgFactory.Projects_GetBuildComment(ProjectBuild_Id, Comment_Sequence));
        }
        /// <summary>
        /// The synchronous reader returns the IEnumerable from EnumerateTable, while the async one
        /// returns the IList from ExecuteTableAsync. A caller that needs a list from the
        /// synchronous form calls ToList on it, as the static wrappers do.
        /// </summary>
        public IEnumerable<Tables.ProjectBuildPackages_Extended> Projects_GetBuildPackagesByVulnerability(int? VulnerabilityId)
        {
            return this.EnumerateTable<Tables.ProjectBuildPackages_Extended>("Projects_GetBuildPackagesByVulnerability", ArgFactory.Projects_GetBuildPackagesByVulnerability(VulnerabilityId));
        }
        public Task<IList<Tables.ProjectBuildPackages_Extended>> Projects_GetBuildPackagesByVulnerabilityAsync(int? VulnerabilityId)
        {
            return this.ExecuteTableAsync<Tables.ProjectBuildPackages_Extended>("Projects_GetBuildPackagesByVulnerability", ArgFactory.Projects_GetBuildPackagesByVulnerability(VulnerabilityId));
        }
        public Tables.ProjectBuildSboms Projects_GetBuildSbom(int? Sbom_Id)
        {
            return this.ExecuteRow<Tables.ProjectBuildSboms>("Projects_GetBuildSbom", ArgFactory.Projects_GetBuildSbom(Sbom_Id));
        }
        public Task<Tables.ProjectBuildSboms> Projects_GetBuildSbomAsync(int? Sbom_Id)
        {
            return this.ExecuteRowAsync<Tables.ProjectBuildSboms>("Projects_GetBuildSbom", ArgFactory.Projects_GetBuildSbom(Sbom_Id));
        }
        public IEnumerable<Tables.ProjectBuildSboms> Projects_GetBuildSboms(int? ProjectBuild_Id, string Value1 = null)
        {
            return this.EnumerateTable<Tables.ProjectBuildSboms>("Projects_GetBuildSboms", ArgFactory.Projects_GetBuildSboms(ProjectBuild_Id, Value1));
        }
        public Task<IList<Tables.ProjectBuildSboms>> Projects_GetBuildSbomsAsync(int? ProjectBuild_Id, string Value1 = null)
        {
            return this.ExecuteTableAsync<Tables.ProjectBuildSboms>("Projects_GetBuildSboms", ArgFactory.Projects_GetBuildSboms(ProjectBuild_Id, Value1));
        }
        public IEnumerable<Tables.ProjectBuildStages> Projects_GetBuildStages()
        {
            return this.EnumerateTable<Tables.ProjectBuildStages>("Projects_GetBuildStages", ArgFactory.Projects_GetBuildStages());
        }
        public Task<IList<Tables.ProjectBuildStages>> Projects_GetBuildStagesAsync()
        {
            return this.ExecuteTableAsync<Tables.ProjectBuildStages>("Projects_GetBuildStages", ArgFactory.Projects_GetBuildStages());
        }
        public IEnumerable<Tables.ProjectBuilds_Extended> Projects_GetBuilds(int? Project_Id = null, YNIndicator? includeArchived = null, string status = null, string releaseNumber = null, int? pageSize = null, YNIndicator? shouldFilterByLastBuild = null)
        {
            return this.EnumerateTable<Tables.ProjectBuilds_Extended>("Projects_GetBuilds", ArgFactory.Projects_GetBuilds(Project_Id, includeArchived, status, releaseNumber, pageSize, shouldFilterByLastBuild));
        }
        public Task<IList<Tables.ProjectBuilds_Extended>> Projects_GetBuildsAsync(int? Project_Id = null, YNIndicator? includeArchived = null, string status = null, string releaseNumber = null, int? pageSize = null, YNIndicator? shouldFilterByLastBuild = null)
        {
            return this.ExecuteTableAsync<Tables.ProjectBuilds_Extended>("Projects_GetBuilds", ArgFactory.Projects_GetBuilds(Project_Id, includeArchived, status, releaseNumber, pageSize, shouldFilterByLastBuild));
        }
        public IEnumerable<Tables.ProjectBuilds_Extended> Projects_GetBuildsByPackage(string Value0, string PackageGroup, string Package_Name, string Package_Version, string Value4 = null, string Value5 = null)
        {
            return this.EnumerateTable<Tables.ProjectBuilds_Extended>("Projects_GetBuildsByPackage", ArgFactory.Projects_GetBuildsByPackage(Value0, PackageGroup, Package_Name, Package_Version, Value4, Value5));
        }
        public Task<IList<Tables.ProjectBuilds_Extended>> Projects_GetBuildsByPackageAsync(string Value0, string PackageGroup, string Package_Name, string Package_Version, string Value4 = null, string Value5 = null)
        {
            return this.ExecuteTableAsync<Tables.ProjectBuilds_Extended>("Projects_GetBuildsByPackage", ArgFactory.Projects_GetBuildsByPackage(Value0, PackageGroup, Package_Name, Package_Version, Value4, Value5));
        }
        public Tables.ProjectIssues_Extended Projects_GetIssue(int? Project_Id, int? Issue_Number)
        {
            return this.ExecuteRow<Tables.ProjectIssues_Extended>("Projects_GetIssue", ArgFactory.Projects_GetIssue(Project_Id, Issue_Number));
        }
        public Task<Tables.ProjectIssues_Extended> Projects_GetIssueAsync(int? Project_Id, int? Issue_Number)
        {
            return this.ExecuteRowAsync<Tables.ProjectIssues_Extended>("Projects_GetIssue", ArgFactory.Projects_GetIssue(Project_Id, Issue_Number));
        }
        public Tables.Projects Projects_GetProject(int? Project_Id, string Project_Name = null)
        {
            return this.ExecuteRow<Tables.Projects>("Projects_GetProject", ArgFactory.Projects_GetProject(Project_Id, Project_Name));
        }
        public Task<Tables.Projects> Projects_GetProjectAsync(int? Project_Id, string Project_Name = null)
        {
            return this.ExecuteRowAsync<Tables.Projects>("Projects_GetProject", ArgFactory.Projects_GetProject(Project_Id, Project_Name));
        }
        public IEnumerable<Tables.Projects> Projects_GetProjects()
        {
            return this.EnumerateTable<Tables.Projects>("Projects_GetProjects", ArgFactory.Projects_GetProjects());
        }
        public Task<IList<Tables.Projects>> Projects_GetProjectsAsync()
        {
            return this.ExecuteTableAsync<Tables.Projects>("Projects_GetProjects", ArgFactory.Projects_GetProjects());
        }
        public IEnumerable<Tables.Projects_WithLatestBuild> Projects_GetProjectsDashboard()
        {
            return this.EnumerateTable<Tables.Projects_WithLatestBuild>("Projects_GetProjectsDashboard", ArgFactory.Projects_GetProjectsDashboard());
        }
        public Task<IList<Tables.Projects_WithLatestBuild>> Projects_GetProjectsDashboardAsync()
        {
            return this.ExecuteTableAsync<Tables.Projects_WithLatestBuild>("Projects_GetProjectsDashboard", ArgFactory.Projects_GetProjectsDashboard());
        }
        /// <summary>
        /// A release comment is read into Tables.ProjectBuildComments, the same row type
        /// Projects_GetBuildComment returns.
        /// </summary>
        public Tables.ProjectBuildComments Projects_GetReleaseComment(int? ProjectRelease_Id, int? Comment_Sequence)
        {
            return this.ExecuteRow<Tables.ProjectBuildComments>("Projects_GetReleaseComment", ArgFactory.Projects_GetReleaseComment(ProjectRelease_Id, Comment_Sequence));
        }
        public Task<Tables.ProjectBuildComments> Projects_GetReleaseCommentAsync(int? ProjectRelease_Id, int? Comment_Sequence)
        {
            return this.ExecuteRowAsync<Tables.ProjectBuildComments>("Projects_GetReleaseComment", ArgFactory.Projects_GetReleaseComment(ProjectRelease_Id, Comment_Sequence));
        }
        public IEnumerable<Tables.ProjectReleases> Projects_GetReleases(int? Project_Id)
        {
            return this.EnumerateTable<Tables.ProjectReleases>("Projects_GetReleases", ArgFactory.Projects_GetReleases(Project_Id));
        }
        public Task<IList<Tables.ProjectReleases>> Projects_GetReleasesAsync(int? Project_Id)
        {
            return this.ExecuteTableAsync<Tables.ProjectReleases>("Projects_GetReleases", ArgFactory.Projects_GetReleases(Project_Id));
        }
        public Tables.ProjectReleaseSboms Projects_GetSbom(int? Project_Id)
        {
            return this.ExecuteRow<Tables.ProjectReleaseSboms>("Projects_GetSbom", ArgFactory.Projects_GetSbom(Project_Id));
        }
        public Task<Tables.ProjectReleaseSboms> Projects_GetSbomAsync(int? Project_Id)
        {
            return this.ExecuteRowAsync<Tables.ProjectReleaseSboms>("Projects_GetSbom", ArgFactory.Projects_GetSbom(Project_Id));
        }
        public IEnumerable<Tables.ProjectReleaseSboms> Projects_GetSboms(int? ProjectRelease_Id)
        {
            return this.EnumerateTable<Tables.ProjectReleaseSboms>("Projects_GetSboms", ArgFactory.Projects_GetSboms(ProjectRelease_Id));
        }
        public Task<IList<Tables.ProjectReleaseSboms>> Projects_GetSbomsAsync(int? ProjectRelease_Id)
        {
            return this.ExecuteTableAsync<Tables.ProjectReleaseSboms>("Projects_GetSboms", ArgFactory.Projects_GetSboms(ProjectRelease_Id));
        }
        /// <summary>
        /// The document bytes go as DbType.Binary and Project_Date as DbType.DateTime, both with
        /// the size -1 used by every parameter here.
        /// </summary>
        public void Projects_ImportBuildSbom(int? Build_Id, byte[] OriginalSbom_Bytes, string OriginalFormat_Code, DateTime? Project_Date)
        {
            this.ExecuteNonQuery("Projects_ImportBuildSbom", ArgFactory.Projects_ImportBuildSbom(Build_Id, OriginalSbom_Bytes, OriginalFormat_Code, Project_Date));
        }
        public Task Projects_ImportBuildSbomAsync(int? Build_Id, byte[] OriginalSbom_Bytes, string OriginalFormat_Code, DateTime? Project_Date)
        {
            return this.ExecuteNonQueryAsync("Projects_ImportBuildSbom", ArgFactory.Projects_ImportBuildSbom(Build_Id, OriginalSbom_Bytes, OriginalFormat_Code, Project_Date));
        }
        public void Projects_PromoteBuild(int? ProjectBuild_Id, string ProjectBuildStage_Name)
        {
            this.ExecuteNonQuery("Projects_PromoteBuild", ArgFactory.Projects_PromoteBuild(ProjectBuild_Id, ProjectBuildStage_Name));
        }
        public Task Projects_PromoteBuildAsync(int? ProjectBuild_Id, string ProjectBuildStage_Name)
        {
            return this.ExecuteNonQueryAsync("Projects_PromoteBuild", ArgFactory.Projects_PromoteBuild(ProjectBuild_Id, ProjectBuildStage_Name));
        }
        /// <summary>
        /// Selects the issue by project id and sequence. Unlike Projects_ResolveReleaseIssue, no
        /// resolver name or comment is sent.
        /// </summary>
        public void Projects_ResolveIssue(int? Project_Id, int? Issue_Sequence)
        {
            this.ExecuteNonQuery("Projects_ResolveIssue", ArgFactory.Projects_ResolveIssue(Project_Id, Issue_Sequence));
        }
        public Task Projects_ResolveIssueAsync(int? Project_Id, int? Issue_Sequence)
        {
            return this.ExecuteNonQueryAsync("Projects_ResolveIssue", ArgFactory.Projects_ResolveIssue(Project_Id, Issue_Sequence));
        }
        public void Projects_ResolveReleaseIssue(int? ProjectRelease_Id, int? Issue_Sequence, string resolvedByUserName, string Value3 = null, string resolutionComment = null)
        {
            this.ExecuteNonQuery("Projects_ResolveReleaseIssue", ArgFactory.Projects_ResolveReleaseIssue(ProjectRelease_Id, Issue_Sequence, resolvedByUserName, Value3, resolutionComment));
        }
        public Task Projects_ResolveReleaseIssueAsync(int? ProjectRelease_Id, int? Issue_Sequence, string resolvedByUserName, string Value3 = null, string resolutionComment = null)
        {
            return this.ExecuteNonQueryAsync("Projects_ResolveReleaseIssue", ArgFactory.Projects_ResolveReleaseIssue(ProjectRelease_Id, Issue_Sequence, resolvedByUserName, Value3, resolutionComment));
        }
        public void Projects_SetBuildStatus(int? ProjectBuild_Id, string Value1)
        {
            this.ExecuteNonQuery("Projects_SetBuildStatus", ArgFactory.Projects_SetBuildStatus(ProjectBuild_Id, Value1));
        }
        public Task Projects_SetBuildStatusAsync(int? ProjectBuild_Id, string Value1)
        {
            return this.ExecuteNonQueryAsync("Projects_SetBuildStatus", ArgFactory.Projects_SetBuildStatus(ProjectBuild_Id, Value1));
        }
        /// <summary>
        /// Result_Code and Value3 both go as DbType.String, after the two Int32 ids.
        /// </summary>
        public void Projects_SetPackageAnalysis(int? ProjectBuild_Id, int? PackageVersion_Id, string Result_Code, string Value3)
        {
            this.ExecuteNonQuery("Projects_SetPackageAnalysis", ArgFactory.Projects_SetPackageAnalysis(ProjectBuild_Id, PackageVersion_Id, Result_Code, Value3));
        }
        public Task Projects_SetPackageAnalysisAsync(int? ProjectBuild_Id, int? PackageVersion_Id, string Result_Code, string Value3)
        {
            return this.ExecuteNonQueryAsync("Projects_SetPackageAnalysis", ArgFactory.Projects_SetPackageAnalysis(ProjectBuild_Id, PackageVersion_Id, Result_Code, Value3));
        }
        /// <summary>
        /// The indicator comes before the release id. Because the two have different types,
        /// swapping the arguments fails to compile instead of sending the id as the indicator.
        /// </summary>
        public void Projects_SetReleaseInactive(YNIndicator? Value0, int? Release_Id)
        {
            this.ExecuteNonQuery("Projects_SetReleaseInactive", ArgFactory.Projects_SetReleaseInactive(Value0, Release_Id));
        }
        public Task Projects_SetReleaseInactiveAsync(YNIndicator? Value0, int? Release_Id)
        {
            return this.ExecuteNonQueryAsync("Projects_SetReleaseInactive", ArgFactory.Projects_SetReleaseInactive(Value0, Release_Id));
        }
        /// <summary>
        /// The procedure's rows come back as issue rows. The synchronous form returns what
        /// EnumerateTable yields, and the static wrapper turns it into a list.
        /// </summary>
        public IEnumerable<Tables.ProjectIssues_Extended> Projects_UpdateIssuesForBuild(int? ProjectBuild_Id)
        {
            return this.EnumerateTable<Tables.ProjectIssues_Extended>("Projects_UpdateIssuesForBuild", ArgFactory.Projects_UpdateIssuesForBuild(ProjectBuild_Id));
        }
        public Task<IList<Tables.ProjectIssues_Extended>> Projects_UpdateIssuesForBuildAsync(int? ProjectBuild_Id)
        {
            return this.ExecuteTableAsync<Tables.ProjectIssues_Extended>("Projects_UpdateIssuesForBuild", ArgFactory.Projects_UpdateIssuesForBuild(ProjectBuild_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Projects_CreateBuildPackage(
                int? ProjectBuild_Id,
                string? PackageType_Name,
                string? PackageGroup_Name,
                string? Package_Name,
                string? Package_Version,
                string? Qualifier_Text)
            {
                // A new array is built on every call, so no two executions share parameter objects
                // or the values copied back into them.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                };
            }
            public static GenericDbParameter[] Projects_CreateOrUpdateBuild(
                int? Project_Id = null,
                string? Release_Number = null,
                string? Build_Number = null,
                string? ProjectBuildStage_Name = null,
                string? BuildStatus_Code = null,
                string? ProjectBuild_Configuration = null,
                DateTime? LastAnalyzed_Date = null,
                string? LastAnalyzed_Result_Code = null,
                int? Vulnerability_Count = null,
                int? ProjectBuild_Id = null)
            {
                // Keep @ProjectBuild_Id last. Projects_CreateOrUpdateBuild and its async form pass
                // 9 as its index.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                    new GenericDbParameter("@Release_Number", DbType.String, -1, ParameterDirection.Input, Release_Number),
                    new GenericDbParameter("@Build_Number", DbType.String, -1, ParameterDirection.Input, Build_Number),
                    new GenericDbParameter("@ProjectBuildStage_Name", DbType.String, -1, ParameterDirection.Input, ProjectBuildStage_Name),
                    new GenericDbParameter("@BuildStatus_Code", DbType.String, -1, ParameterDirection.Input, BuildStatus_Code),
                    new GenericDbParameter("@ProjectBuild_Configuration", DbType.String, -1, ParameterDirection.Input, ProjectBuild_Configuration),
                    new GenericDbParameter("@LastAnalyzed_Date", DbType.DateTime, -1, ParameterDirection.Input, LastAnalyzed_Date),
                    new GenericDbParameter("@LastAnalyzed_Result_Code", DbType.String, -1, ParameterDirection.Input, LastAnalyzed_Result_Code),
                    new GenericDbParameter("@Vulnerability_Count", DbType.Int32, -1, ParameterDirection.Input, Vulnerability_Count),
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.InputOutput, ProjectBuild_Id),
                };
            }
            public static GenericDbParameter[] Projects_CreateOrUpdateBuildComment(
                int? ProjectBuild_Id,
                string? Comment_Text,
                int? Comment_Sequence = null)
            {
                // @Comment_Sequence is InputOutput here but Input in
                // Projects_CreateOrUpdateReleaseComment.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@Comment_Text", DbType.String, -1, ParameterDirection.Input, Comment_Text),
                    new GenericDbParameter("@Comment_Sequence", DbType.Int32, -1, ParameterDirection.InputOutput, Comment_Sequence),
                };
            }
            public static GenericDbParameter[] Projects_CreateOrUpdateBuildStage(
                string? ProjectBuildStage_Name,
                string? ProjectBuildStage_Configuration,
                int? ProjectBuildStage_Id = null)
            {
                // @ProjectBuildStage_Id must stay third. Projects_CreateOrUpdateBuildStage passes
                // 2 as its index.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuildStage_Name", DbType.String, -1, ParameterDirection.Input, ProjectBuildStage_Name),
                    new GenericDbParameter("@ProjectBuildStage_Configuration", DbType.String, -1, ParameterDirection.Input, ProjectBuildStage_Configuration),
                    new GenericDbParameter("@ProjectBuildStage_Id", DbType.Int32, -1, ParameterDirection.InputOutput, ProjectBuildStage_Id),
                };
            }
            public static GenericDbParameter[] Projects_CreateOrUpdateProject(
                string? Project_Name,
                string? Project_Description,
                string? Project_Owner,
                string? Project_Configuration,
                int? FeedGroup_Id,
                string? PolicyIds_Csv = null,
                string? FeedIds_Csv = null,
                int? Project_Id = null)
            {
                // @Project_Id must stay eighth. Projects_CreateOrUpdateProject passes 7 as its
                // index.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Name", DbType.String, -1, ParameterDirection.Input, Project_Name),
                    new GenericDbParameter("@Project_Description", DbType.String, -1, ParameterDirection.Input, Project_Description),
                    new GenericDbParameter("@Project_Owner", DbType.String, -1, ParameterDirection.Input, Project_Owner),
                    new GenericDbParameter("@Project_Configuration", DbType.String, -1, ParameterDirection.Input, Project_Configuration),
                    new GenericDbParameter("@FeedGroup_Id", DbType.Int32, -1, ParameterDirection.Input, FeedGroup_Id),
                    new GenericDbParameter("@PolicyIds_Csv", DbType.String, -1, ParameterDirection.Input, PolicyIds_Csv),
                    new GenericDbParameter("@FeedIds_Csv", DbType.String, -1, ParameterDirection.Input, FeedIds_Csv),
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Project_Id),
                };
            }
            public static GenericDbParameter[] Projects_CreateOrUpdateRelease(
                int? Project_Id = null,
                string Version_Number = null,
                string ProjectRelease_Configuration = null,
                YNIndicator? Inactive_Indicator = null,
                int? ProjectRelease_Id = null)
            {
                // @Project_Id is first and InputOutput, matching the index 0 in
                // Projects_CreateOrUpdateRelease. @Inactive_Indicator goes as fixed-length ANSI
                // text like the other YNIndicator values.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Project_Id),
                    new GenericDbParameter("@Version_Number", DbType.String, -1, ParameterDirection.Input, Version_Number),
                    new GenericDbParameter("@ProjectRelease_Configuration", DbType.String, -1, ParameterDirection.Input, ProjectRelease_Configuration),
                    new GenericDbParameter("@Inactive_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Inactive_Indicator),
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                };
            }
            public static GenericDbParameter[] Projects_CreateOrUpdateReleaseComment(
                int? ProjectRelease_Id,
                string TxtComment = null,
                int? Comment_Sequence = null,
                string Comment = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@TxtComment", DbType.String, -1, ParameterDirection.Input, TxtComment),
                    new GenericDbParameter("@Comment_Sequence", DbType.Int32, -1, ParameterDirection.Input, Comment_Sequence),
                    new GenericDbParameter("@Comment", DbType.String, -1, ParameterDirection.Input, Comment),
                };
            }
            public static GenericDbParameter[] Projects_CreateReleasePackage(
                int? ProjectRelease_Id,
                int? Type,
                string Group,
                string Name_Name,
                string Version,
                string Value5)
            {
                // The parameter names follow this factory's argument names one to one, including
                // @Name_Name and @Value5.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@Type", DbType.Int32, -1, ParameterDirection.Input, Type),
                    new GenericDbParameter("@Group", DbType.String, -1, ParameterDirection.Input, Group),
                    new GenericDbParameter("@Name_Name", DbType.String, -1, ParameterDirection.Input, Name_Name),
                    new GenericDbParameter("@Version", DbType.String, -1, ParameterDirection.Input, Version),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                };
            }
            public static GenericDbParameter[] Projects_DeleteBuild(
                int? ProjectBuild_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                };
            }
            public static GenericDbParameter[] Projects_DeleteBuildComment(
                int? ProjectBuild_Id,
                int? Comment_Sequence)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@Comment_Sequence", DbType.Int32, -1, ParameterDirection.Input, Comment_Sequence),
                };
            }
            public static GenericDbParameter[] Projects_DeleteBuildPackage(
                int? ProjectBuild_Id,
                int? PackageVersion_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                };
            }
            public static GenericDbParameter[] Projects_DeleteBuildSbom(
                int? ProjectBuildSbom_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuildSbom_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuildSbom_Id),
                };
            }
            public static GenericDbParameter[] Projects_DeleteBuildStage(
                int? ProjectBuildStage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuildStage_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuildStage_Id),
                };
            }
            public static GenericDbParameter[] Projects_DeleteIssue(
                int? Project_Id,
                int? Issue_Sequence)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                    new GenericDbParameter("@Issue_Sequence", DbType.Int32, -1, ParameterDirection.Input, Issue_Sequence),
                };
            }
            public static GenericDbParameter[] Projects_DeleteProject(
                int? Project_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                };
            }
            public static GenericDbParameter[] Projects_DeleteRelease(
                int? Project_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                };
            }
            public static GenericDbParameter[] Projects_DeleteReleaseComment(
                int? ProjectRelease_Id,
                int? CommentSequense)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@CommentSequense", DbType.Int32, -1, ParameterDirection.Input, CommentSequense),
                };
            }
            public static GenericDbParameter[] Projects_DeleteReleaseIssue(
                int? ProjectRelease_Id,
                int? Project_Sequence)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@Project_Sequence", DbType.Int32, -1, ParameterDirection.Input, Project_Sequence),
                };
            }
            public static GenericDbParameter[] Projects_DeleteReleasePackage(
                int? ProjectRelease_Id,
                int? Package_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@Package_Id", DbType.Int32, -1, ParameterDirection.Input, Package_Id),
                };
            }
            public static GenericDbParameter[] Projects_DeleteSbom(
                int? ProjectReleaseSbom_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectReleaseSbom_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectReleaseSbom_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetBuild(
                int? ProjectBuild_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetBuildByProject(
                int? Project_Id,
                string? Build_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                    new GenericDbParameter("@Build_Number", DbType.String, -1, ParameterDirection.Input, Build_Number),
                };
            }
            public static GenericDbParameter[] Projects_GetBuildComment(
                int? ProjectBuild_Id,
                int? Comment_Sequence)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@Comment_Sequence", DbType.Int32, -1, ParameterDirection.Input, Comment_Sequence),
                };
            }
            public static GenericDbParameter[] Projects_GetBuildPackagesByVulnerability(
                int? VulnerabilityId)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@VulnerabilityId", DbType.Int32, -1, ParameterDirection.Input, VulnerabilityId),
                };
            }
            public static GenericDbParameter[] Projects_GetBuildSbom(
                int? Sbom_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Sbom_Id", DbType.Int32, -1, ParameterDirection.Input, Sbom_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetBuildSboms(
                int? ProjectBuild_Id,
                string Value1 = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                };
            }
            /// <summary>
            /// Array.Empty returns one shared instance, so a procedure without parameters allocates
            /// no array per call.
            /// </summary>
            public static GenericDbParameter[] Projects_GetBuildStages()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            /// <summary>
            /// These names differ from those of the caller (includeArchived, status, pageSize and
            /// the rest). Because the call is positional, these six must stay in the same order as
            /// the arguments of Projects_GetBuilds.
            /// </summary>
            public static GenericDbParameter[] Projects_GetBuilds(
                int? Project_Id = null,
                YNIndicator? IncludeArchived_Indicator = null,
                string BuildStatus_Code = null,
                string Release_Number = null,
                int? Page_Size = null,
                YNIndicator? ShouldFilterByLastBuild_Indicator = null)
            {
                // @BuildStatus_Code goes as fixed-length ANSI text here, while
                // Projects_CreateOrUpdateBuild sends its @BuildStatus_Code as DbType.String. Both
                // YNIndicator values use the fixed-length ANSI type given to every YNIndicator
                // here.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                    new GenericDbParameter("@IncludeArchived_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeArchived_Indicator),
                    new GenericDbParameter("@BuildStatus_Code", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, BuildStatus_Code),
                    new GenericDbParameter("@Release_Number", DbType.String, -1, ParameterDirection.Input, Release_Number),
                    new GenericDbParameter("@Page_Size", DbType.Int32, -1, ParameterDirection.Input, Page_Size),
                    new GenericDbParameter("@ShouldFilterByLastBuild_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ShouldFilterByLastBuild_Indicator),
                };
            }
            /// <summary>
            /// This is called positionally from Projects_GetBuildsByPackage. The first four names
            /// here, not the caller's, become the parameter names sent to the procedure.
            /// </summary>
            public static GenericDbParameter[] Projects_GetBuildsByPackage(
                string PackageType_Name,
                string PackageGroup_Name,
                string Package_Name,
                string Package_Version,
                string Value4 = null,
                string Value5 = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                };
            }
            public static GenericDbParameter[] Projects_GetIssue(
                int? Project_Id,
                int? Issue_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                    new GenericDbParameter("@Issue_Number", DbType.Int32, -1, ParameterDirection.Input, Issue_Number),
                };
            }
            public static GenericDbParameter[] Projects_GetProject(
                int? Project_Id,
                string Project_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                    new GenericDbParameter("@Project_Name", DbType.String, -1, ParameterDirection.Input, Project_Name),
                };
            }
            public static GenericDbParameter[] Projects_GetProjectInfo(
                int? Project_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetProjects()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Projects_GetProjectsDashboard()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Projects_GetRelease(
                int? ProjectRelease_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetReleaseComment(
                int? ProjectRelease_Id,
                int? Comment_Sequence)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@Comment_Sequence", DbType.Int32, -1, ParameterDirection.Input, Comment_Sequence),
                };
            }
            public static GenericDbParameter[] Projects_GetReleaseIssue(
                int? ProjectRelease_Id,
                int? Issue_Sequence)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@Issue_Sequence", DbType.Int32, -1, ParameterDirection.Input, Issue_Sequence),
                };
            }
            public static GenericDbParameter[] Projects_GetReleasePackages(
                int? ProjectRelease_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetReleasePackagesWithDetails(
                int? ProjectRelease_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetReleases(
                int? Project_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetSbom(
                int? Project_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                };
            }
            public static GenericDbParameter[] Projects_GetSboms(
                int? ProjectRelease_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                };
            }
            public static GenericDbParameter[] Projects_ImportBuildSbom(
                int? Build_Id,
                byte[] OriginalSbom_Bytes,
                string OriginalFormat_Code,
                DateTime? Project_Date)
            {
                // @Build_Id carries what the caller passes as Build_Id. The bytes are passed as
                // the value of a single Binary parameter.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Build_Id", DbType.Int32, -1, ParameterDirection.Input, Build_Id),
                    new GenericDbParameter("@OriginalSbom_Bytes", DbType.Binary, -1, ParameterDirection.Input, OriginalSbom_Bytes),
                    new GenericDbParameter("@OriginalFormat_Code", DbType.String, -1, ParameterDirection.Input, OriginalFormat_Code),
                    new GenericDbParameter("@Project_Date", DbType.DateTime, -1, ParameterDirection.Input, Project_Date),
                };
            }
            public static GenericDbParameter[] Projects_PromoteBuild(
                int? ProjectBuild_Id,
                string ProjectBuildStage_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@ProjectBuildStage_Name", DbType.String, -1, ParameterDirection.Input, ProjectBuildStage_Name),
                };
            }
            public static GenericDbParameter[] Projects_ResolveIssue(
                int? Project_Id,
                int? Issue_Sequence)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                    new GenericDbParameter("@Issue_Sequence", DbType.Int32, -1, ParameterDirection.Input, Issue_Sequence),
                };
            }
            /// <summary>
            /// This is called positionally from Projects_ResolveReleaseIssue. The names here, not
            /// the caller's camel-case ones, become the parameter names.
            /// </summary>
            public static GenericDbParameter[] Projects_ResolveReleaseIssue(
                int? ProjectRelease_Id,
                int? Issue_Sequence,
                string ResolvedByUser_Name,
                string Value3 = null,
                string ResolutionComment = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectRelease_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectRelease_Id),
                    new GenericDbParameter("@Issue_Sequence", DbType.Int32, -1, ParameterDirection.Input, Issue_Sequence),
                    new GenericDbParameter("@ResolvedByUser_Name", DbType.String, -1, ParameterDirection.Input, ResolvedByUser_Name),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@ResolutionComment", DbType.String, -1, ParameterDirection.Input, ResolutionComment),
                };
            }
            public static GenericDbParameter[] Projects_SetBuildStatus(
                int? ProjectBuild_Id,
                string Value1)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                };
            }
            public static GenericDbParameter[] Projects_SetPackageAnalysis(
                int? ProjectBuild_Id,
                int? PackageVersion_Id,
                string Result_Code,
                string Value3)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@Result_Code", DbType.String, -1, ParameterDirection.Input, Result_Code),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                };
            }
            public static GenericDbParameter[] Projects_SetReleaseInactive(
                YNIndicator? Value0,
                int? Release_Id)
            {
                // @Value0 goes as fixed-length ANSI text, the DbType used for every YNIndicator
                // here.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value0),
                    new GenericDbParameter("@Release_Id", DbType.Int32, -1, ParameterDirection.Input, Release_Id),
                };
            }
            public static GenericDbParameter[] Projects_UpdateIssuesForBuild(
                int? ProjectBuild_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                };
            }
        }
    }
}
