/*
 * Lists vulnerabilities in a sortable, paged table, filtered by the assessment type and feed type
 * given in the query string. The table pulls its rows through the GetRows callback, which passes
 * the table's ordering, paging and deleted flag to one database query and builds one row per
 * vulnerability. The two dropdowns appear in the banner and are also bound to the same table by a
 * SimpleFilter. In bulk edit mode rows become selectable, and a warning box offers a button that
 * opens BulkEditVulnerabilitiesPage with the "assess" operation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities;

[PageTitle("Vulnerabilities Overview")]
[CanonicalUrl("/vulnerabilities/list")]
internal sealed class ListVulnerabilitiesPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Holds an assessment type name, the literal "Unassessed", or nothing for any type.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string AssessmentType { get; set; }

    /// <summary>
    /// Holds a feed type value; the dropdown submits "Debian" in place of "Debian2".
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string FeedType { get; set; }

    /// <summary>
    /// When true, rows become selectable and the bulk-assess warning box is shown.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    public static string BuildUrl() =>
        HttpArgumentProvider.BuildUrl<ListVulnerabilitiesPage>();
    /// <summary>
    /// Used by the "bulk edit" link and by the "Exit bulk edit" button.
    /// </summary>
    private static string BuildUrl(bool bulkAssess) =>
        HttpArgumentProvider.BuildUrl<ListVulnerabilitiesPage>(Arg(nameof(BulkEdit), bulkAssess));

    protected override void CreateChildControls()
    {
        // This only decides whether the "bulk edit" link appears; the list itself is shown either
        // way.
        var canEdit = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssessVulnerability);

        var tblVulnerabilities = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Title") { OrderByKey = "Title" },
                new AhTableHeaderCell("Package") { OrderByKey = "Package" },
                new AhTableHeaderCell("Assessment") { OrderByKey = "Assessment" },
                new AhTableHeaderCell("Expiration") { OrderByKey = "Expiration" },
                new AhTableHeaderCell("Score") { OrderByKey = "Score" }
            )
        )
        {
            // nameof here evaluates to the text "Vulnerabilities".
            ID = nameof(Vulnerabilities),
            AllowSelecting = this.BulkEdit,
            AllowOrdering = true,
            AllowPaging = true,
            EmptyRowMessage = "There are no vulnerabilities that match the specified criteria."
        };

        tblVulnerabilities.GetRows = async (input) =>
        {
            // "Unassessed" is split into two arguments: the type name becomes null and the
            // unassessed flag is set. Any other value is passed as the type name with the flag
            // cleared, and null or empty means any type.
            var vulnerabilities = await DB.PgvdVulnerabilities_GetVulnerabilitiesAsync(this.FeedType, assessmentType: this.AssessmentType.NullIf("Unassessed"), unassessed: (YNIndicator)(this.AssessmentType == "Unassessed"), order: input.order, isDeleted: (YNIndicator)input.isDeleted, take: input.limit, skip: input.skip);

            var tableRows = new List<AhTableRow>();

            foreach (var v in vulnerabilities.PgvdVulnerabilities_Extended)
            {
                // Package names come from a second result set matched on Pgvd_Id. Each entry is
                // the readable package name followed by its affected versions, all joined with ",
                // ". The same text is also set as the span's title.
                var affectedPackages = string.Join(", ", vulnerabilities.PgvdPackageNames_Extended.Where(p => p.Pgvd_Id == v.Pgvd_Id).Select(p => $"{p.ToPackageName().ToReadableName()} {p.AffectedVersions}"));

                var r = new AhTableRow(
                    new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(v.Pgvd_Id), v),
                    new Span(affectedPackages) { Class = "affected-packages", Title = affectedPackages },
                    new VulnerabilityAssessmentStatus(v, tblVulnerabilities),
                    new AhTableCell(WUtil.FormatUtcDateTime(v.Expiry_Date, DateTimeFormat.Short)),
                    new CvssScoreDisplay(v))
                {
                    DataId = v.Pgvd_Id.ToString()
                };

                tableRows.Add(r);
            }

            return tableRows.AsEnumerable();
        };

        // The empty value stands for any type. Each assessment type name serves as both the
        // option's text and its value, which matches what the query above expects.
        var ddlType = new Select(
            new Option("any", ""),
            new Option("Unassessed", "Unassessed"),
            DB.AssessmentTypes_GetAssessmentTypes().Select(v => v.AssessmentType_Name).Select(n => new Option(n))
        );
        var ddlFeedType = new Select(new Option("any", ""));
        // Options are sorted by their display text; only "Debian2" is remapped, so it submits
        // "Debian".
        ddlFeedType.Items.AddRange(
            Domains.FeedTypes.GetValues().Select(t => new Option(Domains.FeedTypes.GetName(t), t == "Debian2" ? "Debian" : t)).OrderBy(o => o.InnerText)
        );

        // The keys match the property names, so the dropdown choices line up with the
        // AssessmentType and FeedType query-string arguments.
        this.HeadContent.Add(
            new SimpleFilter(tblVulnerabilities)
            {
                { nameof(AssessmentType), ddlType },
                { nameof(FeedType), ddlFeedType }
            }
        );

        var banner = new ProGetBanner(this.Title,
            new BannerSection("Assessment type:", ddlType),
            new BannerSection("Feed type:", ddlFeedType)
        )
        {
            { "Reporting & Software Composition Analysis (SCA)", ListProjectsPage.BuildUrl() },
            { "Vulnerabilities", VulnerabilitiesOverviewPage.BuildUrl() }
        };

        this.MainContent.Add(banner);

        this.MainContent.Add(new ContentContainer(
            new InfoBox(InfoBoxType.Warning, "ProGet Free Edition will not scan for vulnerabilities or block downloads. ") { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
            new InfoBox(InfoBoxType.Warning, new P("Bulk Assess Mode is currently enabled, which allows you to assess or delete multiple vulnerabilities by selecting them and using one of the buttons below"), new ActionButtonContainer(
                new BulkEditButtonLink(BulkEditVulnerabilitiesPage.BuildUrl("assess"), "Assess selected", tblVulnerabilities) { Color = ButtonColor.Primary, Solid = true },
                new ButtonLink(ListVulnerabilitiesPage.BuildUrl(!this.BulkEdit), "Exit bulk edit") { Solid = false, Color = ButtonColor.Secondary }
            )) { Visible = this.BulkEdit },
            new TitledContainer(new TitledContainerHeading("Found Vulnerabilities", new A(ListVulnerabilitiesPage.BuildUrl(true), "bulk edit")) { Visible = !this.BulkEdit && canEdit }, tblVulnerabilities)
        ));
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Anonymous users are redirected only when the configuration hides the home page from
        // them; otherwise they can view this list.
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
    }
}
