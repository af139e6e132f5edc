/*
 * Builds the parameter arrays for database commands that handle package deployments, promotions,
 * deletes, version ids, vulnerability assessments and comments, policies and licensing violations.
 * Each static method of the private ArgFactory class nested in Context takes typed C# arguments
 * and returns a new GenericDbParameter array. Every entry pairs an "@"-prefixed name with the
 * matching argument, a DbType, a size, a direction and the value. The methods share no state and
 * need no call order. Methods for commands with no inputs return an empty array. An Id argument
 * marked InputOutput lets the command send a value back through that array entry.
 */
using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data
{
    public static partial class DB
    {
        public sealed partial class Context
        {
            private static partial class ArgFactory
            {
                /// <summary>
                /// Gives the four filters in the same order as the arguments. All of them default
                /// to null, so a caller may pass any subset, and each null goes into the parameter
                /// unchanged.
                /// </summary>
                public static GenericDbParameter[] Packages_GetPackageDeployments(
                    int? Feed_Id = null,
                    string Package_Name = null,
                    string Group_Name = null,
                    string Version_Text = null)
                {
                    // Sizes 200, 200 and 100 cap the name, group and version strings. The Int32
                    // feed id gets -1, the value this file uses wherever no length is given.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                        new GenericDbParameter("@Package_Name", DbType.String, 200, ParameterDirection.Input, Package_Name),
                        new GenericDbParameter("@Group_Name", DbType.String, 200, ParameterDirection.Input, Group_Name),
                        new GenericDbParameter("@Version_Text", DbType.String, 100, ParameterDirection.Input, Version_Text),
                    };
                }
                /// <summary>
                /// Takes the same name, group and version filters as the deployment lookup, plus
                /// source and target feed names. All five default to null.
                /// </summary>
                public static GenericDbParameter[] Packages_GetPackagePromotions(
                    string Package_Name = null,
                    string Group_Name = null,
                    string From_Feed_Name = null,
                    string To_Feed_Name = null,
                    string Version_Text = null)
                {
                    // The feed names are capped at 50 characters, while the version stays at 100
                    // as in the deployment parameters.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Package_Name", DbType.String, 200, ParameterDirection.Input, Package_Name),
                        new GenericDbParameter("@Group_Name", DbType.String, 200, ParameterDirection.Input, Group_Name),
                        new GenericDbParameter("@From_Feed_Name", DbType.String, 50, ParameterDirection.Input, From_Feed_Name),
                        new GenericDbParameter("@To_Feed_Name", DbType.String, 50, ParameterDirection.Input, To_Feed_Name),
                        new GenericDbParameter("@Version_Text", DbType.String, 100, ParameterDirection.Input, Version_Text),
                    };
                }
                /// <summary>
                /// Has no defaults, so callers must pass all eight values, even if some are null.
                /// The name PackgeIdSearch_Text is used as it stands in both the argument and the
                /// parameter name, and the two must stay spelled the same.
                /// </summary>
                public static GenericDbParameter[] Packages_GetPackages(
                    string FeedIds_Csv,
                    string PackgeIdSearch_Text,
                    YNIndicator? Cached_Indicator,
                    YNIndicator? NoLicense_Indicator,
                    string OrderBy_Name,
                    YNIndicator? OrderByDesc_Indicator,
                    int? Skip_Count,
                    int? Take_Count)
                {
                    // These strings are AnsiString with size -1, not the Unicode String type used
                    // by the deployment methods. The three YNIndicator values are passed as
                    // AnsiStringFixedLength with the enum value as given. Skip_Count and
                    // Take_Count follow OrderBy_Name and OrderByDesc_Indicator, so paging comes
                    // after the sort settings in the list.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@FeedIds_Csv", DbType.AnsiString, -1, ParameterDirection.Input, FeedIds_Csv),
                        new GenericDbParameter("@PackgeIdSearch_Text", DbType.AnsiString, -1, ParameterDirection.Input, PackgeIdSearch_Text),
                        new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                        new GenericDbParameter("@NoLicense_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, NoLicense_Indicator),
                        new GenericDbParameter("@OrderBy_Name", DbType.AnsiString, -1, ParameterDirection.Input, OrderBy_Name),
                        new GenericDbParameter("@OrderByDesc_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, OrderByDesc_Indicator),
                        new GenericDbParameter("@Skip_Count", DbType.Int32, -1, ParameterDirection.Input, Skip_Count),
                        new GenericDbParameter("@Take_Count", DbType.Int32, -1, ParameterDirection.Input, Take_Count),
                    };
                }
                /// <summary>
                /// Every argument is required and may be null: a feed id, a cutoff date and an
                /// indicator, all passed as they are.
                /// </summary>
                public static GenericDbParameter[] Packages_PurgeDeleteRecords(
                    int? Feed_Id,
                    System.DateTime? Before_Date,
                    YNIndicator? UseOldTable_Indicator)
                {
                    // The date is DateTime with size -1. UseOldTable_Indicator follows the same
                    // AnsiStringFixedLength pattern as the other YNIndicator parameters.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                        new GenericDbParameter("@Before_Date", DbType.DateTime, -1, ParameterDirection.Input, Before_Date),
                        new GenericDbParameter("@UseOldTable_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, UseOldTable_Indicator),
                    };
                }
                /// <summary>
                /// Unlike the other methods, it takes the group, package, version and file type as
                /// byte arrays, not strings.
                /// </summary>
                public static GenericDbParameter[] Packages_RecordPackageDelete(
                    int? Feed_Id,
                    byte[] Group_Name,
                    byte[] Package_Name,
                    byte[] Version_Text,
                    byte[] File_Type,
                    System.DateTime? DeletedOn_Date)
                {
                    // The byte-array values are DbType.Binary with sizes 200, 255, 200 and 20.
                    // Package_Name gets 255 here, but the string package names elsewhere in this
                    // file get 200.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                        new GenericDbParameter("@Group_Name", DbType.Binary, 200, ParameterDirection.Input, Group_Name),
                        new GenericDbParameter("@Package_Name", DbType.Binary, 255, ParameterDirection.Input, Package_Name),
                        new GenericDbParameter("@Version_Text", DbType.Binary, 200, ParameterDirection.Input, Version_Text),
                        new GenericDbParameter("@File_Type", DbType.Binary, 20, ParameterDirection.Input, File_Type),
                        new GenericDbParameter("@DeletedOn_Date", DbType.DateTime, -1, ParameterDirection.Input, DeletedOn_Date),
                    };
                }
                /// <summary>
                /// Ten required inputs come first. PackageDeployment_Id is last and optional, so
                /// callers can leave it out when they have no id to supply.
                /// </summary>
                public static GenericDbParameter[] Packages_RecordPackageDeployment(
                    int? Feed_Id,
                    string Package_Name,
                    string Group_Name,
                    string Version_Text,
                    string Application_Name,
                    string Url_Text,
                    string DeploymentTarget_Name,
                    System.DateTime? Deployment_Date,
                    string DeployedBy_User_Name,
                    string Description_Text,
                    int? PackageDeployment_Id = null)
                {
                    // Application_Name alone is AnsiString; the other text values are Unicode
                    // String. Description_Text uses -1 rather than a fixed length. The final entry
                    // is InputOutput, so the database can send a deployment id back through it
                    // after the command runs.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                        new GenericDbParameter("@Package_Name", DbType.String, 200, ParameterDirection.Input, Package_Name),
                        new GenericDbParameter("@Group_Name", DbType.String, 200, ParameterDirection.Input, Group_Name),
                        new GenericDbParameter("@Version_Text", DbType.String, 100, ParameterDirection.Input, Version_Text),
                        new GenericDbParameter("@Application_Name", DbType.AnsiString, 255, ParameterDirection.Input, Application_Name),
                        new GenericDbParameter("@Url_Text", DbType.String, 255, ParameterDirection.Input, Url_Text),
                        new GenericDbParameter("@DeploymentTarget_Name", DbType.String, 255, ParameterDirection.Input, DeploymentTarget_Name),
                        new GenericDbParameter("@Deployment_Date", DbType.DateTime, -1, ParameterDirection.Input, Deployment_Date),
                        new GenericDbParameter("@DeployedBy_User_Name", DbType.String, 255, ParameterDirection.Input, DeployedBy_User_Name),
                        new GenericDbParameter("@Description_Text", DbType.String, -1, ParameterDirection.Input, Description_Text),
                        new GenericDbParameter("@PackageDeployment_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageDeployment_Id),
                    };
                }
                /// <summary>
                /// Pairs a version id with a sequence of license rows for one command.
                /// </summary>
                public static GenericDbParameter[] Packages_RecordPackageLicenses(
                    int? PackageVersion_Id,
                    System.Collections.IEnumerable Licenses_Table)
                {
                    // The licenses entry uses the two-argument constructor with only a name and
                    // the sequence. No DbType, size or direction is set for it here, unlike the
                    // scalar entries.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                        new GenericDbParameter("@Licenses_Table", Licenses_Table),
                    };
                }
                /// <summary>
                /// Seven required strings come first. New_Version_Text and PackagePromotion_Id are
                /// optional and default to null.
                /// </summary>
                public static GenericDbParameter[] Packages_RecordPackagePromotion(
                    string Package_Name,
                    string Version_Text,
                    string Group_Name,
                    string From_Feed_Name,
                    string To_Feed_Name,
                    string PromotedBy_User_Name,
                    string Comments_Text,
                    string New_Version_Text = null,
                    int? PackagePromotion_Id = null)
                {
                    // The argument order here is name, version, group, which differs from the
                    // deployment methods' name, group, version. The array keeps the argument
                    // order. PackagePromotion_Id is InputOutput so a promotion id can come back
                    // through it.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Package_Name", DbType.String, 200, ParameterDirection.Input, Package_Name),
                        new GenericDbParameter("@Version_Text", DbType.String, 100, ParameterDirection.Input, Version_Text),
                        new GenericDbParameter("@Group_Name", DbType.String, 200, ParameterDirection.Input, Group_Name),
                        new GenericDbParameter("@From_Feed_Name", DbType.String, 50, ParameterDirection.Input, From_Feed_Name),
                        new GenericDbParameter("@To_Feed_Name", DbType.String, 50, ParameterDirection.Input, To_Feed_Name),
                        new GenericDbParameter("@PromotedBy_User_Name", DbType.String, 255, ParameterDirection.Input, PromotedBy_User_Name),
                        new GenericDbParameter("@Comments_Text", DbType.String, -1, ParameterDirection.Input, Comments_Text),
                        new GenericDbParameter("@New_Version_Text", DbType.String, 100, ParameterDirection.Input, New_Version_Text),
                        new GenericDbParameter("@PackagePromotion_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackagePromotion_Id),
                    };
                }
                /// <summary>
                /// Takes two version ids, one named canonical and one named duplicate. Both are
                /// required and are passed in that order as plain Int32 inputs.
                /// </summary>
                public static GenericDbParameter[] PackageVersionIds_DeduplicateId(
                    int? Canonical_PackageVersion_Id,
                    int? Duplicate_PackageVersion_Id)
                {
                    // Both entries are Input only, so neither returns a value through this array.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Canonical_PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, Canonical_PackageVersion_Id),
                        new GenericDbParameter("@Duplicate_PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, Duplicate_PackageVersion_Id),
                    };
                }
                /// <summary>
                /// Takes no inputs, so it has no parameters to build.
                /// </summary>
                public static GenericDbParameter[] PackageVersionIds_GetDuplicates()
                {
                    // Array.Empty returns the same zero-length instance on each call, so no array
                    // is allocated.
                    return System.Array.Empty<GenericDbParameter>();
                }
                /// <summary>
                /// Like the duplicates lookup, it takes no arguments and builds no parameters.
                /// </summary>
                public static GenericDbParameter[] PackageVersionIds_GetInUse()
                {
                    // Returns the shared empty array; there are no entries to fill.
                    return System.Array.Empty<GenericDbParameter>();
                }
                /// <summary>
                /// Needs a name id, version and qualifier. CreateId_Indicator and PackageVersion_Id
                /// are optional.
                /// </summary>
                public static GenericDbParameter[] PackageVersionIds_GetOrCreatePackageVersionId(
                    int? PackageName_Id,
                    string Package_Version,
                    string Qualifier_Text,
                    YNIndicator? CreateId_Indicator = null,
                    int? PackageVersion_Id = null)
                {
                    // Version and qualifier are AnsiString with size 200. PackageVersion_Id is
                    // InputOutput and last, so the resulting id can come back through the final
                    // element.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                        new GenericDbParameter("@Package_Version", DbType.AnsiString, 200, ParameterDirection.Input, Package_Version),
                        new GenericDbParameter("@Qualifier_Text", DbType.AnsiString, 200, ParameterDirection.Input, Qualifier_Text),
                        new GenericDbParameter("@CreateId_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, CreateId_Indicator),
                        new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageVersion_Id),
                    };
                }
                /// <summary>
                /// Looks up a version id from five text values, not from a name id. Only the
                /// trailing id is optional.
                /// </summary>
                public static GenericDbParameter[] PackageVersionIds_GetPackageVersionId(
                    string PackageType_Name,
                    string PackageGroup_Name,
                    string Package_Name,
                    string Package_Version,
                    string Qualifier_Text,
                    int? PackageVersion_Id = null)
                {
                    // The type name is capped at 20 and the other four strings at 200, all ANSI.
                    // As in the get-or-create method, PackageVersion_Id is InputOutput.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PackageType_Name", DbType.AnsiString, 20, ParameterDirection.Input, PackageType_Name),
                        new GenericDbParameter("@PackageGroup_Name", DbType.AnsiString, 200, ParameterDirection.Input, PackageGroup_Name),
                        new GenericDbParameter("@Package_Name", DbType.AnsiString, 200, ParameterDirection.Input, Package_Name),
                        new GenericDbParameter("@Package_Version", DbType.AnsiString, 200, ParameterDirection.Input, Package_Version),
                        new GenericDbParameter("@Qualifier_Text", DbType.AnsiString, 200, ParameterDirection.Input, Qualifier_Text),
                        new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageVersion_Id),
                    };
                }
                /// <summary>
                /// Only PgvdId_Text is required; the policy, project, assessment type, expiry and
                /// user name all default to null.
                /// </summary>
                public static GenericDbParameter[] PgvdAssessments_AssessVulnerability(
                    string PgvdId_Text,
                    int? Policy_Id = null,
                    int? Project_Id = null,
                    int? AssessmentType_Id = null,
                    System.DateTime? Expiry_Date = null,
                    string AssessedBy_User_Name = null)
                {
                    // PgvdId_Text is an ANSI string capped at 20, the same size used by every
                    // other method in this file that takes it. The user name is Unicode with size
                    // 255.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PgvdId_Text", DbType.AnsiString, 20, ParameterDirection.Input, PgvdId_Text),
                        new GenericDbParameter("@Policy_Id", DbType.Int32, -1, ParameterDirection.Input, Policy_Id),
                        new GenericDbParameter("@Project_Id", DbType.Int32, -1, ParameterDirection.Input, Project_Id),
                        new GenericDbParameter("@AssessmentType_Id", DbType.Int32, -1, ParameterDirection.Input, AssessmentType_Id),
                        new GenericDbParameter("@Expiry_Date", DbType.DateTime, -1, ParameterDirection.Input, Expiry_Date),
                        new GenericDbParameter("@AssessedBy_User_Name", DbType.String, 255, ParameterDirection.Input, AssessedBy_User_Name),
                    };
                }
                /// <summary>
                /// Takes a single assessment id as its only input.
                /// </summary>
                public static GenericDbParameter[] PgvdAssessments_DeleteAssessment(
                    int? Assessment_Id)
                {
                    // Returns a one-element array holding the id as an Int32 input.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Assessment_Id", DbType.Int32, -1, ParameterDirection.Input, Assessment_Id),
                    };
                }
                /// <summary>
                /// Vulnerability_Id is optional, so calling this with no argument still builds a
                /// single entry whose value is null.
                /// </summary>
                public static GenericDbParameter[] PgvdAssessments_GetAssessments(
                    int? Vulnerability_Id = null)
                {
                    // The array always has exactly one element, whether or not an id was given.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Vulnerability_Id", DbType.Int32, -1, ParameterDirection.Input, Vulnerability_Id),
                    };
                }
                /// <summary>
                /// Eight required settings come first, followed by an optional AssessmentType_Id.
                /// </summary>
                public static GenericDbParameter[] PgvdAssessmentTypes_CreateOrUpdateAssessmentType(
                    string AssessmentType_Name,
                    int? Expiration_Days,
                    string Severity_Code,
                    int? Color_Value,
                    string AutoAssess_CVSS_Range,
                    YNIndicator? Active_Indicator,
                    string AutoAssess_Pvrs_Csv,
                    string Description_Text,
                    int? AssessmentType_Id = null)
                {
                    // Severity_Code is fixed-length ANSI with size 1. AutoAssess_CVSS_Range is
                    // capped at 20 and AutoAssess_Pvrs_Csv at 10. The name is Unicode at 200,
                    // while the description is ANSI with -1. AssessmentType_Id is InputOutput, so
                    // the database can send an id back through it.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@AssessmentType_Name", DbType.String, 200, ParameterDirection.Input, AssessmentType_Name),
                        new GenericDbParameter("@Expiration_Days", DbType.Int32, -1, ParameterDirection.Input, Expiration_Days),
                        new GenericDbParameter("@Severity_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, Severity_Code),
                        new GenericDbParameter("@Color_Value", DbType.Int32, -1, ParameterDirection.Input, Color_Value),
                        new GenericDbParameter("@AutoAssess_CVSS_Range", DbType.AnsiString, 20, ParameterDirection.Input, AutoAssess_CVSS_Range),
                        new GenericDbParameter("@Active_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Active_Indicator),
                        new GenericDbParameter("@AutoAssess_Pvrs_Csv", DbType.AnsiString, 10, ParameterDirection.Input, AutoAssess_Pvrs_Csv),
                        new GenericDbParameter("@Description_Text", DbType.AnsiString, -1, ParameterDirection.Input, Description_Text),
                        new GenericDbParameter("@AssessmentType_Id", DbType.Int32, -1, ParameterDirection.InputOutput, AssessmentType_Id),
                    };
                }
                /// <summary>
                /// Takes the assessment type id as a plain input. Here it is not InputOutput as in
                /// the create-or-update method.
                /// </summary>
                public static GenericDbParameter[] PgvdAssessmentTypes_DeleteAssessmentType(
                    int? AssessmentType_Id)
                {
                    // Returns a single Int32 input entry.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@AssessmentType_Id", DbType.Int32, -1, ParameterDirection.Input, AssessmentType_Id),
                    };
                }
                /// <summary>
                /// The indicator is required but nullable, and it is the only input.
                /// </summary>
                public static GenericDbParameter[] PgvdAssessmentTypes_GetPgvdAssessmentTypes(
                    YNIndicator? IncludeInactive_Indicator)
                {
                    // Uses the same AnsiStringFixedLength mapping as every other YNIndicator
                    // argument in this file.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@IncludeInactive_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeInactive_Indicator),
                    };
                }
                /// <summary>
                /// Identifies the vulnerability by its text id rather than a numeric id.
                /// Comment_Sequence is optional.
                /// </summary>
                public static GenericDbParameter[] PgvdComments_CreateOrUpdateComment(
                    string PgvdId_Text,
                    string Comment_Text,
                    string CommentedBy_User_Name,
                    System.DateTime? CommentedOn_Date,
                    int? Comment_Sequence = null)
                {
                    // Comment_Text is Unicode with -1, and the user name is capped at 255.
                    // Comment_Sequence is InputOutput, so a sequence number can come back through
                    // the last element.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PgvdId_Text", DbType.AnsiString, 20, ParameterDirection.Input, PgvdId_Text),
                        new GenericDbParameter("@Comment_Text", DbType.String, -1, ParameterDirection.Input, Comment_Text),
                        new GenericDbParameter("@CommentedBy_User_Name", DbType.String, 255, ParameterDirection.Input, CommentedBy_User_Name),
                        new GenericDbParameter("@CommentedOn_Date", DbType.DateTime, -1, ParameterDirection.Input, CommentedOn_Date),
                        new GenericDbParameter("@Comment_Sequence", DbType.Int32, -1, ParameterDirection.InputOutput, Comment_Sequence),
                    };
                }
                /// <summary>
                /// Unlike the create method, it takes a numeric vulnerability id plus a sequence to
                /// pick out one comment.
                /// </summary>
                public static GenericDbParameter[] PgvdComments_DeleteComment(
                    int? Vulnerability_Id,
                    int? Comment_Sequence)
                {
                    // Both entries are Int32 inputs, with the vulnerability id first and the
                    // sequence second.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Vulnerability_Id", DbType.Int32, -1, ParameterDirection.Input, Vulnerability_Id),
                        new GenericDbParameter("@Comment_Sequence", DbType.Int32, -1, ParameterDirection.Input, Comment_Sequence),
                    };
                }
                /// <summary>
                /// Vulnerability_Id defaults to null, so a call with no argument still builds one
                /// entry with a null value.
                /// </summary>
                public static GenericDbParameter[] PgvdComments_GetComments(
                    int? Vulnerability_Id = null)
                {
                    // Returns one Int32 input for the optional id.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Vulnerability_Id", DbType.Int32, -1, ParameterDirection.Input, Vulnerability_Id),
                    };
                }
                /// <summary>
                /// Has no inputs.
                /// </summary>
                public static GenericDbParameter[] PgvdVulnerabilities_GetAllVulnerabilities()
                {
                    // Returns the shared zero-length array, as the other parameterless methods do.
                    return System.Array.Empty<GenericDbParameter>();
                }
                /// <summary>
                /// Takes one build id, which is required but nullable.
                /// </summary>
                public static GenericDbParameter[] PgvdVulnerabilities_GetBuildVulnerabilities(
                    int? ProjectBuild_Id)
                {
                    // Returns a single Int32 input for the build id.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                    };
                }
                /// <summary>
                /// Takes only the text id, with no numeric id and no InputOutput entry.
                /// </summary>
                public static GenericDbParameter[] PgvdVulnerabilities_GetOrCreateVulnerability(
                    string PgvdId_Text)
                {
                    // The text id is ANSI with size 20, so it matches the other PgvdId_Text
                    // entries.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PgvdId_Text", DbType.AnsiString, 20, ParameterDirection.Input, PgvdId_Text),
                    };
                }
                /// <summary>
                /// Both keys are optional and default to null. A caller can pass either the numeric
                /// id, the text id, or both.
                /// </summary>
                public static GenericDbParameter[] PgvdVulnerabilities_GetVulnerability(
                    int? Vulnerability_Id = null,
                    string PgvdId_Text = null)
                {
                    // Both entries are always present whether their values are null or not: the
                    // numeric id first, then the text id.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Vulnerability_Id", DbType.Int32, -1, ParameterDirection.Input, Vulnerability_Id),
                        new GenericDbParameter("@PgvdId_Text", DbType.AnsiString, 20, ParameterDirection.Input, PgvdId_Text),
                    };
                }
                /// <summary>
                /// Links a vulnerability id and a package version id. Both are required and passed
                /// as Int32 inputs.
                /// </summary>
                public static GenericDbParameter[] PgvdVulnerabilities_SetPackageVersion(
                    int? Vulnerability_Id,
                    int? PackageVersion_Id)
                {
                    // Returns two inputs in argument order, with no output entry.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Vulnerability_Id", DbType.Int32, -1, ParameterDirection.Input, Vulnerability_Id),
                        new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    };
                }
                /// <summary>
                /// Only the text id is required; the version-id list and the category default to
                /// null.
                /// </summary>
                public static GenericDbParameter[] PgvdVulnerabilities_UpdateVulnerability(
                    string PgvdId_Text,
                    string PackageVersionIds_Csv = null,
                    int? GlobalPvrs_Category = null)
                {
                    // PackageVersionIds_Csv is an ANSI string with -1, so its length is not capped
                    // here. The category is passed as Int32.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PgvdId_Text", DbType.AnsiString, 20, ParameterDirection.Input, PgvdId_Text),
                        new GenericDbParameter("@PackageVersionIds_Csv", DbType.AnsiString, -1, ParameterDirection.Input, PackageVersionIds_Csv),
                        new GenericDbParameter("@GlobalPvrs_Category", DbType.Int32, -1, ParameterDirection.Input, GlobalPvrs_Category),
                    };
                }
                /// <summary>
                /// Needs a policy id and a configuration string. PolicyException_Id is optional.
                /// </summary>
                public static GenericDbParameter[] Policies_CreateOrUpdateException(
                    int? Policy_Id,
                    string PolicyException_Configuration,
                    int? PolicyException_Id = null)
                {
                    // The configuration string is passed as DbType.Xml with size -1.
                    // PolicyException_Id is InputOutput, so an exception id can come back through
                    // the final element.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Policy_Id", DbType.Int32, -1, ParameterDirection.Input, Policy_Id),
                        new GenericDbParameter("@PolicyException_Configuration", DbType.Xml, -1, ParameterDirection.Input, PolicyException_Configuration),
                        new GenericDbParameter("@PolicyException_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PolicyException_Id),
                    };
                }
                /// <summary>
                /// Takes a name, an override code and two configuration strings. Policy_Id is
                /// optional.
                /// </summary>
                public static GenericDbParameter[] Policies_CreateOrUpdatePolicy(
                    string Policy_Name,
                    string PriorityOverride_Code,
                    string OtherRules_Configuration,
                    string RiskProfile_Configuration,
                    int? Policy_Id = null)
                {
                    // The name is Unicode capped at 50, and PriorityOverride_Code is fixed-length
                    // ANSI of size 1. Both configuration strings are DbType.Xml. Policy_Id is
                    // InputOutput and last.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Policy_Name", DbType.String, 50, ParameterDirection.Input, Policy_Name),
                        new GenericDbParameter("@PriorityOverride_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, PriorityOverride_Code),
                        new GenericDbParameter("@OtherRules_Configuration", DbType.Xml, -1, ParameterDirection.Input, OtherRules_Configuration),
                        new GenericDbParameter("@RiskProfile_Configuration", DbType.Xml, -1, ParameterDirection.Input, RiskProfile_Configuration),
                        new GenericDbParameter("@Policy_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Policy_Id),
                    };
                }
                /// <summary>
                /// Takes one exception id, passed as an input only.
                /// </summary>
                public static GenericDbParameter[] Policies_DeleteException(
                    int? PolicyException_Id)
                {
                    // Returns one Int32 input entry.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@PolicyException_Id", DbType.Int32, -1, ParameterDirection.Input, PolicyException_Id),
                    };
                }
                /// <summary>
                /// Takes one policy id, passed as an input only.
                /// </summary>
                public static GenericDbParameter[] Policies_DeletePolicy(
                    int? Policy_Id)
                {
                    // Returns one Int32 input entry for the policy id.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Policy_Id", DbType.Int32, -1, ParameterDirection.Input, Policy_Id),
                    };
                }
                /// <summary>
                /// Takes no arguments.
                /// </summary>
                public static GenericDbParameter[] Policies_GetAllPolicyData()
                {
                    // Returns the shared empty array.
                    return System.Array.Empty<GenericDbParameter>();
                }
                /// <summary>
                /// Pairs a policy id with a comma-separated list of feed ids held in one string,
                /// the same form that Packages_GetPackages takes for FeedIds_Csv.
                /// </summary>
                public static GenericDbParameter[] Policies_SetFeeds(
                    int? Policy_Id,
                    string FeedIds_Csv)
                {
                    // The list string is ANSI with -1, like the FeedIds_Csv parameter in the
                    // package lookup.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Policy_Id", DbType.Int32, -1, ParameterDirection.Input, Policy_Id),
                        new GenericDbParameter("@FeedIds_Csv", DbType.AnsiString, -1, ParameterDirection.Input, FeedIds_Csv),
                    };
                }
                /// <summary>
                /// Pairs a policy id with a sequence of assessment rule rows.
                /// </summary>
                public static GenericDbParameter[] Policies_UpdatePolicyAssessmentRules(
                    int? Policy_Id,
                    System.Collections.IEnumerable AssessmentRules_Table)
                {
                    // The rules entry uses the name-and-sequence constructor, so no DbType, size
                    // or direction is set for it here.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Policy_Id", DbType.Int32, -1, ParameterDirection.Input, Policy_Id),
                        new GenericDbParameter("@AssessmentRules_Table", AssessmentRules_Table),
                    };
                }
                /// <summary>
                /// Has the same shape as the assessment-rules method but takes license rule rows
                /// instead.
                /// </summary>
                public static GenericDbParameter[] Policies_UpdatePolicyLicenseRules(
                    int? Policy_Id,
                    System.Collections.IEnumerable LicenseRules_Table)
                {
                    // As with the other table entries, the rules are passed with only a name and
                    // the sequence.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Policy_Id", DbType.Int32, -1, ParameterDirection.Input, Policy_Id),
                        new GenericDbParameter("@LicenseRules_Table", LicenseRules_Table),
                    };
                }
                /// <summary>
                /// Takes no inputs, so the command runs with no parameters.
                /// </summary>
                public static GenericDbParameter[] ProGetLicensingViolations_DeleteAllViolations()
                {
                    // Returns the shared zero-length array.
                    return System.Array.Empty<GenericDbParameter>();
                }
                /// <summary>
                /// Both filters are optional and default to null.
                /// </summary>
                public static GenericDbParameter[] ProGetLicensingViolations_GetViolations(
                    int? Feed_Id = null,
                    int? Violation_Count = null)
                {
                    // Both entries are Int32 inputs, the feed id first and then Violation_Count,
                    // and both are always present even when null.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                        new GenericDbParameter("@Violation_Count", DbType.Int32, -1, ParameterDirection.Input, Violation_Count),
                    };
                }
            }
        }
    }
}
