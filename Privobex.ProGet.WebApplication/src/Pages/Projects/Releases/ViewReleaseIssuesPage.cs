/*
 * Renders the issues of one project release as a sortable, filterable table.
 * CreateChildControlsInternal builds two dropdowns that show the Resolved and IssueType
 * query-string values. When the license check fails, it replaces the issue list with fixed sample
 * issues. It then assigns a GetRows delegate that sorts, filters and renders the issues whenever
 * the table asks for rows. The issue list in PackageDetails feeds both the rows and the
 * missing-package count, so the sample swap has to happen before either one reads it. The BulkEdit
 * flag turns on row selection and shows the bulk action buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [PageTitle("View Release Issues")]
    [CanonicalUrl("/projects/release/issues")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageProjects)]
    internal sealed class ViewReleaseIssuesPage : ReleasePageBase
    {
        /// <summary>
        /// Holds an issue type code such as "V" or "L". GetRows applies no type filter when this is
        /// null or "All".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string IssueType { get; set; }

        /// <summary>
        /// Only "Resolved" and "Unresolved" filter anything; any other value, including null, keeps
        /// issues in both states.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Resolved { get; set; }

        /// <summary>
        /// When true, rows can be selected and the bulk resolve and delete box is shown instead of
        /// the "bulk edit" link.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }

        /// <summary>
        /// The "Exit bulk edit" button calls this without bulkEdit, and the heading's "bulk edit"
        /// link calls it with bulkEdit: true, so the same page switches between the two modes.
        /// </summary>
        public static string BuildUrl(int projectReleaseId, bool? bulkEdit = null)
        {
            return HttpArgumentProvider.BuildUrl<ViewReleaseIssuesPage>(
                Arg("ProjectReleaseId", projectReleaseId),
                Arg("BulkEdit", bulkEdit)
            );
        }

        protected override void CreateChildControlsInternal(ContentContainer content)
        {
            // The option values are the issue type codes that GetRows compares with
            // IssueType_Code. The "All" option turns the type filter off.
            var select = new Select(
                new Option("All"),
                new Option("License Violation", "L"),
                new Option("Missing Package", "M"),
                new Option("Vulnerable Package", "V"),
                new Option("Deprecated Package", "D")
            )
            {
                SelectedValue = this.IssueType
            };

            var resolved = new Select(
                new Option("All"),
                new Option("Unresolved"),
                new Option("Resolved")
            )
            {
                SelectedValue = this.Resolved
            };

            this.BannerSections.Add(new BannerSection("Resolved:", resolved));
            this.BannerSections.Add(new BannerSection("Type:", select));

            // The real issue list is overwritten with five fixed sample issues. Every later read
            // of ProjectReleaseIssues_Extended in this request, both the table rows and the
            // missing count, then sees the sample data.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("Showing Sample Data"),
                        new P("ProGet Free Edition does not support release analysis, so the issues shown below are simulated based on sample data. The cannot be deleted or resolved.")
                    )
                );


                this.PackageDetails.ProjectReleaseIssues_Extended = new List<ProjectReleaseIssues_Extended>
                {
                    new ProjectReleaseIssues_Extended()
                    {
                        IssueType_Code = "V",
                        Issue_Sequence = 1,
                        Package_Name = "Newtonsoft.Json",
                        Package_Version = "12.0.3",
                        Vulnerability_External_Id = "CVE-1970-000",
                        Vulnerability_Title_Text = "This could be a really severe vulnerability that you should consider resolving."
                    },
                    new ProjectReleaseIssues_Extended()
                    {
                        IssueType_Code = "V",
                        Issue_Sequence = 2,
                        Package_Name = "Newtonsoft.Json",
                        Package_Version = "9.0.1",
                        Vulnerability_External_Id = "CVE-1970-000",
                        Vulnerability_Title_Text = "This could be a really severe vulnerability that you should consider resolving."
                    },
                    new ProjectReleaseIssues_Extended()
                    {
                        IssueType_Code = "V",
                        Issue_Sequence = 3,
                        Package_Name = "Microsoft.AspNetCore.Http",
                        Package_Version = "2.2.2",
                        Vulnerability_External_Id = "CVE-2020-1045",
                        Vulnerability_Title_Text = "Improper Input Validation"
                    },
                    new ProjectReleaseIssues_Extended()
                    {
                        IssueType_Code = "L",
                        Issue_Sequence = 4,
                        Package_Name = "FOSS.StringUtil1000",
                        Package_Version = "1.0.4",
                        License_External_Id = "GPL-3.0"
                    },
                    new ProjectReleaseIssues_Extended()
                    {
                        IssueType_Code = "L",
                        Issue_Sequence = 5,
                        Package_Name = "NinjaParser.Lib",
                        Package_Version = "18.7.0",
                        License_External_Id = "GPL-2.0"
                    }
                };
            }

            // Each OrderByKey is passed back to GetRows as the sort key, so it must match one of
            // the case labels in the key selector below.
            var issuesTable = new AhTable(new AhTableHeaderRow(
                new AhTableHeaderCell("Issue") { OrderByKey = "Issue_Sequence" },
                new AhTableHeaderCell("Package") { OrderByKey = "Package_Name" },
                new AhTableHeaderCell("Type") { OrderByKey = "IssueType_Code" },
                new AhTableHeaderCell("Resolved") { OrderByKey = "ResolvedOn_Date" }
            ))
            {
                // AllowSelecting follows BulkEdit, so rows can be selected only in bulk edit mode.
                ID = "issues",
                AllowOrdering = true,
                AllowSelecting = this.BulkEdit
            };
            // Runs each time the table requests rows, not once when the page is built, so it reads
            // the filter properties and the issue list as they are at call time. The input's third
            // item is the chosen sort key and its fourth item is true for descending order.
            issuesTable.GetRows = input =>
            {
                // Every key is turned into a string, so a single selector serves every column.
                var functionLookup = new Func<ProjectReleaseIssues_Extended, string>(issue =>
                {
                    switch (input.Item3)
                    {
                        case "Issue_Sequence":
                            // Zero-padding keeps the text order numeric for sequences up to 999.
                            // For example, 2 becomes "002" and 10 becomes "010", so 2 sorts first;
                            // unpadded, "10" would sort before "2".
                            return issue.Issue_Sequence.ToString("000");
                        case "Package_Name":
                            return issue.Package_Name;
                        case "IssueType_Code":
                            return issue.IssueType_Code;
                        case "ResolvedOn_Date":
                            // The round-trip "o" format sorts in date order when compared as text.
                            // Unresolved issues give null, which sorts before any date in
                            // ascending order.
                            return issue.ResolvedOn_Date?.ToString("o");
                        default:
                            // Without a recognised key, issues sort by resolved state: unresolved
                            // issues map to "0" and come first in ascending order.
                            return issue.ResolvedOn_Date == null ? "0" : "1";
                    }
                });
                var issues = input.Item4
                    ? this.PackageDetails.ProjectReleaseIssues_Extended.OrderByDescending(functionLookup)
                    : this.PackageDetails.ProjectReleaseIssues_Extended.OrderBy(functionLookup);

                List<AhTableRow> rows = new List<AhTableRow>();
                foreach (var i in issues)
                {
                    // Filtering runs on the already sorted sequence, one issue at a time, so the
                    // rows that remain keep the chosen order.
                    if (this.Resolved == "Resolved")
                    {
                        if (i.ResolvedOn_Date == null)
                            continue;
                    }
                    else if (this.Resolved == "Unresolved")
                    {
                        if (i.ResolvedOn_Date != null)
                            continue;
                    }

                    // An issue passes when no type is chosen. Otherwise its code must match
                    // exactly; for example, IssueType "L" keeps only license issues.
                    if (this.IssueType != null && this.IssueType != "All" && this.IssueType != i.IssueType_Code)
                        continue;

                    string packageName = i.Package_Name;

                    // A package inside a group is shown as group/name. For example, group "scope"
                    // and name "pkg" display as "scope/pkg".
                    if(!string.IsNullOrEmpty(i.PackageGroup_Name))
                        packageName = i.PackageGroup_Name+"/"+packageName;

                    object issueObject;
                    // Each known type code gets its own cell content. Any other code falls through
                    // to the plain text "Unknown".
                    if (i.IssueType_Code == "V")
                    {
                        // A details link is built only when the issue references a stored
                        // vulnerability by Id. Otherwise the external identifier appears as plain
                        // text. In both cases the vulnerability title becomes the cell's tooltip.
                        var link = i.Vulnerability_Id == null
                            ? (object)i.Vulnerability_External_Id
                            : new A(VulnerabilityDetailsPage.BuildUrl(i.Vulnerability_Id.GetValueOrDefault()), i.Vulnerability_External_Id);
                        issueObject = new AhTableCell("Vulnerability (", link, ")") { Title = i.Vulnerability_Title_Text };
                    }
                    else if (i.IssueType_Code == "O")
                    {
                        issueObject = "Outdated Package (Latest: " + i.MostRecent_Package_Version + ")";
                    }
                    else if (i.IssueType_Code == "L")
                    {
                        if (string.IsNullOrEmpty(i.License_External_Id))
                        {
                            var violationReference = "packageid://" + i.Package_Name + "/" + i.Package_Version;
                            // ToSecuredLink ties the link to the ManageSettings task.
                            // RefreshOnClose is set so the view refreshes after the modal closes.
                            issueObject = new AhTableCell(
                                new ModalHyperLink(AssignLicensePage.BuildUrl(violationReference), "Unknown License")
                                {
                                    RefreshOnClose = true
                                }.ToSecuredLink(ProGetSecuredTask.ManageSettings, isEnabled: true)
                            );
                        }
                        else
                        {
                            // Only a stored license, one with License_Id set, gets an edit link.
                            // The link text uses the external identifier and falls back to the
                            // numeric Id when that is empty.
                            var route = i.License_Id == null
                                ? (object)i.License_External_Id
                                : new ModalHyperLink(EditLicensePage.BuildUrl(i.License_Id.Value), AH.CoalesceString(i.License_External_Id, i.License_Id.ToString()))
                                {
                                    RefreshOnClose = true
                                }.ToSecuredLink(ProGetSecuredTask.ManageSettings, isEnabled: true);

                            issueObject = new AhTableCell("License (", route, ")");
                        }
                    }
                    else if (i.IssueType_Code == "M")
                    {
                        issueObject = new AhTableCell("Missing Package")
                        {
                            Title = "Package not found in any feeds."
                        };
                    }
                    else if (i.IssueType_Code == "D")
                    {
                        issueObject = "Deprecated Package";
                    }
                    else
                    {
                        issueObject = "Unknown";
                    }

                    InfoBlock resolved;
                    if (i.ResolvedOn_Date == null)
                    {
                        resolved = InfoBlock.Warning("Unresolved");
                    }
                    else
                    {
                        // The cell text shows the resolved date in short form, and its tooltip
                        // shows the full form. Both are formatted through the UTC date-time
                        // formatter.
                        resolved = new InfoBlock("Resolved on " + WUtil.FormatUtcDateTime(i.ResolvedOn_Date, DateTimeFormat.Short))
                        {
                            BlockType = InfoBlockType.Success,
                            Solid = false,
                            Title = WUtil.FormatUtcDateTime(i.ResolvedOn_Date, DateTimeFormat.Full)
                        };
                    }

                    // The first cell opens the resolve dialog for this issue. UpdateOnClose points
                    // at issuesTable, so closing the dialog updates this table.
                    rows.Add(
                        new AhTableRow(
                            new ModalHyperLink(ResolveIssuePage.BuildUrl(this.ProjectReleaseId, i.Issue_Sequence), $"#{i.Issue_Sequence}")
                            {
                                UpdateOnClose = issuesTable
                            },
                            new A(BrowsePurlPage.BuildUrl(i.GetPUrl().ToString()), packageName + " " + i.Package_Version),
                            issueObject,
                            resolved
                        )
                        {
                            // DataId holds the issue sequence, the same value the resolve dialog
                            // is keyed by, so each row can be matched to its issue.
                            DataId = i.Issue_Sequence.ToString()
                        }
                    );
                }

                // A placeholder row is added when there are no issues or the filters exclude all
                // of them.
                if (rows.Count == 0)
                {
                    rows.Add(
                        new AhTableRow(
                            new AhTableCell(
                                new I("There are no releases to show.")
                            )
                            {
                                ColumnSpan = 5
                            }
                        )
                    );
                }

                // The rows are built synchronously, so the result is wrapped in an already
                // completed task.
                return Task.FromResult(rows.AsEnumerable());
            };

            // The filter links both dropdowns to the table under the same names as the Resolved
            // and IssueType query-string properties.
            this.HeadContent.Add(
                new SimpleFilter(
                    issuesTable
                ) {
                    {
                        "Resolved",
                        resolved
                    },
                    {
                        "IssueType",
                        select
                    }
                }
            );

            // This counts over the whole issue list, not the filtered rows. In sample mode it
            // counts the sample data, which holds no missing-package issues.
            int missingCount = this.PackageDetails.ProjectReleaseIssues_Extended.Count(p => p.IssueType_Code == "M");
            AhControls.Add(content.Controls,
                new InfoBox (
                    InfoBoxType.Warning,
                    new P(
                        $"There are {missingCount} missing packages in this release. This is a very high amount,",
                        " and generally means that your applications are being built without using ProGet. See ",
                        PrivobexDocsLink.ScaSbomCiCd("SCA and Continuous Integration (CI)"),
                        " to learn how to integrate."
                    )
                )
                {
                    // With the threshold at 3, the warning appears once a release has four or more
                    // missing packages.
                    Visible = missingCount > 3 // arbitrary threshold to reduce noise for most customers
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Bulk Edit Mode is currently enabled, which allows you to resolve and delete multiple issues by selecting them and using one of the buttons below. "),
                    new ActionButtonContainer(
                        new ButtonLink(BulkResolveIssuesPage.BuildUrl(this.ProjectReleaseId), "Resolve selected") { Color = ButtonColor.Primary, Solid = true }.ToModalLink(),
                        new ButtonLink(BulkDeleteIssuesPage.BuildUrl(this.ProjectReleaseId), "Delete selected") { Color = ButtonColor.Danger, Solid = true }.ToModalLink(),
                        new ButtonLink(BuildUrl(this.ProjectReleaseId), "Exit bulk edit")
                        {
                            Solid = false, 
                            Color = ButtonColor.Normal
                        }
                    )
                )
                {
                    Visible = this.BulkEdit
                }, 
                new TitledContainer(
                    new TitledContainerHeading("Release Issues",
                        new A(BuildUrl(this.ProjectReleaseId, bulkEdit: true), "bulk edit")
                        {
                            Visible = !this.BulkEdit
                        }
                    ),
                    issuesTable
                )
            );
        }
    }
}
