/*
 * Renders a build's package list as a sortable, pageable table with a name search box. Each row
 * shows the package link, version, type, licenses, a compliance panel and a vulnerability count.
 * The table calls `GetRows` for every sort or page request. `GetRows` sorts the build's packages,
 * filters them by `Search`, and takes one page. It then gathers each package's licenses, issues
 * and matching vulnerabilities from `BuildInfo`. When the license check reports a free edge node
 * or invalid license, the last three columns show a "Hidden" warning instead. `GetResultPanel`
 * turns a package's result code and issues into the compliance panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Products;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Project Packages")]
[CanonicalUrl($"/projects2/packages")]
[SecuredTaskRequired(ProGetSecuredTask.Build_ManageBuilds)]
internal sealed class ListBuildPackagesPage : BuildPageBase
{
    /// <summary>
    /// Optional query-string filter, bound to the search box through the `SimpleFilter` below; null
    /// or whitespace disables filtering.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Search { get; set; }

    public static string BuildUrl(BuildPageBase input) => BuildUrl<ListBuildPackagesPage>(input);

    protected override void CreateChildControlsInternal(ContentContainer content)
    {
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

        var table = new AhTable(
            headerRow: new(
                new AhTableHeaderCell("Package")
                {
                    OrderByKey = nameof(ProjectBuildPackages_Extended.Package_Name)
                },
                new AhTableHeaderCell("Version")
                {
                    OrderByKey = nameof(ProjectBuildPackages_Extended.Package_Version),
                },
                new AhTableHeaderCell("Type")
                {
                    OrderByKey = nameof(ProjectBuildPackages_Extended.PackageType_Name),
                },
                new AhTableHeaderCell("Licenses"),
                new AhTableHeaderCell("Compliance")
                {
                    OrderByKey = nameof(ProjectBuildPackages_Extended.Result_Code),
                },
                new AhTableHeaderCell("Vulnerabilities")
            ),
            rows: [])
        {
            ID = "packages",
            AllowOrdering = true,
            AllowPaging = true,
            GetRows = (input) =>
            {
                // May be null; the per-row lookup below falls back to an empty list.
                var issues = BuildInfo.ProjectIssues_Extended;

                // Keeps vulnerability/package pairs only when the package's parsed version lies in
                // the vulnerability's affected range; a version that cannot be parsed yields null
                // and is excluded. Grouping on (`Pgvd_Id`, `PackageVersion_Id`) collapses
                // duplicate join hits, so each vulnerability counts once per package version.
                var pgvdData = from vuln in BuildInfo.PgvdVulnerabilities_Extended
                               join vulnPackage in BuildInfo.PgvdPackageNames_Extended on vuln.Pgvd_Id equals vulnPackage.Pgvd_Id
                               join package in BuildInfo.ProjectBuildPackages_Extended on vulnPackage.PackageName_Id equals package.PackageName_Id
                               where PackageVersionId.FromTable(package)?.ToVersion()?.IsInRange(vulnPackage.AffectedVersions) == true
                               group new { vuln, package } by new { vuln.Pgvd_Id, package.PackageVersion_Id } into vulnId
                               select vulnId.Key;

                var packages = from i in BuildInfo.ProjectBuildPackages_Extended
                               orderby i.PackageGroup_Name, i.Package_Name, i.Package_Version
                               select i;

                var columns = new List<AhTableRow>();

                if (string.IsNullOrWhiteSpace(input.orderBy))
                {
                    // With no requested order, packages sort by result code, highest first by
                    // `PackageAnalysisResults.Comparer`, then by name. This `OrderBy` replaces the
                    // group/name/version order set above rather than extending it.
                    packages = packages
                        .OrderByDescending(i => i.Result_Code, PackageAnalysisResults.Comparer)
                        .ThenBy(i => i.Package_Name);
                }
                else
                {
                    // Only `Result_Code` gets the analysis-result comparer; every other column
                    // uses the default string comparison.
                    var comparer = input.orderBy == "Result_Code" ? PackageAnalysisResults.Comparer : null;

                    string keySelector(ProjectBuildPackages_Extended i)
                    {
                        // Sort keys come from the property named by `orderBy` via reflection. An
                        // unknown name or a null value falls back to `ProjectBuild_Id`. Keys are
                        // compared as strings, so numbers sort textually, e.g. "10" before "9".
                        return (typeof(ProjectBuildPackages_Extended).GetProperty(input.orderBy)?.GetValue(i) ?? i.ProjectBuild_Id).ToString();
                    }

                    packages = input.desc ? packages.OrderByDescending(keySelector, comparer) : packages.OrderBy(keySelector, comparer);
                }

                var isEdgeNodeOrInvalid = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;

                // Placeholder row shown only when the build has no packages at all; a search that
                // matches nothing leaves the table empty without this message.
                columns.Add(new(new AhTableCell(new I("This project has no packages."))
                {
                    ColumnSpan = 4
                })
                {
                    Visible = !packages.Any(),
                });

                // Search is a case-insensitive substring match on `Package_Name` alone, not the
                // group. Paging skips `Item1` rows (default 0) and takes `Item2` rows (default
                // 25), e.g. `Item1`=50, `Item2`=25 shows rows 51–75 of the filtered list.
                foreach (var p in (from p in packages
                                   where string.IsNullOrWhiteSpace(Search) || p.Package_Name.Contains(Search, StringComparison.OrdinalIgnoreCase)
                                   select p).Skip(input.Item1.GetValueOrDefault()).Take(input.Item2.GetValueOrDefault(25)))
                {
                    var purl = p.GetPUrl();

                    var name = p.Package_Name;
                    // Group-qualified display name, e.g. group "acme" and name "lib" become
                    // "acme/lib".
                    if (!string.IsNullOrEmpty(p.PackageGroup_Name))
                        name = p.PackageGroup_Name + "/" + name;

                    // Distinct license identifiers recorded for this exact package version; a null
                    // license collection gives an empty list.
                    var licenses = BuildInfo.PackageLicenses_Extended?.Where(l => l.PackageVersion_Id == p.PackageVersion_Id).Select(l => l.External_Id).Distinct().ToList() ?? [];

                    if (licenses.Count == 0)
                    {
                        // With no recorded license, fall back to a lookup by package URL, which
                        // yields at most one license code.
                        licenses = LicenseMan.FindLicenseFromPurl(purl) is { } found ? [found.Definition.Code] : [];
                    }

                    // Materializes the distinct vulnerability/version pairs; the count below keeps
                    // only this row's version.
                    var vulnMatch = pgvdData.ToList();

                    var issueMatch = issues?.Where(i => i.PackageVersion_Id == p.PackageVersion_Id).ToList() ?? [];

                    object licensePanel;
                    if (isEdgeNodeOrInvalid)
                    {
                        licensePanel = new InfoBlock(InfoBlockType.Warning, "Hidden") { Solid = false, Title = "Not available in ProGet Free" };
                    }
                    else
                    {
                        // Licenses are joined with commas, e.g. "MIT, Apache-2.0"; with none found
                        // the cell reads "unknown".
                        licensePanel = licenses.Count > 0 ? string.Join(", ", licenses) : (object)"unknown";
                    }

                    object compliance;
                    if (isEdgeNodeOrInvalid)
                    {
                        compliance = new InfoBlock(InfoBlockType.Warning, "Hidden") { Solid = false, Title = "Not available in ProGet Free" };
                    }
                    else
                    {
                        compliance = GetResultPanel(p, issueMatch);
                    }

                    object vulnCount;
                    if (isEdgeNodeOrInvalid)
                    {
                        vulnCount = new InfoBlock(InfoBlockType.Warning, "Hidden") { Solid = false, Title = "Not available in ProGet Free" };
                    }
                    else
                    {
                        vulnCount = vulnMatch.Count(v => v.PackageVersion_Id == p.PackageVersion_Id);
                    }


                    columns.Add(new(
                        new A(BrowsePurlPage.BuildUrl(purl.ToString()), name),
                        p.Package_Version,
                        p.PackageType_Name,
                        licensePanel,
                        compliance,
                        vulnCount
                        )
                    {
                        // Row identifier is the package version id, so client-side handling can
                        // map a row back to its package version.
                        DataId = p.PackageVersion_Id.ToString()
                    });
                }

                // Rows are built synchronously and wrapped in a completed task to satisfy the
                // asynchronous `GetRows` signature.
                return Task.FromResult(columns.AsEnumerable());
            }
        };

        var searchControl = new AhTextInput();
        // Binds the search box to the `Search` property so its value is applied to this table.
        var filter = new SimpleFilter(table)
        {
            { nameof(Search), searchControl },
        };

        this.HeadContent.Add(filter);
        this.BannerSections.Add(new BannerSection(new Label("Search:"), searchControl));
        content.Controls.Add(table);
    }

    /// <summary>
    /// Builds the compliance cell. For result code "N" the label and colour depend on the issues.
    /// With any unresolved issue it reads "(Unresolved)" and stays an error. When every issue is
    /// resolved and at least one exists, it reads "(Resolved)" and shows success. With no issues it
    /// keeps the plain name as an error.
    /// </summary>
    internal static InfoBlock GetResultPanel(ProjectBuildPackages_Extended package, List<ProjectIssues_Extended> issues)
    {
        try
        {
            var name = PackageAnalysisResults.GetName(package.Result_Code);
            var type = InfoBlockType.Error;

            if (package.Result_Code == "N")
            {
                if (issues.Any(i => i.ResolvedOn_Date == null))
                {
                    name += " (Unresolved)";
                }
                else if (issues.Count > 0)
                {
                    name += " (Resolved)";
                    type = InfoBlockType.Success;
                }
            }

            var infoBlock = new InfoBlock(name)
            {
                BlockType = package.Result_Code switch
                {
                    "N" => type,
                    "W" => InfoBlockType.Warning,
                    "E" => InfoBlockType.Error,
                    "I" => InfoBlockType.Error,
                    _ => InfoBlockType.Empty,
                },
                Title = package.Detail_Text,
                Solid = package.Result_Code is "I" or "E"
            };

            return infoBlock;
        }
        catch
        {
            // Any exception while building the panel yields the name for code "E", shown as a
            // non-solid error block that keeps the package's detail text as its title.
            return new(PackageAnalysisResults.GetName("E"))
            {
                BlockType = InfoBlockType.Error,
                Title = package.Detail_Text
            };
        }
    }
}
