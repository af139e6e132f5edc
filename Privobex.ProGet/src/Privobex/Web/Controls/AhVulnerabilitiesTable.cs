using Privobex.ProGet.Data;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

#nullable enable

/// <summary>
/// A table of recorded vulnerabilities, optionally filtered by ecosystem (package type) and by
/// global assessment type ("Unassessed" for those without one). The rows are read from the
/// delegate when the table is written; each row's data id is the vulnerability id, which is what
/// a bulk edit of the selection receives.
/// </summary>
public sealed class AhVulnerabilitiesTable : AhTable
{
    private readonly Func<IEnumerable<ProGetVulnerability>> getVulnerabilities;

    public AhVulnerabilitiesTable(Func<IEnumerable<ProGetVulnerability>> getVulnerabilities)
        : base(new AhTableHeaderRow("Title", "Packages", "Category", "Assessment", "CVSS"))
    {
        this.getVulnerabilities = getVulnerabilities;
    }

    public string? Ecosystem { get; set; }
    public string? AssessmentType { get; set; }

    protected override Task BeforeWriteHtmlAsync()
    {
        // The stored assessments are read once for all rows.
        var assessments = DB.PgvdAssessments_GetAssessments().ToLookup(a => a.Vulnerability_Id);
        foreach (var vuln in this.getVulnerabilities().Select(v => v.WithAssessments(assessments[v.VulnerabilityId].Select(a => new ProGetAssessment(a)))))
        {
            if (!string.IsNullOrEmpty(this.Ecosystem) && !string.Equals(vuln.Ecosystem, this.Ecosystem, StringComparison.OrdinalIgnoreCase))
                continue;

            var status = new VulnerabilityAssessmentStatus(vuln);
            if (!string.IsNullOrEmpty(this.AssessmentType) && (this.AssessmentType == "Unassessed" ? status.PgvdAssessment is not null : !string.Equals(status.PgvdAssessment?.Name, this.AssessmentType, StringComparison.OrdinalIgnoreCase)))
                continue;

            this.AddRow(
                new AhTableRow(
                    new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(vuln.PgvdId), vuln),
                    string.Join(", ", vuln.Packages.Select(p => p.NameId.ToReadableName())),
                    new PvrsScoreDisplay(vuln),
                    status,
                    new CvssScoreDisplay(vuln.CvssScores)
                )
                {
                    DataId = vuln.VulnerabilityId.ToString()
                }
            );
        }

        if (this.Body.Rows.Count == 0)
            this.AddRow(new AhTableRow(new AhTableCell(new I(this.EmptyRowMessage ?? "There are no vulnerabilities.")) { ColumnSpan = 5 }));

        return base.BeforeWriteHtmlAsync();
    }
}
