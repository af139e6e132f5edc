using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using TableTypes = Privobex.ProGet.Data.TableTypes;
#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Action that performs assessmentenment of a vulnerability for different reasons on a given project or globaly.
    /// </summary>
    /// <param name="PgvdId_Text">Internal PGVD1 Id. Format it's XXX-12345 where X are alphabet characters either uppercase or lowercase unless there are multiple versions.</param>
    /// <param name="Policy_Id">Selected policy</param>
    /// <param name="Project_Id">Selected Project</param>
    /// <param name="AssessmentType_Id">Type applied to the assessment</param>
    /// <param name="Expiry_Date">Date that assessment applies</param>
    /// <param name="AssessedBy_User_Name">The name of user who is applying assessment</param>
    public static void PgvdAssessments_AssessVulnerability(string? PgvdId_Text, int? Policy_Id = null, int? Project_Id = null, int? AssessmentType_Id = null, DateTime? Expiry_Date = null, string? AssessedBy_User_Name = null)
        => Context.Default.PgvdAssessments_AssessVulnerability(PgvdId_Text, Policy_Id, Project_Id, AssessmentType_Id, Expiry_Date, AssessedBy_User_Name);

    /// <summary>
    /// Async counterpart of PgvdAssessments_AssessVulnerability. Every argument but PgvdId_Text is
    /// optional, and the call completes without returning the assessment.
    /// </summary>
    public static Task PgvdAssessments_AssessVulnerabilityAsync(string? PgvdId_Text, int? Policy_Id = null, int? Project_Id = null, int? AssessmentType_Id = null, DateTime? Expiry_Date = null, string? AssessedBy_User_Name = null)
        => Context.Default.PgvdAssessments_AssessVulnerabilityAsync(PgvdId_Text, Policy_Id, Project_Id, AssessmentType_Id, Expiry_Date, AssessedBy_User_Name);

    /// <param name="Assessment_Id">Assessment id</param>
    public static void PgvdAssessments_DeleteAssessment(int? Assessment_Id)
        => Context.Default.PgvdAssessments_DeleteAssessment(Assessment_Id);

    /// <summary>
    /// Async counterpart of PgvdAssessments_DeleteAssessment; it returns no value, so the caller
    /// gets no result from the call.
    /// </summary>
    public static Task PgvdAssessments_DeleteAssessmentAsync(int? Assessment_Id)
        => Context.Default.PgvdAssessments_DeleteAssessmentAsync(Assessment_Id);

    /// <param name="Vulnerability_Id">Identifier of the vulnerability; Provides all assessments if not assigned</param>
    public static IList<Tables.PgvdAssessments_Extended> PgvdAssessments_GetAssessments(int? Vulnerability_Id = null)
        => Context.Default.PgvdAssessments_GetAssessments(Vulnerability_Id).ToList();

    /// <summary>
    /// Unlike the synchronous overload, this returns the context's list directly and does not copy
    /// it through ToList.
    /// </summary>
    public static Task<IList<Tables.PgvdAssessments_Extended>> PgvdAssessments_GetAssessmentsAsync(int? Vulnerability_Id = null)
        => Context.Default.PgvdAssessments_GetAssessmentsAsync(Vulnerability_Id);
}
