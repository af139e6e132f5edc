using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Vulnerabilities;

#nullable enable

/// <summary>
/// An assessment of a vulnerability by assessment type: automatic (matched by a type's PVRS or CVSS range) or,
/// as <see cref="ProGetAssessment"/>, made by a user.
/// </summary>
public class PgvdAssessment(IPgvdAssessmentType type)
{
    public int AssessmentTypeId { get; } = type.AssessmentType_Id;
    public string Name { get; } = type.AssessmentType_Name;
    /// <summary>
    /// The severity code (N, L, M, H or C) reported to clients such as audit tools.
    /// </summary>
    public string EmittedSeverity { get; } = type.Severity_Code;
    public Color Color { get; } = PgvdAssessmentTypes.GetColor(type.Color_Value, type.Severity_Code);
}

/// <summary>
/// A stored assessment; one with neither policy nor project applies globally.
/// </summary>
public sealed class ProGetAssessment(PgvdAssessments_Extended assessment) : PgvdAssessment(assessment)
{
    public int? ProjectId { get; } = assessment.Project_Id;
    public int? PolicyId { get; } = assessment.Policy_Id;
    public DateTime? ExpiryDate { get; } = assessment.Expiry_Date;
    public bool IsGlobal => this.PolicyId is null && this.ProjectId is null;
}
