/*
 * Groups project, build, build-stage, build-comment, build-package, build SBOM and issue
 * operations as static DB members, each passing its arguments in order to Context.Default. Every
 * operation has a synchronous form and an asynchronous form with the same parameters, and the
 * asynchronous one returns the Context task without awaiting it. Create-or-update calls return a
 * nullable id, single-record reads return a nullable table row or an Outputs object, and the one
 * list read is copied into a list before returning.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.Tables;
using TableTypes = Privobex.ProGet.Data.TableTypes;
#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// A build package is given by type, group, name, version and qualifier text, the same five
    /// strings that PackageVersionIds_GetPackageVersionId takes, whereas deleting one uses
    /// ProjectBuild_Id with a PackageVersion_Id.
    /// </summary>
    public static void Projects_CreateBuildPackage(int? ProjectBuild_Id, string? PackageType_Name, string? PackageGroup_Name, string? Package_Name, string? Package_Version, string? Qualifier_Text)
        => Context.Default.Projects_CreateBuildPackage(ProjectBuild_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text);

    public static Task Projects_CreateBuildPackageAsync(int? ProjectBuild_Id, string? PackageType_Name, string? PackageGroup_Name, string? Package_Name, string? Package_Version, string? Qualifier_Text)
        => Context.Default.Projects_CreateBuildPackageAsync(ProjectBuild_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text);

    /// <summary>
    /// Only Vulnerability_Count and ProjectBuild_Id are optional and default to null;
    /// LastAnalyzed_Date and LastAnalyzed_Result_Code must be supplied even when they are null.
    /// </summary>
    public static int? Projects_CreateOrUpdateBuild(int? Project_Id, string? Release_Number, string? Build_Number, string? ProjectBuildStage_Name, string? BuildStatus_Code, string? ProjectBuild_Configuration, DateTime? LastAnalyzed_Date, string? LastAnalyzed_Result_Code, int? Vulnerability_Count = null, int? ProjectBuild_Id = null)
        => Context.Default.Projects_CreateOrUpdateBuild(Project_Id, Release_Number, Build_Number, ProjectBuildStage_Name, BuildStatus_Code, ProjectBuild_Configuration, LastAnalyzed_Date, LastAnalyzed_Result_Code, Vulnerability_Count, ProjectBuild_Id);

    /// <summary>
    /// Takes the same ten parameters as the synchronous call, with the optional pair still at the
    /// end, so both overloads accept identical argument lists.
    /// </summary>
    public static Task<int?> Projects_CreateOrUpdateBuildAsync(int? Project_Id, string? Release_Number, string? Build_Number, string? ProjectBuildStage_Name, string? BuildStatus_Code, string? ProjectBuild_Configuration, DateTime? LastAnalyzed_Date, string? LastAnalyzed_Result_Code, int? Vulnerability_Count = null, int? ProjectBuild_Id = null)
        => Context.Default.Projects_CreateOrUpdateBuildAsync(Project_Id, Release_Number, Build_Number, ProjectBuildStage_Name, BuildStatus_Code, ProjectBuild_Configuration, LastAnalyzed_Date, LastAnalyzed_Result_Code, Vulnerability_Count, ProjectBuild_Id);

    /// <summary>
    /// A comment is addressed by ProjectBuild_Id plus Comment_Sequence, the pair that
    /// Projects_GetBuildComment and Projects_DeleteBuildComment also take; Comment_Sequence
    /// defaults to null here.
    /// </summary>
    public static int? Projects_CreateOrUpdateBuildComment(int? ProjectBuild_Id, string? Comment_Text, int? Comment_Sequence = null)
        => Context.Default.Projects_CreateOrUpdateBuildComment(ProjectBuild_Id, Comment_Text, Comment_Sequence);

    public static Task<int?> Projects_CreateOrUpdateBuildCommentAsync(int? ProjectBuild_Id, string? Comment_Text, int? Comment_Sequence = null)
        => Context.Default.Projects_CreateOrUpdateBuildCommentAsync(ProjectBuild_Id, Comment_Text, Comment_Sequence);

    /// <summary>
    /// ProjectBuildStage_Id defaults to null; Projects_CreateOrUpdateBuild refers to a stage by
    /// ProjectBuildStage_Name, not by this id.
    /// </summary>
    public static int? Projects_CreateOrUpdateBuildStage(string? ProjectBuildStage_Name, string? ProjectBuildStage_Configuration, int? ProjectBuildStage_Id = null)
        => Context.Default.Projects_CreateOrUpdateBuildStage(ProjectBuildStage_Name, ProjectBuildStage_Configuration, ProjectBuildStage_Id);

    public static Task<int?> Projects_CreateOrUpdateBuildStageAsync(string? ProjectBuildStage_Name, string? ProjectBuildStage_Configuration, int? ProjectBuildStage_Id = null)
        => Context.Default.Projects_CreateOrUpdateBuildStageAsync(ProjectBuildStage_Name, ProjectBuildStage_Configuration, ProjectBuildStage_Id);

    /// <summary>
    /// PolicyIds_Csv and FeedIds_Csv are passed as raw strings, so no splitting or number parsing
    /// happens here; both, along with Project_Id, default to null.
    /// </summary>
    public static int? Projects_CreateOrUpdateProject(string? Project_Name, string? Project_Description, string? Project_Owner, string? Project_Configuration, int? FeedGroup_Id, string? PolicyIds_Csv = null, string? FeedIds_Csv = null, int? Project_Id = null)
        => Context.Default.Projects_CreateOrUpdateProject(Project_Name, Project_Description, Project_Owner, Project_Configuration, FeedGroup_Id, PolicyIds_Csv, FeedIds_Csv, Project_Id);

    public static Task<int?> Projects_CreateOrUpdateProjectAsync(string? Project_Name, string? Project_Description, string? Project_Owner, string? Project_Configuration, int? FeedGroup_Id, string? PolicyIds_Csv = null, string? FeedIds_Csv = null, int? Project_Id = null)
        => Context.Default.Projects_CreateOrUpdateProjectAsync(Project_Name, Project_Description, Project_Owner, Project_Configuration, FeedGroup_Id, PolicyIds_Csv, FeedIds_Csv, Project_Id);

    public static void Projects_DeleteBuild(int? ProjectBuild_Id)
        => Context.Default.Projects_DeleteBuild(ProjectBuild_Id);

    public static Task Projects_DeleteBuildAsync(int? ProjectBuild_Id)
        => Context.Default.Projects_DeleteBuildAsync(ProjectBuild_Id);

    public static void Projects_DeleteBuildComment(int? ProjectBuild_Id, int? Comment_Sequence)
        => Context.Default.Projects_DeleteBuildComment(ProjectBuild_Id, Comment_Sequence);

    public static Task Projects_DeleteBuildCommentAsync(int? ProjectBuild_Id, int? Comment_Sequence)
        => Context.Default.Projects_DeleteBuildCommentAsync(ProjectBuild_Id, Comment_Sequence);

    public static void Projects_DeleteBuildPackage(int? ProjectBuild_Id, int? PackageVersion_Id)
        => Context.Default.Projects_DeleteBuildPackage(ProjectBuild_Id, PackageVersion_Id);

    public static Task Projects_DeleteBuildPackageAsync(int? ProjectBuild_Id, int? PackageVersion_Id)
        => Context.Default.Projects_DeleteBuildPackageAsync(ProjectBuild_Id, PackageVersion_Id);

    /// <summary>
    /// Addresses the SBOM record by its own ProjectBuildSbom_Id rather than by a ProjectBuild_Id.
    /// </summary>
    public static void Projects_DeleteBuildSbom(int? ProjectBuildSbom_Id)
        => Context.Default.Projects_DeleteBuildSbom(ProjectBuildSbom_Id);

    public static Task Projects_DeleteBuildSbomAsync(int? ProjectBuildSbom_Id)
        => Context.Default.Projects_DeleteBuildSbomAsync(ProjectBuildSbom_Id);

    public static void Projects_DeleteBuildStage(int? ProjectBuildStage_Id)
        => Context.Default.Projects_DeleteBuildStage(ProjectBuildStage_Id);

    public static Task Projects_DeleteBuildStageAsync(int? ProjectBuildStage_Id)
        => Context.Default.Projects_DeleteBuildStageAsync(ProjectBuildStage_Id);

    /// <summary>
    /// Issues are keyed by Project_Id and Issue_Sequence, not by build.
    /// </summary>
    public static void Projects_DeleteIssue(int? Project_Id, int? Issue_Sequence)
        => Context.Default.Projects_DeleteIssue(Project_Id, Issue_Sequence);

    public static Task Projects_DeleteIssueAsync(int? Project_Id, int? Issue_Sequence)
        => Context.Default.Projects_DeleteIssueAsync(Project_Id, Issue_Sequence);

    public static void Projects_DeleteProject(int? Project_Id)
        => Context.Default.Projects_DeleteProject(Project_Id);

    public static Task Projects_DeleteProjectAsync(int? Project_Id)
        => Context.Default.Projects_DeleteProjectAsync(Project_Id);

    /// <summary>
    /// The nullable return type lets Context.Default hand back null, so callers should check the
    /// result before reading its fields.
    /// </summary>
    public static Tables.ProjectBuilds_Extended? Projects_GetBuild(int? ProjectBuild_Id)
        => Context.Default.Projects_GetBuild(ProjectBuild_Id);

    public static Task<Tables.ProjectBuilds_Extended?> Projects_GetBuildAsync(int? ProjectBuild_Id)
        => Context.Default.Projects_GetBuildAsync(ProjectBuild_Id);

    /// <summary>
    /// Looks a build up by Project_Id and Build_Number text instead of ProjectBuild_Id, and the
    /// result may likewise be null.
    /// </summary>
    public static Tables.ProjectBuilds_Extended? Projects_GetBuildByProject(int? Project_Id, string? Build_Number)
        => Context.Default.Projects_GetBuildByProject(Project_Id, Build_Number);

    public static Task<Tables.ProjectBuilds_Extended?> Projects_GetBuildByProjectAsync(int? Project_Id, string? Build_Number)
        => Context.Default.Projects_GetBuildByProjectAsync(Project_Id, Build_Number);

    /// <summary>
    /// Reads one comment by the same ProjectBuild_Id and Comment_Sequence pair used to delete it,
    /// and the row type is nullable.
    /// </summary>
    public static Tables.ProjectBuildComments? Projects_GetBuildComment(int? ProjectBuild_Id, int? Comment_Sequence)
        => Context.Default.Projects_GetBuildComment(ProjectBuild_Id, Comment_Sequence);

    public static Task<Tables.ProjectBuildComments?> Projects_GetBuildCommentAsync(int? ProjectBuild_Id, int? Comment_Sequence)
        => Context.Default.Projects_GetBuildCommentAsync(ProjectBuild_Id, Comment_Sequence);

    /// <summary>
    /// Returns an Outputs.Projects_GetBuildInfo object declared without a nullable marker, unlike
    /// the table-row reads above.
    /// </summary>
    public static Outputs.Projects_GetBuildInfo Projects_GetBuildInfo(int? ProjectBuild_Id)
        => Context.Default.Projects_GetBuildInfo(ProjectBuild_Id);

    public static Task<Outputs.Projects_GetBuildInfo> Projects_GetBuildInfoAsync(int? ProjectBuild_Id)
        => Context.Default.Projects_GetBuildInfoAsync(ProjectBuild_Id);

    /// <summary>
    /// Returns build package that is associated with a specific vulnerability Id.
    /// </summary>
    /// <param name="VulnerabilityId">Vulnerability id, which is assigned to a specific build package</param>
    public static IList<Tables.ProjectBuildPackages_Extended> Projects_GetBuildPackagesByVulnerability(int? VulnerabilityId)
        => Context.Default.Projects_GetBuildPackagesByVulnerability(VulnerabilityId).ToList();

    /// <summary>
    /// Unlike the synchronous overload, this has no ToList step; the IList comes from the Context
    /// task as it was produced there.
    /// </summary>
    public static Task<IList<Tables.ProjectBuildPackages_Extended>> Projects_GetBuildPackagesByVulnerabilityAsync(int? VulnerabilityId)
        => Context.Default.Projects_GetBuildPackagesByVulnerabilityAsync(VulnerabilityId);
}
