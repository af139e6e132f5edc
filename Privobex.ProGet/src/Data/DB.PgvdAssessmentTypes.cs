/*
 * Wraps assessment-type create-or-update, delete and list operations as static DB members, each a
 * one-line pass-through to Context.Default with the same arguments in the same order. Every
 * operation comes as a synchronous and an asynchronous pair that take identical parameters, and
 * the asynchronous form returns the Context task as is.
 */
using Privobex.Data;
using Tables = Privobex.ProGet.Data.Tables;
#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// AssessmentType_Id is the only optional parameter and is sent as null when omitted; the
    /// nullable id returned is whatever Context.Default gives back.
    /// </summary>
    public static int? PgvdAssessmentTypes_CreateOrUpdateAssessmentType(string? AssessmentType_Name, int? Expiration_Days, string? Severity_Code, int? Color_Value, string? AutoAssess_CVSS_Range, YNIndicator? Active_Indicator, string? AutoAssess_Pvrs_Csv, string? Description_Text, int? AssessmentType_Id = null)
        => Context.Default.PgvdAssessmentTypes_CreateOrUpdateAssessmentType(AssessmentType_Name, Expiration_Days, Severity_Code, Color_Value, AutoAssess_CVSS_Range, Active_Indicator, AutoAssess_Pvrs_Csv, Description_Text, AssessmentType_Id);

    public static Task<int?> PgvdAssessmentTypes_CreateOrUpdateAssessmentTypeAsync(string? AssessmentType_Name, int? Expiration_Days, string? Severity_Code, int? Color_Value, string? AutoAssess_CVSS_Range, YNIndicator? Active_Indicator, string? AutoAssess_Pvrs_Csv, string? Description_Text, int? AssessmentType_Id = null)
        => Context.Default.PgvdAssessmentTypes_CreateOrUpdateAssessmentTypeAsync(AssessmentType_Name, Expiration_Days, Severity_Code, Color_Value, AutoAssess_CVSS_Range, Active_Indicator, AutoAssess_Pvrs_Csv, Description_Text, AssessmentType_Id);

    /// <param name="AssessmentType_Id">Assessment Type to Remove</param>
    public static void PgvdAssessmentTypes_DeleteAssessmentType(int? AssessmentType_Id)
        => Context.Default.PgvdAssessmentTypes_DeleteAssessmentType(AssessmentType_Id);

    public static Task PgvdAssessmentTypes_DeleteAssessmentTypeAsync(int? AssessmentType_Id)
        => Context.Default.PgvdAssessmentTypes_DeleteAssessmentTypeAsync(AssessmentType_Id);

    /// <summary>
    /// ToList reads the whole sequence that Context.Default yields, so the caller gets an IList
    /// that is filled before this method returns.
    /// </summary>
    public static IList<Tables.PgvdAssessmentTypes> PgvdAssessmentTypes_GetPgvdAssessmentTypes(YNIndicator? IncludeInactive_Indicator)
        => Context.Default.PgvdAssessmentTypes_GetPgvdAssessmentTypes(IncludeInactive_Indicator).ToList();

    public static Task<IList<Tables.PgvdAssessmentTypes>> PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(YNIndicator? IncludeInactive_Indicator)
        => Context.Default.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(IncludeInactive_Indicator);
}
