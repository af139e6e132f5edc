/*
 * Lists every vulnerability recorded for a Docker repository in a table that can be ordered by any
 * listed column and is not paged. Bulk assess mode requires both the optional BulkEdit query
 * argument and permission to edit image vulnerability status. In that mode row selection is
 * enabled and a warning box shows the "Assess selected" and "Exit bulk edit" buttons. Otherwise,
 * authorized users see a "bulk edit" link in the heading that reloads the page with BulkEdit set.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

[DockerPageUrl("vulnerabilities")]
[SecuredTaskRequired(ProGetSecuredTask.ViewRepostiory)]
internal sealed class ListVulnerabilitiesPage : DockerRepositoryPageBase
{
    /// <summary>
    /// Set from the query string, and the BuildUrl overload writes it as BulkEdit=True when
    /// bulkAssess is true.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Vulnerabilities;

    protected override bool SupportsCachedRepositories => true;

    public static string BuildUrl(FeedId feedId, string repositoryName) => BuildRepositoryUrl<ListVulnerabilitiesPage>(feedId, repositoryName);

    /// <summary>
    /// Passing false gives the plain page URL, which is the target of the "Exit bulk edit" button.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string repositoryName, bool bulkAssess) => BuildRepositoryUrl<ListVulnerabilitiesPage>(feedId, repositoryName) + (bulkAssess ? "?BulkEdit=True" : string.Empty);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

        var authorized = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.EditImageVulnerabilityStatus, null);
        var authorizedToDelete = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeleteRepositoryAssets, null);
        // Rows become selectable only in bulk mode for authorized users, and the "Assess selected"
        // button is bound to this table.
        var tblVulnerabilities = new AhTable()
        {
            AllowSelecting = this.BulkEdit && authorized,
            AllowOrdering = true,
        };

        // Each OrderByKey must be a property name of PgvdVulnerabilities_Extended, because GetRows
        // looks the key up by reflection.
        tblVulnerabilities.AddHeaderRow(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Title") { OrderByKey = "PgvdId_Text" },
                new AhTableHeaderCell("Severity") { OrderByKey = "Score" },
                new AhTableHeaderCell("Assessment") { OrderByKey = "Severity_Code" },
                new AhTableHeaderCell("Expiration") { OrderByKey = "Expiry_Date" }
            )
        );

        tblVulnerabilities.GetRows = async input =>
        {
            var rows = new List<AhTableRow>();

            // Only the first element of the returned tuple, the vulnerability list, is used.
            var vulns = (await this.Feed.GetRepositoryVulnerabilitiesAsync(this.Repository.DockerRepository_Id)).Item1;
            var filteredVulns = vulns.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(input.orderBy))
            {
                // The order key is resolved to a property by name, so a key that names no property
                // gives a null PropertyInfo here.
                var orderByProp = typeof(PgvdVulnerabilities_Extended).GetProperty(input.orderBy);
                filteredVulns = filteredVulns.OrderByDirection(input.sortDesc, i => orderByProp.GetValue(i)).ToList();
            }

            rows.Add(
                new AhTableRow(
                    new AhTableCell(new I("There are no Vulnerabilities in this repository.")) { ColumnSpan = 5 }
                 )
                { Visible = !filteredVulns.Any() }
             );

            // Every vulnerability is rendered in one pass, because this table sets no paging.
            foreach (var vul in filteredVulns)
            {
                var rowAssess = new AhTableRow(
                        new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(vul.Pgvd_Id, this.Feed.FeedId, repositoryName: this.RepositoryName), vul),
                        new CvssScoreDisplay(vul),
                        new VulnerabilityAssessmentStatus(vul, tblVulnerabilities),
                        new AhTableCell(WUtil.FormatUtcDateTime(vul.Expiry_Date, DateTimeFormat.Full))
                    )
                {
                    // Each row carries its vulnerability id, so a selected row identifies a
                    // vulnerability.
                    DataId = vul.Pgvd_Id.ToString(),
                };

                rows.Add(rowAssess);
            }

            return rows;
        };

        // Both controls are always added, and their Visible flags decide whether the bulk-mode box
        // or the "bulk edit" link is shown.
        content.Controls.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P("Bulk Assess Mode is currently enabled, which allows you to assess or delete multiple vulnerabilities by selecting them and using one of the buttons below"),
                new ActionButtonContainer(
                    new BulkEditButtonLink(BulkEditVulnerabilitiesPage.BuildUrl("assess"), "Assess selected", tblVulnerabilities) { Color = ButtonColor.Priority1, Solid = true },
                    new ButtonLink(BuildUrl(this.FeedId, this.RepositoryName, false), "Exit bulk edit") { Solid = false, Color = ButtonColor.Priority2 }
                )
          )
          { Visible = this.BulkEdit && authorized },
            new TitledContainer(new TitledContainerHeading("Vulnerabilities in " + this.RepositoryName, new Span(new A(BuildUrl(this.FeedId, this.RepositoryName, true), "bulk edit") { Visible = !this.BulkEdit && authorized })), tblVulnerabilities)
        );

        return Task.CompletedTask;
    }
}
