/*
 * Renders a sortable table of the vulnerabilities that affect packages in one project build. The
 * table's row callback gets the build's vulnerabilities from VulnerabilityMan. It pairs each
 * vulnerability with every recorded build package whose purl name matches and whose version is
 * affected, then builds a score, an assessment status and a details link for each pair. Rows are
 * rebuilt each time the table asks for them and are sorted by the requested column key. Under
 * free, edge-node or invalid licensing, the title, category and assessment cells show a "Hidden"
 * block instead.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Project Vulnerabilities"), CanonicalUrl("/projects2/vulnerabilities"), SecuredTaskRequired(ProGetSecuredTask.ViewVulnerabilities)]
internal sealed class ListBuildVulnerabilitiesPage : BuildPageBase
{
    /// <summary>
    /// Delegates to the base class's generic URL builder, typed to this page.
    /// </summary>
    public static string BuildUrl(BuildPageBase input) => BuildUrl<ListBuildVulnerabilitiesPage>(input);

    protected override void CreateChildControlsInternal(ContentContainer content)
    {
        // Read once when the controls are created; the row callback captures it, so every row
        // built later uses this value.
        var wompWompWomp = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;

        var resultTable = new AhTable(
            headerRow: new AhTableHeaderRow(
                new AhTableHeaderCell("Package") { OrderByKey = "PackageName" },
                new AhTableHeaderCell("Version") { OrderByKey = "PackageVersion" },
                new AhTableHeaderCell("Title") { OrderByKey = "Name" },
                new AhTableHeaderCell("Category") { OrderByKey = "Category" },
                new AhTableHeaderCell("Assessment") { OrderByKey = "Assessment" }
            ),
            rows: [])
        {
            // Each header's OrderByKey is the string matched by the sort switch below. A key that
            // matches no case sorts by package name.
            AllowOrdering = true,
            GetRowsAsync = (input, cancellationToken) =>
            {
                // Runs on every row request, before any assessment status below is created.
                VulnerabilityMan.InvalidateCachedAssessmentTypes();

                // The query is lazy. A package is kept when its purl version is affected under any
                // of the vulnerability's package entries, not only the entry whose name matched.
                // For example, a vulnerability listing packages A and B keeps A 1.0 if either
                // entry's affected range covers 1.0.
                var vulnGroups = VulnerabilityMan.EnumerateVulnerabilitiesForBuild(this.BuildId) // projects API might or might not  always match the ProjectBuildPackages from the DB
                    .Select(vuln => new
                    {
                        vuln,
                        pkgs = this.BuildInfo.ProjectBuildPackages_Extended.Where(p => vuln.Packages.Any(vp => vp.NameId == p.GetPUrl().Name))
                    })
                    .SelectMany(a => a.pkgs.Select(package => new { a.vuln, package }))
                    .Select(a => new { a.vuln, a.package, ver = a.package.GetPUrl().ToVersion() })
                    .Where(a => a.vuln.Packages.Any(vp => vp.AffectedVersions.IsVersionAffected(a.ver)))
                    .Select(a => new
                    {
                        a.vuln,
                        a.package,
                        pvrs = new PvrsScoreDisplay(a.vuln, feedId: null, this.Project.Project_Id),
                        ass = new VulnerabilityAssessmentStatus(a.vuln, null, null),
                    })
                    .Select(a => new
                    {
                        a.vuln,
                        a.package,
                        a.pvrs,
                        a.ass,
                        link = new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(pgvdId: a.vuln.PgvdId), a.vuln),
                    }).Select(a => (a.package, a.pvrs, a.ass, a.link, vuln: a.vuln));

                var rows = new List<AhTableRow>();

                // With an empty or whitespace key, rows keep the order in which VulnerabilityMan
                // returned the vulnerabilities.
                if (!string.IsNullOrWhiteSpace(input.OrderBy))
                {
                    // A missing assessment sorts as an empty string, so unassessed rows come first
                    // when ascending.
                    vulnGroups = input.OrderBy switch
                    {
                        "PackageName" => input.Descending
                            ? vulnGroups.OrderByDescending(v => v.package.Package_Name)
                            : vulnGroups.OrderBy(v => v.package.Package_Name),
                        "PackageVersion" => input.Descending
                            ? vulnGroups.OrderByDescending(v => v.package.Package_Version)
                            : vulnGroups.OrderBy(v => v.package.Package_Version),
                        "Name" => input.Descending
                            ? vulnGroups.OrderByDescending(v => v.vuln.PgvdId)
                            : vulnGroups.OrderBy(v => v.vuln.PgvdId),
                        "Assessment" => input.Descending
                            ? vulnGroups.OrderByDescending(v => v.ass.PgvdAssessment?.Name ?? string.Empty)
                            : vulnGroups.OrderBy(v => v.ass.PgvdAssessment?.Name ?? string.Empty),
                        "Category" => input.Descending
                            ? vulnGroups.OrderByDescending(v => v.pvrs.PvrsCategory.Category)
                            : vulnGroups.OrderBy(v => v.pvrs.PvrsCategory.Category),
                        _ => input.Descending
                            ? vulnGroups.OrderByDescending(v => v.package.Package_Name)
                            : vulnGroups.OrderBy(v => v.package.Package_Name),
                    };
                }

                // This message row is always added first and spans all five columns. Any() runs
                // the whole lazy query once here, and the loop below runs it again.
                rows.Add(
                    new AhTableRow(new AhTableCell(new I("This project has no known vulnerabilities.")) { ColumnSpan = 5 })
                    {
                        Visible = !vulnGroups.Any()
                    }
                );

                foreach (var (package, pvrs, ass, link, vuln) in vulnGroups)
                {
                    // Built from the package's table row; it gives both the purl for the browse
                    // link and the readable name.
                    var packageId = PackageVersionId.FromTable(package);
                    rows.Add(
                        new AhTableRow(
                            new A(BrowsePurlPage.BuildUrl(packageId.ToPurl().ToString()), packageId.Name.ToReadableName()),
                            package.Package_Version,
                            (Element)(wompWompWomp ? new InfoBlock(InfoBlockType.Normal, "Hidden") { Solid = false, Title = "Not available in ProGet Free" } : link),
                            (Element)(wompWompWomp ? new InfoBlock(InfoBlockType.Normal, "Hidden") { Solid = false, Title = "Not available in ProGet Free" } : pvrs),
                            (Element)(wompWompWomp ? new InfoBlock(InfoBlockType.Normal, "Hidden") { Solid = false, Title = "Not available in ProGet Free" } : ass)
                        )
                        {
                            // DataId holds the vulnerability id rather than the package. One
                            // vulnerability that matches two packages produces two rows with the
                            // same DataId.
                            DataId = vuln.PgvdId,
                        }
                    );
                }

                // The list is fully built before it is returned, so the async sequence only
                // replays the finished rows.
                return rows.ToAsyncEnumerable();
            }
        };
        // Wraps the table in a bordered div and adds it as the page's only content.
        content.Controls.Add(
            new Div(resultTable) { Class = "border-box" }
        );
    }
}
