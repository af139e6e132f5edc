/*
 * Builds a paged, sortable table of a project build's packages, with a banner search box that
 * filters rows by package name. The table's row callback sorts the build's extended package list
 * either by compliance result or by a column key sent by the table. It then filters, pages and
 * emits one row per package with its licenses, compliance and vulnerability count. Licenses come
 * from the build's license records or, if there are none, from a lookup on the package URL.
 * BuildComplianceInfoBlock turns a package's analysis code and its issues into the compliance
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Project Packages")]
[CanonicalUrl("/projects2/packages")]
[SecuredTaskRequired(ProGetSecuredTask.BuildArtifacts_View)]
internal sealed class ListBuildPackagesPage : BuildPageBase
{
    /// <summary>
    /// When null or whitespace, no filtering happens; otherwise rows are kept whose Package_Name
    /// contains it, ignoring case.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string Search { get; set; }

    public static string BuildUrl(BuildPageBase input) => BuildUrl<ListBuildPackagesPage>(input);

    protected override void CreateChildControlsInternal(ContentContainer content)
    {
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

        var packagesTable = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Package") { OrderByKey = "Package_Name" },
                new AhTableHeaderCell("Version") { OrderByKey = "Package_Version" },
                new AhTableHeaderCell("Type") { OrderByKey = "PackageType_Name" },
                new AhTableHeaderCell("Licenses"),
                new AhTableHeaderCell("Compliance") { OrderByKey = "Result_Code" },
                new AhTableHeaderCell("Vulnerabilities")
            )
        )
        {
            ID = "packages",
            AllowOrdering = true,
            AllowPaging = true,
            GetRowsAsync = (input, cancellationToken) =>
            {
                // Enumerable.OrderBy is a stable sort, so this group/name/version order survives
                // as the tie-breaker under whichever ordering is applied below.
                var assets = this.BuildInfo.ProjectBuildPackages_Extended
                    .OrderBy(p => p.PackageGroup_Name)
                    .ThenBy(p => p.Package_Name)
                    .ThenBy(p => p.Package_Version);

                var rows = new List<AhTableRow>();

                if (string.IsNullOrWhiteSpace(input.OrderBy))
                {
                    // With no requested order, the worst compliance results come first (descending
                    // by the analysis comparer), then rows are ordered by name.
                    assets = assets
                        .OrderByDescending(i => i.Result_Code, PackageAnalysisResults.Comparer)
                        .ThenBy(i => i.Package_Name);
                }
                else
                {
                    // Only the compliance column uses the analysis comparer; a null comparer falls
                    // back to default string comparison.
                    var comparer = input.OrderBy == "Result_Code" ? PackageAnalysisResults.Comparer : null;

                    // The key is read by reflection from the property named by OrderBy and
                    // compared as a string, so ascending versions sort as text: "10.0" before
                    // "9.0". An unknown property name or a null value falls back to
                    // ProjectBuild_Id as the key.
                    assets = input.Descending
                        ? assets.OrderByDescending(i => (typeof(ProjectBuildPackages_Extended).GetProperty(input.OrderBy)?.GetValue(i) ?? i.ProjectBuild_Id).ToString(), comparer)
                        : assets.OrderBy(i => (typeof(ProjectBuildPackages_Extended).GetProperty(input.OrderBy)?.GetValue(i) ?? i.ProjectBuild_Id).ToString(), comparer);
                }

                // When true, the license, compliance and vulnerability cells each become a
                // "Hidden" warning block instead of real data.
                var hideStaticAnalysis = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;

                rows.Add(
                    new AhTableRow(
                        new AhTableCell(new I("This project has no packages.")) { ColumnSpan = 4 }
                    )
                    {
                        // This placeholder row is always added but shown only when the build has
                        // no packages; it checks the list before Search is applied.
                        Visible = !assets.Any()
                    }
                );

                // Paging runs after the name filter, and a missing Take means 25 rows: Skip 25
                // with no Take yields matches 26 to 50.
                foreach (var p in assets
                    .Where(p => string.IsNullOrWhiteSpace(this.Search) || p.Package_Name.Contains(this.Search, StringComparison.OrdinalIgnoreCase))
                    .Skip(input.Skip ?? 0)
                    .Take(input.Take ?? 25)
                )
                {
                    string packageName = p.Package_Name;
                    // A package in group "org" named "lib" is shown as "org/lib".
                    if (!string.IsNullOrEmpty(p.PackageGroup_Name))
                        packageName = p.PackageGroup_Name + "/" + packageName;

                    // Takes the distinct license ids recorded for this exact package version; a
                    // null license collection gives an empty list.
                    var licenses = (this.BuildInfo.PackageLicenses_Extended?
                            .Where(l => l.PackageVersion_Id == p.PackageVersion_Id)
                            .Select(l => l.External_Id)
                            .Distinct()
                            .ToList()) ?? [];

                    // With no recorded license, a license derived from the package URL is used if
                    // one is found; otherwise the cell later reads "unknown".
                    if (licenses.Count == 0)
                    {
                        var licenseFromPurl = LicenseMan.FindLicenseFromPurl(p.GetPUrl());
                        if (licenseFromPurl is not null)
                            licenses = [licenseFromPurl.Definition.Code];
                        else
                            licenses = [];
                    }

                    // These are only this version's issues, and they decide the
                    // Resolved/Unresolved suffix in the compliance block.
                    var issues = (this.BuildInfo.ProjectIssues_Extended?.Where(i => i.PackageVersion_Id == p.PackageVersion_Id).ToList()) ?? [];

                    rows.Add(
                        new AhTableRow(
                            new A(BrowsePurlPage.BuildUrl(p.GetPUrl().ToString()), packageName),
                            p.Package_Version,
                            p.PackageType_Name,
                            hideStaticAnalysis
                                ? new InfoBlock(InfoBlockType.Warning, "Hidden") { Solid = false, Title = "Not available in ProGet Free" }
                                : ( licenses.Count > 0 ? string.Join(", ", licenses) : "unknown" ),
                            hideStaticAnalysis
                                ? new InfoBlock(InfoBlockType.Warning, "Hidden") { Solid = false, Title = "Not available in ProGet Free" }
                                : BuildComplianceInfoBlock(p, issues),
                            hideStaticAnalysis
                                ? new InfoBlock(InfoBlockType.Warning, "Hidden") { Solid = false, Title = "Not available in ProGet Free" }
                                : (object)p.Vulnerability_Count
                        )
                        {
                            // Ties the row to the package version id.
                            DataId = p.PackageVersion_Id.ToString()
                        }
                    );
                }

                // All rows are built eagerly in memory and only wrapped as an async sequence.
                return rows.ToAsyncEnumerable();
            }
        };

        var searchInput = new AhTextInput();
        // The input is registered under "Search", the same name as the query-string property it
        // feeds.
        var filter = new SimpleFilter(packagesTable)
        {
            { "Search", searchInput }
        };

        this.HeadContent.Add(filter);

        this.BannerSections.Add(new BannerSection(new Label("Search:"), searchInput));

        content.Controls.Add(new Div(packagesTable) { Class = "border-box" });
    }

    internal static InfoBlock BuildComplianceInfoBlock(ProjectBuildPackages_Extended package, List<ProjectIssues_Extended> issues)
    {
        try
        {
            var text = PackageAnalysisResults.GetName(package.Result_Code);
            var type = InfoBlockType.Error;
            if (package.Result_Code == "N")
            {
                // For code "N": any unresolved issue adds "(Unresolved)" and keeps Error; if every
                // issue is resolved and at least one exists, the block reads "(Resolved)" as
                // Success; with no issues the plain name stays Error.
                if (issues.Any(i => i.ResolvedOn_Date == null))
                {
                    text += " (Unresolved)";
                }
                else if (issues.Count > 0)
                {
                    text += " (Resolved)";
                    type = InfoBlockType.Success;
                }
            }

            // "W" maps to Warning, "E" and "I" to Error, and any other code to Notice.
            var info = new InfoBlock(text) { BlockType = package.Result_Code switch
            {
                "N" => type,
                "W" => InfoBlockType.Warning,
                "E" => InfoBlockType.Error,
                "I" => InfoBlockType.Error,
                _ => InfoBlockType.Notice
            } };

            info.Title = package.Detail_Text;
            // Only "I" and "E" render as solid blocks.
            info.Solid = (package.Result_Code == "I" || package.Result_Code == "E");

            return info;
        }
        catch
        {
            // Any exception while building the block yields an Error block named for code "E",
            // still titled with the package's detail text.
            return new InfoBlock(PackageAnalysisResults.GetName("E"))
            {
                BlockType = InfoBlockType.Error,
                Title = package.Detail_Text
            };
        }
    }
}
