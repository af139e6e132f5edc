/*
 * Shows a sortable table of the known vulnerabilities that affect the packages in one project
 * build. Rows are built lazily: the table's GetRows callback joins the build's vulnerability,
 * package-name, build-package and assessment data, picks one assessment per vulnerability and
 * package, applies the requested sort, and turns each match into a row. When the licensing flag is
 * set, the title, assessment and score cells show a "Hidden" notice instead of the details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using A = Privobex.Web.Controls.SimpleHtml.A;
using I = Privobex.Web.Controls.SimpleHtml.I;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds
{
    [PageTitle("Project Vulnerabilities")]
    [CanonicalUrl("/projects2/vulnerabilities")]
    [SecuredTaskRequired(ProGetSecuredTask.ListVulnerabilities)]
    internal sealed class ListBuildVulnerabilitiesPage : BuildPageBase
    {
        /// <summary>
        /// Delegates to the generic base helper, so the URL carries the same build context as the
        /// page passed in.
        /// </summary>
        public static string BuildUrl(BuildPageBase input) => BuildPageBase.BuildUrl<ListBuildVulnerabilitiesPage>(input);

        /// <summary>
        /// Adds a single table to the page; nothing is queried here, only when the table calls
        /// GetRows.
        /// </summary>
        protected override void CreateChildControlsInternal(ContentContainer content)
        {
            // Read once and captured by the GetRows lambda, so all rows of one page build share
            // the same value.
            var wompWompWomp = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
            var table = new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Package") { OrderByKey = "PackageName" },
                    new AhTableHeaderCell("Version") { OrderByKey = "PackageVersion" },
                    new AhTableHeaderCell("Title") { OrderByKey = "Name" },
                    new AhTableHeaderCell("Assessment") { OrderByKey = "Assessment" },
                    new AhTableHeaderCell("Expiration") { OrderByKey = "Expiry" },
                    new AhTableHeaderCell("Score") { OrderByKey = "Score" }
                ),
                Array.Empty<AhTableRow>()
            )
            {
                // Each header's OrderByKey is the string the switch below matches on, so renaming
                // a key in one place requires renaming it in the other.
                AllowOrdering = true,
                GetRows = input =>
                {
                    // A vulnerability matches a build package only if the package's version parses
                    // and lies in the affected range; a version that cannot be parsed gives null,
                    // which fails the "== true" test, so the package is dropped rather than shown.
                    // Assessments are a left join, so a match with no assessment still yields one
                    // row with a null assessment.
                    var joinedData = from vuln in this.BuildInfo.PgvdVulnerabilities_Extended
                        join vulnPackage in this.BuildInfo.PgvdPackageNames_Extended
                            on vuln.Pgvd_Id equals vulnPackage.Pgvd_Id
                        join package in this.BuildInfo.ProjectBuildPackages_Extended
                            on vulnPackage.PackageName_Id equals package.PackageName_Id
                        where PackageVersionId.FromTable(package)?.ToVersion()?.IsInRange(vulnPackage.AffectedVersions) == true
                        join assessment in this.BuildInfo.PgvdAssessments_Extended
                            on vuln.Pgvd_Id equals assessment.Pgvd_Id into assessmentsGroup
                        from assessment in assessmentsGroup.DefaultIfEmpty()
                        group new { vuln, package, assessment } by new { vuln, package } into vulnGroup
                        orderby vulnGroup.Key.package.Package_Name
                        select new
                        {
                            // Keeps assessments for this project and global ones (no project and
                            // no policy); descending Project_Id puts a project-specific one ahead
                            // of a global one. Example: a global assessment plus one for this
                            // project gives the project one; only a policy assessment leaves none,
                            // so assessment is null.
                            vuln = vulnGroup.Key.vuln,
                            package = vulnGroup.Key.package,
                            assessment = vulnGroup
                                .Where(v => v.assessment == null
                                    || v.assessment.Project_Id == this.Project.Project_Id
                                    || (v.assessment.Project_Id == null && v.assessment.Policy_Id == null))
                                .OrderByDescending(v => v.assessment?.Project_Id)
                                .FirstOrDefault()?.assessment
                        };

                    var searchResults = new List<AhTableRow>();
                    // Missing assessments sort as an empty name and as DateTime.MinValue expiry,
                    // so those rows come first ascending and last descending.
                    if (!string.IsNullOrWhiteSpace(input.OrderByKey))
                    {
                        // A sort key from the request replaces the default package-name order; an
                        // unknown key falls back to package name.
                        joinedData = input.OrderByKey switch
                        {
                            "PackageName" => input.Descending ? joinedData.OrderByDescending(v => v.package.Package_Name) : joinedData.OrderBy(v => v.package.Package_Name),
                            "PackageVersion" => input.Descending ? joinedData.OrderByDescending(v => v.package.Package_Version) : joinedData.OrderBy(v => v.package.Package_Version),
                            "Name" => input.Descending ? joinedData.OrderByDescending(v => v.vuln.PgvdId_Text) : joinedData.OrderBy(v => v.vuln.PgvdId_Text),
                            "Assessment" => input.Descending ? joinedData.OrderByDescending(v => v.assessment?.AssessmentType_Name ?? string.Empty) : joinedData.OrderBy(v => v.assessment?.AssessmentType_Name ?? string.Empty),
                            "Expiry" => input.Descending ? joinedData.OrderByDescending(v => (v.assessment?.Expiry_Date).GetValueOrDefault(DateTime.MinValue)) : joinedData.OrderBy(v => (v.assessment?.Expiry_Date).GetValueOrDefault(DateTime.MinValue)),
                            "Score" => input.Descending ? joinedData.OrderByDescending(v => v.vuln.Score) : joinedData.OrderBy(v => v.vuln.Score),
                            _ => input.Descending ? joinedData.OrderByDescending(v => v.package.Package_Name) : joinedData.OrderBy(v => v.package.Package_Name)
                        };
                    }

                    // The placeholder row is always added and only hidden when there is data;
                    // joinedData is a deferred query, so Any and the loop below each evaluate the
                    // joins.
                    searchResults.Add(new AhTableRow(new AhTableCell(new I("This project has no known vulnerabilities.")) { ColumnSpan = 4 }) { Visible = !joinedData.Any() });
                    foreach (var item in joinedData)
                    {
                        // Rebuilt from the package row to produce both the purl link target and
                        // the readable package name.
                        var name = PackageVersionId.FromTable(item.package);
                        // DataId ties the row to the vulnerability id; the expiry shows "-" when
                        // there is no chosen assessment or it has no date.
                        searchResults.Add(new AhTableRow(
                            new A(BrowsePurlPage.BuildUrl(name.ToPurl().ToString()), name.Name.ToReadableName()),
                            item.package.Package_Version,
                            wompWompWomp ? new InfoBlock(InfoBlockType.Information, "Hidden") { Solid = false, Title = "Not available in ProGet Free" } : new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(item.vuln.Pgvd_Id), item.vuln),
                            wompWompWomp ? new InfoBlock(InfoBlockType.Information, "Hidden") { Solid = false, Title = "Not available in ProGet Free" } : new VulnerabilityAssessmentStatus(item.vuln),
                            item.assessment?.Expiry_Date?.ToString() ?? "-",
                            wompWompWomp ? new InfoBlock(InfoBlockType.Information, "Hidden") { Solid = false, Title = "Not available in ProGet Free" } : new CvssScoreDisplay(item.vuln)
                        ) { DataId = item.vuln.Pgvd_Id.ToString() });
                    }

                    // The rows are computed synchronously and wrapped in a completed task, since
                    // GetRows returns a task.
                    return Task.FromResult(searchResults.AsEnumerable());
                }
            };

            content.Controls.Add(table);
        }
    }
}
