/*
 * Shows a build's issues in a sortable table, with a Resolved filter in the banner and an optional
 * bulk edit mode. CreateChildControlsInternal builds the filter dropdown. Under the free, edge
 * node or invalid license check it swaps the build's loaded issues for in-memory samples. It then
 * installs a row callback that sorts, filters and formats whatever
 * BuildInfo.ProjectIssues_Extended holds when the table asks for rows. The same dropdown instance
 * sits in the banner and in the SimpleFilter, tying it to the Resolved query argument. BulkEdit
 * switches on row selection and the bulk action box, and hides the Bulk Edit link that
 * GetMultiButtonLinks yields.
 */
using Privobex.Documentation;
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
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    /// <summary>
    /// Viewing needs ViewBuild; inside the page, issue links are further secured with ResolveIssues
    /// and the Bulk Edit link with EditBuild.
    /// </summary>
    [PageTitle("Project Issues")]
    [CanonicalUrl("/projects/issues")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewBuild)]
    internal sealed class ListBuildIssuesPage : BuildPageBase
    {
        /// <summary>
        /// Resolved holds "", "Unresolved" or "Resolved"; any other value applies no filter.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? Resolved { get; set; }

        /// <summary>
        /// When true, the table allows row selection and the bulk action box becomes visible.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }

        /// <summary>
        /// Links to this page for the same build as the given page; the exit bulk edit button
        /// passes this page itself.
        /// </summary>
        public static string BuildUrl(BuildPageBase input) => BuildUrl<ListBuildIssuesPage>(input);
        /// <summary>
        /// Keeps the current Resolved filter when switching bulk edit mode, so the list stays
        /// filtered.
        /// </summary>
        public string BuildUrl(bool bulkEdit) => HttpArgumentProvider.BuildUrl<ListBuildIssuesPage>(Arg(nameof(BuildId), this.BuildId), Arg(nameof(Resolved), this.Resolved), Arg(nameof(BulkEdit), bulkEdit));

        protected override void CreateChildControlsInternal(ContentContainer content)
        {
            // Option values must match the strings compared in the row filter below; All carries
            // an empty value, which matches neither comparison and so shows every issue.
            var ddlResolved = new Select
            {
                Items =
                {
                    new Option("All", ""),
                    new Option("Unresolved"),
                    new Option("Resolved")
                },
                SelectedValue = this.Resolved
            };
            // The banner and the SimpleFilter further down share this one dropdown instance.
            this.BannerSections.Add(new BannerSection("Resolved:", ddlResolved));

            // Sample issues replace the loaded ones in memory only; none of them has a
            // ResolvedOn_Date, so all show as unresolved.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Notice,
                        new H2("Showing Sample Data"),
                        new P("ProGet Free Edition does not support build analysis, so the issues shown below are simulated based on sample data. The cannot be deleted or resolved.")
                    )
                );

                // Clearing first keeps real issues from mixing with the samples; the row callback
                // reads this same list later, so it sees only the five samples.
                this.BuildInfo.ProjectIssues_Extended.Clear();
                // The samples set no Project_Id or ProjectBuild_Id, so their resolve links are
                // built from those unset values; their distinct Issue_Sequence values 1 to 5
                // become row DataIds.
                this.BuildInfo.ProjectIssues_Extended.Add(
                    new ProjectIssues_Extended
                    {
                        Issue_Sequence = 1,
                        Package_Name = "Newtonsoft.Json",
                        Package_Version = "12.0.3",
                        Detail_Text = "[PGV-1970-000] This could be a really severe vulnerability that you should consider resolving.",
                        PackageType_Name = "nuget",
                        Project_Name = ""
                    }
                );
                this.BuildInfo.ProjectIssues_Extended.Add(
                    new ProjectIssues_Extended
                    {
                        Issue_Sequence = 2,
                        Package_Name = "Newtonsoft.Json",
                        Package_Version = "9.0.1",
                        Detail_Text = "[PGV-1970-000] This could be a really severe vulnerability that you should consider resolving.",
                        PackageType_Name = "nuget",
                        Project_Name = ""
                    }
                );
                this.BuildInfo.ProjectIssues_Extended.Add(
                    new ProjectIssues_Extended
                    {
                        Issue_Sequence = 3,
                        Package_Name = "Microsoft.AspNetCore.Http",
                        Package_Version = "2.2.2",
                        Detail_Text = "[PGV-2020-1045] Improper Input Validation",
                        PackageType_Name = "nuget",
                        Project_Name = ""
                    }
                );
                this.BuildInfo.ProjectIssues_Extended.Add(
                    new ProjectIssues_Extended
                    {
                        Issue_Sequence = 4,
                        Package_Name = "FOSS.StringUtil1000",
                        Package_Version = "1.0.4",
                        Detail_Text = "License GPL-3.0",
                        PackageType_Name = "nuget",
                        Project_Name = ""
                    }
                );
                this.BuildInfo.ProjectIssues_Extended.Add(
                    new ProjectIssues_Extended
                    {
                        Issue_Sequence = 5,
                        Package_Name = "NinjaParser.Lib",
                        Package_Version = "18.7.0",
                        Detail_Text = "License GPL-2.0",
                        PackageType_Name = "nuget",
                        Project_Name = ""
                    }
                );
            }


            // Only the Issue and Package headers carry an OrderByKey; no header offers the
            // ProjectBuild_Id key that the sort below also accepts.
            var tblIssues = new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Issue")
                    {
                        OrderByKey = nameof(ProjectIssues_Extended.Issue_Sequence)
                    },
                    new AhTableHeaderCell("Package")
                    {
                        OrderByKey = nameof(ProjectIssues_Extended.Package_Name)
                    },
                    new AhTableHeaderCell("Details"),
                    new AhTableHeaderCell("Resolved")
                )
            )
            {
                // The ID lets the modal issue links and the SimpleFilter refer to this table.
                ID = "issues",
                AllowOrdering = true,
                AllowSelecting = this.BulkEdit
            };

            // The table calls this with its current order column and direction; the list is read
            // at call time, not when the callback is created.
            tblIssues.GetRowsAsync = (input, cancellationToken) =>
            {
                // Sorting is done on string keys. Issue_Sequence is zero-padded to three digits,
                // so 2 sorts before 10 ("002" < "010"), but 1000 and above no longer sort in
                // numeric order. Unknown or empty OrderBy values sort by resolved state, with "0"
                // (unresolved) first when ascending.
                Func<ProjectIssues_Extended, string> keySelector = i => input.OrderBy switch
                {
                    nameof(ProjectIssues_Extended.Issue_Sequence) => i.Issue_Sequence.ToString("000"),
                    nameof(ProjectIssues_Extended.Package_Name) => i.Package_Name,
                    nameof(ProjectIssues_Extended.ProjectBuild_Id) => i.ProjectBuild_Id?.ToString() ?? string.Empty,
                    _ => i.ResolvedOn_Date.HasValue ? "1" : "0"
                };

                // LINQ ordering is stable, so with the fallback key, issues in the same resolved
                // state keep their list order, and ties in Descending keep it too.
                var issues = input.Descending
                    ? this.BuildInfo.ProjectIssues_Extended.OrderByDescending(keySelector)
                    : this.BuildInfo.ProjectIssues_Extended.OrderBy(keySelector);

                // Rows are built into a list first so the empty case can be detected before
                // returning.
                List<AhTableRow> rows = [];
                foreach (var issue in issues)
                {
                    // The filter is applied after sorting, on each row as it is built.
                    if (this.Resolved == "Resolved" && !issue.ResolvedOn_Date.HasValue) continue;
                    if (this.Resolved == "Unresolved" && issue.ResolvedOn_Date.HasValue) continue;

                    // The displayed name joins group and name, but the package link uses the
                    // issue's purl instead.
                    var issuePackageName = issue.Package_Name;
                    // Grouped packages show as group/name, for example a group "scope" and name
                    // "pkg" show as "scope/pkg".
                    if (!string.IsNullOrEmpty(issue.PackageGroup_Name))
                        issuePackageName = issue.PackageGroup_Name + "/" + issuePackageName;

                    // The short-format date is the visible text and the full-format date goes in
                    // Title.
                    var resolvedBlock = !issue.ResolvedOn_Date.HasValue
                        ? InfoBlock.Warning("Unresolved")
                        : new InfoBlock("Resolved on " + WUtil.FormatUtcDateTime(issue.ResolvedOn_Date, DateTimeFormat.Short))
                        {
                            BlockType = InfoBlockType.Notice,
                            Solid = false,
                            Title = WUtil.FormatUtcDateTime(issue.ResolvedOn_Date, DateTimeFormat.Full)
                        };

                    // The issue number opens the resolve page as a modal tied to this table, and
                    // the link is secured by ResolveIssues; the package cell links to the purl
                    // browse page followed by the version, as in "Newtonsoft.Json 12.0.3".
                    rows.Add(
                        new AhTableRow(
                             new A(ResolveProjectIssuePage.BuildUrl(issue.Project_Id, issue.Issue_Sequence, issue.ProjectBuild_Id), $"#{issue.Issue_Sequence}")
                                .ToModalLink(tblIssues)
                                .ToSecuredLink(ProGetSecuredTask.ResolveIssues, null, true),
                            new A(BrowsePurlPage.BuildUrl(issue.GetPUrl().ToString()), issuePackageName + " " + issue.Package_Version),
                            issue.Detail_Text,
                            resolvedBlock
                        )
                        {
                            // DataId is the issue sequence, which is how bulk selection identifies
                            // rows.
                            DataId = issue.Issue_Sequence.ToString()
                        }
                    );
                }

                // An empty list, including one emptied by the filter, still renders a single
                // placeholder row.
                if (rows.Count == 0)
                {
                    // The placeholder cell spans five columns, and its italic text replaces every
                    // data row.
                    rows.Add(
                        new AhTableRow(
                            new AhTableCell(new I("There are no issues to show."))
                            {
                                ColumnSpan = 5
                            }
                        )
                    );
                }

                // The rows are already fully built here; this only adapts the list to the async
                // sequence the table expects.
                return rows.ToAsyncEnumerable();
            };

            // The filter is keyed by nameof(Resolved), so the dropdown maps to the same query
            // string name as the Resolved property.
            this.HeadContent.Add(
                new SimpleFilter(tblIssues)
                {
                    { nameof(Resolved), ddlResolved }
                }
            );

            // This box is always built but shown only in bulk edit mode. Its buttons open modals
            // that act on the table's selection; the exit link rebuilds the URL without BulkEdit.
            content.Controls.AhAdd(
                new InfoBox(
                    InfoBoxType.Notice,
                    new P("Bulk Edit Mode is currently enabled, which allows you to resolve and delete multiple issues by selecting them and using one of the buttons below. "),

                    new ActionButtonContainer(
                        new ButtonLink(BulkResolveIssuesPage.BuildUrl(this.BuildInfo.ProjectBuilds_Extended.Project_Id, this.BuildId), "Resolve selected")
                        {
                            Color = ButtonColor.Primary,
                            Solid = true
                        }.ToModalLink(),
                        new ButtonLink(BulkDeleteProjectIssuesPage.BuildUrl(this.BuildId), "Delete selected")
                        {
                            Color = ButtonColor.Warning,
                            Solid = true
                        }.ToModalLink(),
                        new ButtonLink(BuildUrl(this), "Exit bulk edit")
                        {
                            Solid = false,
                            Color = ButtonColor.Secondary
                        }
                    )
                )
                {
                    // Only visibility changes; the box and its modal links are created on every
                    // request.
                    Visible = this.BulkEdit
                },

                new Div(tblIssues) { Class = "border-box" }
            );
        }

        /// <summary>
        /// The Bulk Edit link is hidden while already in bulk edit mode, and needs EditBuild.
        /// </summary>
        protected override IEnumerable<A> GetMultiButtonLinks()
        {
            // BuildUrl(true) carries the current BuildId and Resolved values, so entering bulk
            // edit keeps the list filtered.
            yield return new A(this.BuildUrl(true), "Bulk Edit")
            {
                Visible = !this.BulkEdit
            }.ToSecuredLink(ProGetSecuredTask.EditBuild, null, false);
        }
    }
}
