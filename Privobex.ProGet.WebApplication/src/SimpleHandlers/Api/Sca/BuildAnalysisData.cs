/*
 * Carries a build's optional analysis results and turns them into a display status; a null status
 * code reads as not analyzed.
 */
using Privobex.ProGet.Data.Domains;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca;

internal sealed class BuildAnalysisData
{
    public DateTime? LastAnalyzedDate { get; init; }
    public string? StatusCode { get; init; }
    public int? IssueCount { get; init; }
    public int? UnresolvedIssueCount { get; init; }

    public string? StatusText
    {
        get
        {
            if (this.StatusCode is null)
                return "Not analyzed";

            var status = PackageAnalysisResults.GetName(this.StatusCode);
            // A null or zero IssueCount adds no suffix; for example, 3 issues with 0 unresolved
            // append " (Resolved)".
            if (this.IssueCount is > 0)
                status += this.UnresolvedIssueCount is > 0 ? " (Unresolved)" : " (Resolved)";

            return status;
        }
    }
    public string? BuildStage { get; init; }
    public int? TotalPackages { get; init; }
}
