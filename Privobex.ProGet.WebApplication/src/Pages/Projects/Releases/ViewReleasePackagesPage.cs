/*
 * Lists a release's packages in a sortable, paged, searchable table that is built in memory from
 * the PackageDetails the base page loaded. Each row shows licenses, issue status and vulnerability
 * count for one package version, and it has a delete action that calls the AJAX method
 * DeleteReleasePackage. A BulkEdit query flag enables row selection and shows a panel that links
 * to a bulk-delete modal. BulkEdit is forced off for users without ManageReleases before anything
 * reads it. The search box is placed in the banner and tied to the table through a SimpleFilter in
 * the head content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [CanonicalUrl("/projects/release/packages")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewReleases)]
    [PageTitle("View Release Packages")]
    internal sealed class ViewReleasePackagesPage : ReleasePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public string Search { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }
        /// <summary>
        /// When bulkEdit is left null, the argument is passed as null; the page's own "Exit bulk
        /// delete" link builds its URL that way.
        /// </summary>
        public static string BuildUrl(int projectReleaseId, bool? bulkEdit = default)
        {
            return HttpArgumentProvider.BuildUrl<ViewReleasePackagesPage>(
                Arg("ProjectReleaseId", projectReleaseId),
                Arg("BulkEdit", bulkEdit)
            );
        }
        protected override void CreateChildControlsInternal(ContentContainer content)
        {
            // This reset must come before the table and panel read BulkEdit, so a hand-edited URL
            // cannot enable selection for an unauthorized user.
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageReleases))
            {
                this.BulkEdit = false;
            }

            this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

            var searchBox = new AhTextInput();

            // The OrderByKey values are property names taken through nameof, which lets GetRows
            // resolve them by reflection.
            var packageTable = new AhTable(
                header: new AhTableHeaderRow(
                    new AhTableHeaderCell("Package") { OrderByKey = nameof(ProjectReleasePackages_Extended.Package_Name) },
                    new AhTableHeaderCell("Version") { OrderByKey = nameof(ProjectReleasePackages_Extended.Package_Version) },
                    new AhTableHeaderCell("Type") { OrderByKey = nameof(ProjectReleasePackages_Extended.PackageType_Name) },
                    new AhTableHeaderCell("Licenses"),
                    new AhTableHeaderCell("Issue Status"),
                    new AhTableHeaderCell("Vulnerabilities"),
                    new AhTableHeaderCell()
                )
            )
            {
                // AllowSelecting follows the possibly reset BulkEdit, so checkboxes appear only in
                // bulk mode.
                ID = "packages",
                AllowOrdering = true,
                AllowPaging = true,
                AllowSelecting = this.BulkEdit
            };

            // This runs on every table fetch, and it filters, sorts and pages the already loaded
            // package list without querying the database again.
            packageTable.GetRows = input =>
            {
                // The default order is group, then name, then version.
                var allPackages = this.PackageDetails.ProjectReleasePackages_Extended
                    .OrderBy(m => m.PackageGroup_Name)
                    .ThenBy(o => o.Package_Name)
                    .ThenBy(r => r.Package_Version);

                var rows = new List<AhTableRow>();

                // A requested sort replaces the whole default ordering with a single-key sort on
                // the named property, so rows with equal keys get no secondary order.
                if (!string.IsNullOrWhiteSpace(input.OrderBy) )
                {
                    var orderByProp = typeof(ProjectReleasePackages_Extended).GetProperty(input.OrderBy);
                    allPackages = input.OrderDescending
                        ? this.PackageDetails.ProjectReleasePackages_Extended.OrderByDescending(i => orderByProp.GetValue(i))
                        : this.PackageDetails.ProjectReleasePackages_Extended.OrderBy(i => orderByProp.GetValue(i));
                }

                // This placeholder row is always added but is shown only when the release has no
                // packages at all; the search filter does not affect it.
                rows.Add(
                    new AhTableRow(
                        new AhTableCell(
                            new I("This project has no packages.")
                        )
                        {
                            ColumnSpan = 4
                        }
                    )
                    {
                        Visible = !allPackages.Any()
                    }
                );                

                // The search matches Package_Name only, case-insensitively, before paging: with
                // Offset 50 and no Limit, rows 51 to 75 of the matches are returned.
                foreach (var pkg in allPackages.Where(s => string.IsNullOrWhiteSpace(this.Search) || s.Package_Name.Contains(this.Search, StringComparison.OrdinalIgnoreCase)).Skip(input.Offset ?? 0).Take(input.Limit ?? 25))
                {
                    var name = pkg.Package_Name;
                    if (!string.IsNullOrEmpty(pkg.PackageGroup_Name))
                        name = pkg.PackageGroup_Name + "/" + name;

                    // Licenses are de-duplicated per package version. An empty list renders as
                    // "unknown".
                    var licenses = this.PackageDetails.PackageLicenses_Extended
                        ?.Where(l => l.PackageVersion_Id == pkg.PackageVersion_Id)
                        .Select(l => l.External_Id)
                        .Distinct()
                        .ToList();

                    var vulnerabilities = this.PackageDetails.PackageVulnerabilities_Extended
                        ?.Where(v => v.PackageVersion_Id == pkg.PackageVersion_Id)
                        .Select(v => v.Vulnerability_Id)
                        .Distinct()
                        .ToList();

                    // Issues are matched on package version, so several issues on one version are
                    // counted together.
                    var issues = PackageDetails.ProjectReleaseIssues_Extended
                        .Where(i => i.PackageVersion_Id == pkg.PackageVersion_Id)
                        .ToList();

                    // With three issues of which two are open, the cell reads "2 Unresolved
                    // Issues" as an error. When all issues are resolved it reads "Resolved
                    // Issues", and with none it reads "No Issues".
                    rows.Add(new AhTableRow(
                        new A(BrowsePurlPage.BuildUrl(pkg.GetPUrl().ToString()), name),
                        pkg.Package_Version,
                        pkg.PackageType_Name,
                        (licenses.Count > 0) ? string.Join(", ", licenses) : "unknown",
                        (issues.Count > 0)
                            ? ((issues.Any(i => !i.ResolvedOn_Date.HasValue)) ? InfoBlock.Error($"{issues.Where(i => !i.ResolvedOn_Date.HasValue).Count()} Unresolved Issues") : InfoBlock.Success("Resolved Issues"))
                            : InfoBlock.Success("No Issues"),

                        vulnerabilities.Count,
                        new AhTableCell(
                            new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeleteReleasePackage, this.ProjectReleaseId, pkg.PackageVersion_Id))
                            {
                                UpdateOnClose = packageTable,
                                ConfirmationMessage = "Are you sure you want to delete this package?"
                            }
                        )
                    )
                    {
                        // The version id is stored as the row's data id, which ties a selected row
                        // to its package version in bulk mode.
                        DataId = pkg.PackageVersion_Id.ToString()
                    });
                }

                return Task.FromResult(rows.AsEnumerable());
            };

            this.HeadContent.Add(
                new SimpleFilter(
                    packageTable
                )
                {
                    { "Search", searchBox }
                }
            );

            this.BannerSections.Add(
                new BannerSection(
                    new Label("Search:"),
                    searchBox
                )
            );

            // The panel appears only in bulk mode. Its delete button opens the bulk-delete page as
            // a modal, and its exit link reloads the page without the flag.
            content.Controls.Add(
                new InfoBox(InfoBoxType.Information,
                    new P("Bulk Delete Mode is currently enabled, which allows you to delete multiple release packages by selecting them and the delete button below."),
                    new ActionButtonContainer((
                        new ButtonLink(BulkDeleteReleasePackagesPage.BuildUrl(this.ProjectReleaseId), "Delete selected") { Color = ButtonColor.Red, Solid = true }).ToModalLink(),
                        new ButtonLink(BuildUrl(this.ProjectReleaseId), "Exit bulk delete") { Solid = false, Color = ButtonColor.Orange }
                    )
                ) { Visible = this.BulkEdit },
                new TitledContainer(
                    new TitledContainerHeading(
                        "Release Packages",
                        new A(BuildUrl(this.ProjectReleaseId, true), "bulk delete")
                        {
                            Visible = !this.BulkEdit && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageReleases)
                        }
                    ),
                    packageTable
                )
            );
        }

        /// <summary>
        /// This endpoint is reached from each row's delete button, and it carries its own
        /// ManageReleases check apart from the page's ViewReleases check. The package id it
        /// receives is the row's PackageVersion_Id.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageReleases)]
        public static Task DeleteReleasePackage(int projectReleaseId, int packageId)
        {
            return DB.Projects_DeleteReleasePackageAsync(projectReleaseId, packageId);
        }

        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new StylesheetResource("/pages/projects/releases/viewreleasepackagespage.cs.css"));
        }
    }
}
