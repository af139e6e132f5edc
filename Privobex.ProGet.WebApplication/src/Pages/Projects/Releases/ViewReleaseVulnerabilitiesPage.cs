/*
 * Renders a sortable table of every vulnerability recorded against the release's packages, read
 * from the PackageDetails data supplied by the base class. The rows are produced in the table's
 * GetRows callback, which receives the column and direction chosen by the user and otherwise
 * orders by score, highest first. Each row links to the vulnerability's details page and shows its
 * assessment status, days until expiration and a score block tinted by severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases;

[SecuredTaskRequired(ProGetSecuredTask.ManageProjects)]
[PageTitle("View Release Vulnerabilities")]
[CanonicalUrl("/projects/release/vulnerabilities")]
internal sealed class ViewReleaseVulnerabilitiesPage : ReleasePageBase
{
    public static string BuildUrl(int projectReleaseId) => SimplePageBase.Arg(nameof(ProjectReleaseId), projectReleaseId).BuildUrl<ViewReleaseVulnerabilitiesPage>();

    protected override void CreateChildControlsInternal(ContentContainer content)
    {
        content.Controls.Add(
            new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Package") { OrderByKey = nameof(PackageVulnerabilities_Extended.Package_Name) },
                    new AhTableHeaderCell("Version") { OrderByKey = nameof(PackageVulnerabilities_Extended.Package_Version) },
                    new AhTableHeaderCell("Title") { OrderByKey = nameof(PackageVulnerabilities_Extended.Title_Text) },
                    new AhTableHeaderCell("Assessment") { OrderByKey = nameof(PackageVulnerabilities_Extended.Severity_Code) },
                    new AhTableHeaderCell("Expiration") { OrderByKey = nameof(PackageVulnerabilities_Extended.ExpiresOn_Date) },
                    new AhTableHeaderCell("Score") { OrderByKey = nameof(PackageVulnerabilities_Extended.Score) }
                )
            )
            {
                // Ordering is turned on, and each header's OrderByKey is a property name of
                // PackageVulnerabilities_Extended, which GetRows turns back into a property
                // through reflection.
                AllowOrdering = true,
                GetRows = async input =>
                {
                    // Default order: a missing score is treated as 0, so unscored entries end up
                    // last, next to entries scored zero.
                    var sortedVulns = PackageDetails.PackageVulnerabilities_Extended.OrderByDescending(v => v.Score ?? 0);
                    var rows = new List<AhTableRow>();

                    // A requested column replaces the default order. Values are compared as boxed
                    // objects read through reflection, so null values come first in ascending
                    // order and last in descending order.
                    if (!string.IsNullOrWhiteSpace(input.orderBy))
                    {
                        var orderByProp = typeof(PackageVulnerabilities_Extended).GetProperty(input.orderBy);
                        sortedVulns = input.isDesc
                            ? PackageDetails.PackageVulnerabilities_Extended.OrderByDescending(i => orderByProp.GetValue(i))
                            : PackageDetails.PackageVulnerabilities_Extended.OrderBy(i => orderByProp.GetValue(i));
                    }

                    // A placeholder row spanning all six columns is always added, but it is
                    // visible only when there are no vulnerabilities.
                    rows.Add(
                        new AhTableRow(
                            new AhTableCell(new I("This project has no known vulnerabilities.")) { ColumnSpan = 6 }
                        )
                        {
                            Visible = !sortedVulns.Any()
                        }
                    );

                    foreach (var v in sortedVulns)
                    {
                        // A group name is joined in front with a slash, so group "org" with
                        // package "lib" is shown as "org/lib".
                        var packageName = v.Package_Name;
                        if (!string.IsNullOrEmpty(v.PackageGroup_Name))
                            packageName = v.PackageGroup_Name + "/" + packageName;

                        // The score uses the format "#0.0", so a score of 5 is shown as "5.0".
                        // Critical maps to an error block, High to a warning block and anything
                        // else to an info block, with the severity text as the tooltip; an
                        // unscored entry shows "unknown" instead.
                        rows.Add(
                            new AhTableRow(
                                packageName,
                                v.Package_Version,
                                new A(VulnerabilityDetailsPage.BuildUrl(v.Vulnerability_Id), v.Title_Text),
                                VulnerabilityAssessmentStatus.Span(v),
                                v.Expiration_Days?.ToString() ?? "-",
                                v.Score is null ? (ISimpleHtmlElement)new I("unknown") : new InfoBlock($"{v.Score:#0.0}")
                                {
                                    Title = v.ScoreSeverity_Text,
                                    Solid = false,
                                    BlockType = v.ScoreSeverity_Text switch
                                    {
                                        "Critical" => InfoBlockType.Error,
                                        "High" => InfoBlockType.Warning,
                                        _ => InfoBlockType.Info
                                    }
                                }
                            )
                            {
                                // Each row carries the vulnerability id as its data id.
                                DataId = v.Vulnerability_Id.ToString()
                            }
                        );
                    }

                    return rows;
                }
            }
        );
    }
}
