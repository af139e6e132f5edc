/*
 * Lists the issues of one project build in a sortable table, with a filter on resolution state and
 * an optional bulk-edit mode. CreateChildControlsInternal builds the filter select, the table and
 * the bulk-action box. The table's GetRows callback later reads this.BuildInfo, sorts it by the
 * requested key, drops rows that don't match the Resolved value, and renders each issue as links
 * plus a status block. On a free, edge-node or invalid license, BuildInfo is first replaced by a
 * copy whose issue list is fixed sample data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB.Outputs;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds
{
    [PageTitle("Project Issues")]
    [CanonicalUrl("/projects/issues")]
    [SecuredTaskRequired(ProGetSecuredTask.BrowseManageProjects)]
    internal sealed class ListBuildIssuesPage : BuildPageBase
    {
        /// <summary>
        /// GetRows matches only the exact strings "Resolved" and "Unresolved"; any other value,
        /// including null or empty, shows every issue.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Resolved { get; set; }

        /// <summary>
        /// When true, the table rows become selectable and the bulk resolve/delete box is shown.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }

        public static string BuildUrl(BuildPageBase input) => BuildUrl<ListBuildIssuesPage>(input);

        /// <summary>
        /// Keeps the current build and Resolved filter and sets only the bulk-edit flag; the Bulk
        /// Edit link uses this with true.
        /// </summary>
        public string BuildUrl(bool bulkEdit) => HttpArgumentProvider.BuildUrl<ListBuildIssuesPage>(
            Arg(nameof(this.BuildId), this.BuildId),
            Arg(nameof(this.Resolved), this.Resolved),
            Arg(nameof(this.BulkEdit), bulkEdit)
        );

        protected override void CreateChildControlsInternal(ContentContainer content)
        {
            var ddlResolved = new Select(
                new Option("All", string.Empty),
                new Option("Unresolved"),
                new Option("Resolved")
            )
            {
                SelectedValue = this.Resolved
            };
            this.BannerSections.Add(
                new BannerSection(
                    "Resolved:",
                    ddlResolved
                )
            );

            // The sample issues carry no ResolvedOn_Date, so every one of them renders as
            // Unresolved and the Resolved filter hides them all.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.InformalNotice,
                        new H2("Showing Sample Data"),
                        new P("ProGet Free Edition does not support build analysis, so the issues shown below are simulated based on sample data. The cannot be deleted or resolved.")
                    )
                );

                var issues = new List<ProjectIssues_Extended>
                {
                    new() { Issue_Sequence = 1, Package_Name = "Newtonsoft.Json", Package_Version = "12.0.3", Detail_Text = "[PGV-1970-000] This could be a really severe vulnerability that you should consider resolving.", PackageType_Name = "nuget", Project_Name = string.Empty },
                    new() { Issue_Sequence = 2, Package_Name = "Newtonsoft.Json", Package_Version = "9.0.1", Detail_Text = "[PGV-1970-000] This could be a really severe vulnerability that you should consider resolving.", PackageType_Name = "nuget", Project_Name = string.Empty },
                    new() { Issue_Sequence = 3, Package_Name = "Microsoft.AspNetCore.Http", Package_Version = "2.2.2", Detail_Text = "[PGV-2020-1045] Improper Input Validation", PackageType_Name = "nuget", Project_Name = string.Empty },
                    new() { Issue_Sequence = 4, Package_Name = "FOSS.StringUtil1000", Package_Version = "1.0.4", Detail_Text = "License GPL-3.0", PackageType_Name = "nuget", Project_Name = string.Empty },
                    new() { Issue_Sequence = 5, Package_Name = "NinjaParser.Lib", Package_Version = "18.7.0", Detail_Text = "License GPL-2.0", PackageType_Name = "nuget", Project_Name = string.Empty }
                };

                // A new object is built rather than editing the issue list in place; every other
                // collection is copied across, so only the issues differ. This must happen before
                // the table is created, because GetRows reads this.BuildInfo when it runs.
                this.BuildInfo = new Projects_GetBuildInfo()
                {
                    ProjectIssues_Extended = issues,
                    PackageLicenses_Extended = this.BuildInfo.PackageLicenses_Extended,
                    PgvdAssessments_Extended = this.BuildInfo.PgvdAssessments_Extended,
                    PgvdPackageNames_Extended = this.BuildInfo.PgvdPackageNames_Extended,
                    PgvdVulnerabilities_Extended = this.BuildInfo.PgvdVulnerabilities_Extended,
                    ProjectBuildComments = this.BuildInfo.ProjectBuildComments,
                    ProjectBuildPackages_Extended = this.BuildInfo.ProjectBuildPackages_Extended,
                    ProjectBuildPackages_Feeds = this.BuildInfo.ProjectBuildPackages_Feeds,
                    ProjectBuilds_Extended = this.BuildInfo.ProjectBuilds_Extended
                };
            }

            var tblIssues = new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Issue") { OrderByKey = nameof(ProjectIssues.Issue_Sequence) },
                    new AhTableHeaderCell("Package") { OrderByKey = nameof(ProjectIssues.Package_Name) },
                    new AhTableHeaderCell("Details"),
                    new AhTableHeaderCell("Resolved")
                )
            )
            {
                // Selection is turned on only in bulk-edit mode; each row's DataId identifies it
                // when selected.
                ID = "issues",
                AllowOrdering = true,
                AllowSelecting = this.BulkEdit,
                GetRows = input =>
                {
                    // Keys are strings, so the sequence is zero-padded to three digits to keep
                    // text order equal to numeric order: 2 becomes "002" and sorts before 10 as
                    // "010", whereas unpadded "10" would come before "2". This holds for sequences
                    // up to 999. Any other sort key, including none, sorts by resolution, with
                    // unresolved ("0") before resolved ("1").
                    Func<ProjectIssues_Extended, string> keySelector = i => input.SortKey switch
                    {
                        nameof(ProjectIssues_Extended.Issue_Sequence) => i.Issue_Sequence.ToString("000"),
                        nameof(ProjectIssues_Extended.Package_Name) => i.Package_Name,
                        nameof(ProjectIssues_Extended.ProjectBuild_Id) => i.ProjectBuild_Id?.ToString() ?? string.Empty,
                        _ => i.ResolvedOn_Date != null ? "1" : "0"
                    };

                    var issues = input.SortDescending
                        ? this.BuildInfo.ProjectIssues_Extended.OrderByDescending(keySelector)
                        : this.BuildInfo.ProjectIssues_Extended.OrderBy(keySelector);

                    var rows = new List<AhTableRow>();

                    foreach (var ret in issues)
                    {
                        // Filtering happens after sorting, inside the loop, so the sort order of
                        // the remaining rows is kept.
                        if (Resolved == "Resolved" && ret.ResolvedOn_Date == null)
                            continue;
                        if (Resolved == "Unresolved" && ret.ResolvedOn_Date != null)
                            continue;

                        var packageName = ret.Package_Name;
                        // A package group, when present, is prefixed with a slash; for example
                        // group "g" and name "n" display as "g/n".
                        if (!string.IsNullOrEmpty(ret.PackageGroup_Name))
                            packageName = ret.PackageGroup_Name + "/" + packageName;

                        // Resolved issues show the short UTC date as text and the full date as the
                        // hover title; unresolved ones show a warning block.
                        var resolved = ret.ResolvedOn_Date == null
                            ? (InfoBlock)InfoBlock.Warning("Unresolved")
                            : new InfoBlock("Resolved on " + WUtil.FormatUtcDateTime(ret.ResolvedOn_Date, DateTimeFormat.Short))
                            {
                                BlockType = InfoBlockType.Success,
                                Solid = false,
                                Title = WUtil.FormatUtcDateTime(ret.ResolvedOn_Date, DateTimeFormat.Full)
                            };

                        // The issue number opens the resolve page as a modal tied to this table,
                        // and the link is secured by the ResolveProjectIssues task with an
                        // indirect check; the package name links to the package's purl page.
                        rows.Add(
                            new AhTableRow(
                                // ID
                                new A(ResolveProjectIssuePage.BuildUrl(ret.Project_Id, ret.Issue_Sequence, ret.ProjectBuild_Id), $"#{ret.Issue_Sequence}")
                                    .ToModalLink(tblIssues)
                                    .ToSecuredLink(
                                        ProGetSecuredTask.ResolveProjectIssues,
                                        checkIndirect: true
                                    ),
                                // Package
                                new A(BrowsePurlPage.BuildUrl(ret.GetPUrl().ToString()), packageName + " " + ret.Package_Version),
                                // Details
                                ret.Detail_Text,
                                resolved
                            )
                            {
                                // The issue sequence is the row's data ID, so it is the value
                                // carried for a row chosen in bulk-edit selection.
                                DataId = ret.Issue_Sequence.ToString()
                            }
                        );
                    }

                    // Covers both an empty issue list and a filter that removed every row, so the
                    // table never renders without a body row.
                    if (rows.Count == 0)
                    {
                        rows.Add(
                            new AhTableRow(
                                new AhTableCell(
                                    new I("There are no issues to show.")
                                )
                                {
                                    ColumnSpan = 5
                                }
                            )
                        );
                    }

                    // Rows are built synchronously, so the list is returned wrapped in an already
                    // completed task.
                    return rows.AsEnumerable().AsCompletedTask();
                }
            };

            // The select is registered under the key "Resolved", the same name as the query-string
            // property that GetRows filters on.
            var filter = new SimpleFilter(tblIssues)
            {
                { "Resolved", ddlResolved }
            };

            this.HeadContent.Add(filter);

            // The bulk box is always added but shown only in bulk-edit mode; its resolve and
            // delete pages open as modals tied to the table.
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.InformalNotice,
                    new P("Bulk Edit Mode is currently enabled, which allows you to resolve and delete multiple issues by selecting them and using one of the buttons below. "),
                    new ActionButtonContainer(
                        BulkResolveIssuesPage.BuildUrl(this.BuildInfo.ProjectBuilds_Extended.Project_Id, this.BuildId)
                            .Button("Resolve selected", color: ButtonColor.Green, solid: true)
                            .ToModalLink(tblIssues),
                        BulkDeleteProjectIssuesPage.BuildUrl(this.BuildId)
                            .Button("Delete selected", color: ButtonColor.Red, solid: true)
                            .ToModalLink(tblIssues),
                        BuildUrl(this).Button("Exit bulk edit", solid: false, color: ButtonColor.Gray)
                    )
                )
                {
                    Visible = this.BulkEdit
                },
                tblIssues
            );
        }

        protected override IEnumerable<A> GetMultiButtonLinks()
        {
            // The link is hidden while bulk edit is already on, and it requires AdminProjects
            // without the indirect check used for the issue links.
            yield return new A(this.BuildUrl(true), "Bulk Edit") { Visible = !this.BulkEdit }.ToSecuredLink(ProGetSecuredTask.AdminProjects, checkIndirect: false);
        }
    }
}
