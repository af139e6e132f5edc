/*
 * Builds the overview page for one project release: a details table with analysis and issue
 * status, a list of comments with edit and delete actions, and pie charts of the licenses and
 * vulnerabilities in the release. Release and PackageDetails come from the base class, and their
 * counts decide which placeholder messages and charts are visible. When the license state is free
 * edition, edge node or invalid, the issue status and both charts use fixed sample numbers instead
 * of values taken from the release. Deleting a comment goes through a static AJAX method that
 * removes it in the database, after which the comments container is updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Helpers;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases;

[SecuredTaskRequired(ProGetSecuredTask.ManageProjects)]
[PageTitle("View Release")]
[CanonicalUrl("/projects/release")]
internal sealed class ViewReleasePage : ReleasePageBase
{
    /// <summary>
    /// The argument name comes from nameof(ProjectReleaseId), so it matches the property the page
    /// exposes for the release id.
    /// </summary>
    public static string BuildUrl(int projectReleaseId) => SimplePageBase.Arg(nameof(ProjectReleaseId), projectReleaseId).BuildUrl<ViewReleasePage>();

    protected override void CreateChildControlsInternal(ContentContainer content)
    {

        Title = $"{Release.Project_Name} {Release.Version_Number}";

        // The container is created even when there are no comments and is hidden through Visible
        // instead, because the add link, the edit modals and the delete buttons all name it as the
        // control to update.
        var comments = new Div()
        {
            Class = "comments",
            Visible = PackageDetails.ProjectReleaseComments.Count > 0
        };

        // Comments appear newest first by CommentedOn_Date. The edit link and the delete action
        // both pass the release id together with Comment_Sequence, which identifies one comment
        // within the release; delete asks for confirmation first and then updates the container.
        comments.Controls.Add(
            PackageDetails.ProjectReleaseComments.OrderByDescending(c => c.CommentedOn_Date).Select(c =>
                new Div(
                    new Div(
                        new Span("Added " + WUtil.FormatUtcDateTime(c.CommentedOn_Date, DateTimeFormat.Full) + " by " + c.CommentedBy_User_Name)
                        {
                            Class = "added-text"
                        },
                        new Div(c.Comment_Text)
                        {
                            Class = "comment-text"
                        }
                    )
                    {
                        Class = "comment-content"
                    },
                    new Div(
                        new SmallEditButtonLink()
                        {
                            Href = CreateOrEditCommentPage.BuildUrl(c.ProjectRelease_Id, c.Comment_Sequence),
                        }.ToModalLink(comments),
                         new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, int>(DeleteCommentAsync, c.ProjectRelease_Id, c.Comment_Sequence), "Are you sure you want to delete this comment? This cannot be undone.")
                        {
                            UpdateOnClose = comments
                        }
                    )
                    {
                        Class = "comment-buttons"
                    }
                )
                {
                    Class = "comment"
                }
            )
        );

        // Shown only while the release has no LastAnalyzed_Date; it is added first, so it sits
        // above both column rows.
        var kvp = new InfoBox(
            InfoBoxType.Info,
            new P("This release has not yet been analyzed."),
            new P(
                "ProGet will routinely analyze your active releases for new vulnerabilities or unwanted licenses in the packages it uses. ",
                "You can also run an on-demand analysis by clicking the \"[analyze]\" button in the Release Details section. ",
                "See our ", PrivobexDocsLink.ScaReleaseAnalysisAndIssues("SCA Release Analysis & Issues"), " documentation for more information."
            )
        )
        {
            Visible = !Release.LastAnalyzed_Date.HasValue
        };

        List<PieChartItem> licensesChartItems, vulnChartItems;
        InfoBlock issuesBlock;
        // Sample path: the free edition notice is added before everything else, and the charts and
        // the issue link below use fixed numbers unrelated to the release.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new H2("Showing Sample Data"),
                    new P("ProGet Free Edition does not support vulnerability or licensing scanning, so the charts and issues shown below are simulated based on sample data.")
                )
            );

            // The sample issue count is fixed text, but the link still points to the issues page
            // for the real release id.
            issuesBlock = InfoBlock.Warning(new A(ViewReleaseIssuesPage.BuildUrl(ProjectReleaseId), "5 Unresolved Issues"));
            
            licensesChartItems = new List<PieChartItem>()
            {
                new PieChartItem("Apache-2.0", 5),
                new PieChartItem("GPL-3.0", 12),
                new PieChartItem("MIT", 7),
                new PieChartItem("BSD-2-Clause", 3)
            };

            vulnChartItems = new List<PieChartItem>()
            {
                new PieChartItem("Critical", 3, GetScoreColor("Critical")),
                new PieChartItem("High", 6, GetScoreColor("High")),
                new PieChartItem("Medium", 4, GetScoreColor("Medium"))
            };
        }
        else
        {
            // The first matching case wins: not analyzed, then zero issues, then all issues
            // resolved, then unresolved. Example: IssueCount 4 with Unresolved_Issue_Count 0 gives
            // a success block "4 Resolved Issues"; with Unresolved_Issue_Count 2 it gives an error
            // block "2 Unresolved Issues".
            if (Release.LastAnalyzed_Date == null)
            {
                issuesBlock = InfoBlock.Warning("Not yet analyzed");
            }
            else if (Release.IssueCount == 0)
            {
                issuesBlock = InfoBlock.Success("No Issues");
            }
            else if (Release.Unresolved_Issue_Count == 0)
            {
                issuesBlock = InfoBlock.Success($"{Release.IssueCount} Resolved Issues");
            }
            else
            {
                issuesBlock = InfoBlock.Error($"{Release.Unresolved_Issue_Count} Unresolved Issues");
            }

            // Left outer join of packages to their licenses on PackageVersion_Id. A package with
            // no license rows gets one placeholder titled "Unknown", and a null title also becomes
            // "Unknown", so slices count package-license pairs. Example: A (MIT), B (MIT,
            // Apache-2.0) and C (none) give MIT 2, Apache-2.0 1, Unknown 1, which is four slices'
            // worth for three packages.
            licensesChartItems = PackageDetails.ProjectReleasePackages_Extended
                .GroupJoin(
                    PackageDetails.PackageLicenses_Extended,
                    package => package.PackageVersion_Id,
                    license => license.PackageVersion_Id,
                    (package, pl) => new { package, pl }
                )
                .SelectMany(
                    a => a.pl.DefaultIfEmpty(new PackageLicenses_Extended { Title_Text = "Unknown" }),
                    (a, license) => new { license.Title_Text, a.package.PackageVersion_Id }
                )
                .GroupBy(
                    p => p.Title_Text ?? "Unknown",
                    p => p
                )
                .Select(p=>new PieChartItem(p.Key,p.Count())).ToList();

            // Counts vulnerability rows rather than packages, grouped by severity text with null
            // mapped to "Unknown"; each slice gets its color from GetScoreColor.
            vulnChartItems = PackageDetails.PackageVulnerabilities_Extended
                .GroupBy(v => v.ScoreSeverity_Text??"Unknown", v => v)
                .Select(
                    (v)=>new PieChartItem(
                        v.Key, v.Count(), GetScoreColor(v.Key)
                    )
                ).ToList();
        }

        // The notice comes first, then a row of details and licenses, then a row of comments and
        // vulnerabilities; the analyze link is a modal that updates the whole content container.
        content.Controls.Add(
            kvp,
            //licenses + issues
            new TwoColumnContainer(
                new TitledContainer(
                    "Release Details",
                    new AhTable(
                        new AhTableRow(
                            "Last analyzed",
                            new AhTableCell(
                                WUtil.FormatUtcDateTime(Release.LastAnalyzed_Date, DateTimeFormat.Full) ?? "Not analyzed",
                                " ",
                                new A(AnalyzeReleasePage.BuildUrl(ProjectReleaseId), "[analyze]").ToModalLink(content)
                            )
                        ),
                        new AhTableRow(
                            "Issue Status",
                            Release.Inactive_Indicator ? InfoBlock.None("Release Inactive") : issuesBlock
                        ),
                        new AhTableRow(
                            "Total Packages",
                            Release.PackageCount.GetValueOrDefault()
                        )
                    )
                ),
                new TitledContainer(
                    "Licenses Used by Release",
                    new PieChart(licensesChartItems)
                    {
                        Visible = licensesChartItems.Count > 0
                    },
                    new P(new I("This project has no known licenses."))
                    {
                        Visible = licensesChartItems.Count <= 0
                    }
                )
            ),
            //comments + vulns
            new TwoColumnContainer(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Comments",
                        new A(CreateOrEditCommentPage.BuildUrl(ProjectReleaseId), "add").ToModalLink(comments)
                    ),
                    new Div("No comments have been added.")
                    {
                        Visible = PackageDetails.ProjectReleaseComments.Count <= 0
                    },
                    comments
                ),
                new TitledContainer(
                     "Vulnerabilities in Release",
                    new PieChart(vulnChartItems)
                    {
                        Visible = vulnChartItems.Count > 0
                    },
                    new P(new I("This project has no known vulnerabilities."))
                    {
                        Visible = vulnChartItems.Count <= 0
                    }
                )
            )
        );
    }

    /// <summary>
    /// Entries for the page's button menu, each opened as a modal. Only the import link is built
    /// without the release id.
    /// </summary>
    protected override IList<A> GetMultiButtonLinks()
    {
        return new List<A>()
        {
            new A(ExportSbomPage.BuildUrl(this.ProjectReleaseId), "Generate SBOM").ToModalLink(),
            new A(ImportSbomPage.BuildUrl(), "Import SBOM").ToModalLink(),
            new A(CreateOrEditReleasePage.BuildUrl(ProjectReleaseId), "Edit Release").ToModalLink(),
            new A(DeleteReleasePage.BuildUrl(ProjectReleaseId), "Delete Release").ToModalLink()
        };
    }

    /// <summary>
    /// Needs ManageProjectReleases, a separate permission from the ManageProjects required for the
    /// page. The arguments arrive through the action handler directive built for each comment's
    /// delete button.
    /// </summary>
    [SecuredTaskRequired(ProGetSecuredTask.ManageProjectReleases)]
    [AjaxMethod]
    private static Task DeleteCommentAsync(int projectReleaseId, int commentSequense)
    {
        return DB.Projects_DeleteReleaseCommentAsync(
            projectReleaseId,
            commentSequense
        );
    }

    protected override void AddSideBySideResources()
    {
        IncludeClientResource(new StylesheetResource("/pages/projects/releases/releaseoverviewpage.cs.css"));
    }

    /// <summary>
    /// Maps severity text to a chart color by exact, case-sensitive match; any other text,
    /// including "Unknown", gets the last color. The sample data uses it as well as the real
    /// vulnerability chart.
    /// </summary>
    internal static string GetScoreColor(string score_text)
    {
        return score_text switch
        {
            "Critical" => "#cb2431",
            "High" => "#f16633",
            "Medium" => "#48729d",
            "Low" => "#28a745",
            _ => "#666d76",
        };
    }
}
