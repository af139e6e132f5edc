/*
 * Plain data holders for assessment types, individual assessments and their sequenced comments;
 * required members must be set when an object is created, and all the others are optional.
 */
#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.SystemSync;

public sealed class AssessmentTypeMetadata
{
    public required string Name { get; set; }
    public int? ExpirationDays { get; set; }
    public string? SeverityCode { get; set; }
    public int? CustomColor { get; set; }
    public string? AutoAssessRange { get; set; }
    public bool Inactive { get; set; }
    public string? AutoAssessPvrsRange { get; set; }
    public string? Description { get; set; }
}

public sealed class AssessmentMetadata
{
    public required string PgvdText { get; set; }
    public required string TypeName { get; set; }
    public required DateTime Date { get; set; }
    public string? UserName { get; set; }
    public DateTime? Expiry { get; set; }

    /// <summary>
    /// Defaults to an empty array, so an assessment built without comments has an empty collection
    /// rather than null.
    /// </summary>
    public CommentMetadata[] Comments { get; set; } = [];
}

public sealed class CommentMetadata
{
    public required int Sequence { get; set; }
    public required string Comment { get; set; }
    public required DateTime Date { get; set; }
    public string? UserName { get; set; }
}
