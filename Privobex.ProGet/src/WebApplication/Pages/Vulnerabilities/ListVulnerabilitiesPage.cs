/*
 * Lists the vulnerabilities that are not withdrawn, with dropdown filters for assessment type and
 * ecosystem, and a bulk edit mode for users allowed to assess. The list is loaded once and shared
 * by the table and the ecosystem dropdown. The same dropdowns appear in the banner and are bound
 * to the table through SimpleFilter. In bulk mode the table allows row selection, and a warning
 * box links to BulkEditVulnerabilitiesPage with the assess operation.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Security.Scoring;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities;

[PageTitle("Vulnerabilities Identified")]
[CanonicalUrl("/vulnerabilities")]
internal sealed class ListVulnerabilitiesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListVulnerabilitiesPage>();
    /// <summary>
    /// Fills the AssessmentType query argument read below.
    /// </summary>
    public static string BuildUrl(string assessmentType) => HttpArgumentProvider.BuildUrl<ListVulnerabilitiesPage>(Arg("AssessmentType", assessmentType));
    /// <summary>
    /// Enabled Bulk Edit Mode.
    /// </summary>
    private static string BuildUrl(bool bulkAssess) => HttpArgumentProvider.BuildUrl<ListVulnerabilitiesPage>(Arg("BulkEdit", bulkAssess));

    [QueryStringArgument(IsOptional = true)]
    public string? AssessmentType { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Ecosystem { get; set; }
    /// <summary>
    /// Set only through the private BuildUrl(bool). That URL carries BulkEdit alone, so entering or
    /// leaving bulk mode drops any AssessmentType or Ecosystem value from the query.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    protected override void CreateChildControls()
    {
        // Bulk edit is offered only outside bulk mode, only to users with the assess privilege,
        // and not when assessment replication is on with PushChanges false, the same case in which
        // the bulk page closes itself. Example: replication on with PushChanges false gives false
        // even for an authorized user.
        var showBulkEdit = !this.BulkEdit && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssessVulnerabilitys) && (!ProGetConfig.Replication.VulnAssessmentReplicationEnabled || ProGetConfig.Replication.PushChanges != false);

        // ToList materializes the list once, so the table's delegate and the ecosystem dropdown
        // read the same snapshot.
        var allVulns = VulnerabilityMan.EnumerateProGetVulnerabilities().Where( v => v.Withdrawn == null).ToList();

        var tblVulnerabilities = new AhVulnerabilitiesTable(() => allVulns)
        {
            ID = "Vulnerabilities",
            AllowSelecting = this.BulkEdit,
            EmptyRowMessage = "There are no vulnerabilities that match the specified criteria.",
            Ecosystem = this.Ecosystem,
            AssessmentType = this.AssessmentType
        };

        var ddlAssessmentTypes = new Select([
            new Option("any",""),
            new Option("Unassessed", "Unassessed"),
            .. from name in (from v in DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(false) select v.AssessmentType_Name)
               select new Option(name)]);
        // Ecosystems are made distinct ignoring case and then sorted, so "NuGet" and "nuget" give
        // one option, spelled as first seen in the list.
        var ddlEcosystem = new Select([
            new Option("any", ""),
            .. from e in allVulns.Select(v => v.Ecosystem).ToHashSet(StringComparer.OrdinalIgnoreCase)
                   orderby e
               select new Option(e)]);

        // The keys are the same names as the page's query arguments.
        this.HeadContent.Add(
            new SimpleFilter(tblVulnerabilities)
            {
                { "AssessmentType", ddlAssessmentTypes },
                { "Ecosystem", ddlEcosystem }
            }
        );

        // Only one of the two boxes is rendered: the warning with bulk actions in bulk mode, and
        // the info text otherwise; null leaves the other slot empty.
        this.MainContent
            .Add(
                new ProGetBanner(
                    this.Title,
                    new BannerSection("Assessment type:", ddlAssessmentTypes),
                    new BannerSection("Package type:", ddlEcosystem)
                ) { { "Reporting & Software Composition Analysis (SCA)", ListProjectsPage.BuildUrl() } },
                new ContentContainer(
                    this.BulkEdit ? InfoBox.Warning(
                                new P("Bulk Override Mode is currently enabled, which allows you to assess or delete multiple vulnerabilities by selecting them and using one of the buttons below"),
                                new ActionButtonContainer(
                                    new BulkEditButtonLink(BulkEditVulnerabilitiesPage.BuildUrl("assess"), "Override Selected Assessments", tblVulnerabilities)
                                        { Color = ButtonColor.Red, Solid = true },
                                    new ButtonLink(BuildUrl(!this.BulkEdit), "Exit bulk edit") { Solid = false, Color = ButtonColor.Gray }
                                )
                            )
                            : null,
                    this.BulkEdit ? null : InfoBox.Info(
                                new P("The following vulnerabilities were identified in Packages, Builds, and Containers stored within ProGet.")
                            ),
                    new TitledContainer(
                        new TitledContainerHeading("Vulnerabilities Identified in Packages, Builds, and Containers", new A(BuildUrl(true), "bulk edit")) { Visible = !this.BulkEdit && showBulkEdit },
                        tblVulnerabilities
                    )
                )
            );
    }

    /// <summary>
    /// Anonymous users are sent to log in only when the config hides the home page from them;
    /// otherwise the list is open to all.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
        {
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
            return;
        }
    }
}
