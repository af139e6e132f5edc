/*
 * Lists the vulnerabilities of one Docker image tag in a sortable table, with an optional
 * bulk-assess mode controlled by a query string flag. The table fetches its rows through a
 * callback, which sorts them by reflection using the column's property name. Bulk mode takes
 * effect only when the flag is set and the user may assess vulnerabilities. In that case the table
 * allows row selection and a warning box with the bulk action buttons appears. Otherwise a "bulk
 * edit" link that sets the flag is shown in its place.
 */
using System.Reflection;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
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

#nullable enable
namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("vulnerabilities")]
[SecuredTaskRequired(ProGetSecuredTask.ViewPackages)]
internal sealed class ListImageVulnerabilitiesPage : DockerTagPageBase
{
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Vulnerabilities;
    protected override bool SupportsCachedImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag)
        => BuildTagUrl<ListImageVulnerabilitiesPage>(feedId, repositoryName, tag);
    /// <summary>
    /// Passing false returns the same URL as the first overload. The exit button uses this to drop
    /// the flag.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string repositoryName, string tag, bool bulkAssess)
        => BuildTagUrl<ListImageVulnerabilitiesPage>(feedId, repositoryName, tag) + (bulkAssess ? "?BulkEdit=True" : string.Empty);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Repository.Repository_Name + ":" + this.Tag + " Vulnerabilities";

        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

        // Selection, the bulk-mode box and the "bulk edit" link all depend on this permission.
        var canBulkAssess = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssessVulnerabilities);

        var tblVulnerabilities = new AhTable
        {
            AllowSelecting = this.BulkEdit && canBulkAssess,
            AllowOrdering = true,
        };

        // Each OrderByKey is a property name of PgvdVulnerabilities_Extended. The row callback
        // looks it up by reflection, and nameof keeps the two in step if a property is renamed.
        tblVulnerabilities.AddHeaderRow(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Title") { OrderByKey = nameof(PgvdVulnerabilities_Extended.PgvdId_Text) },
                new AhTableHeaderCell("Severity") { OrderByKey = nameof(PgvdVulnerabilities_Extended.Score) },
                new AhTableHeaderCell("Assessment") { OrderByKey = nameof(PgvdVulnerabilities_Extended.Severity_Code) },
                new AhTableHeaderCell("Expiration") { OrderByKey = nameof(PgvdVulnerabilities_Extended.Expiry_Date) }
            )
        );

        // The callback fetches the image's vulnerabilities again on every call. It then applies
        // the requested order key and direction from the input.
        tblVulnerabilities.GetRows = async (input) =>
        {
            var rows = new List<AhTableRow>();

            var vulnerabilities = (await this.Feed.GetImageVulnerabilitiesAsync(this.Image.DockerImage_Id)).Vulnerabilities.ToList();

            if (!string.IsNullOrWhiteSpace(input.OrderBy))
            {
                // Sorting works on the boxed property values returned by GetValue, using the
                // default comparer for their runtime type.
                var orderByProp = typeof(PgvdVulnerabilities_Extended).GetProperty(input.OrderBy);
                vulnerabilities = (input.Descending
                    ? vulnerabilities.OrderByDescending(i => orderByProp!.GetValue(i))
                    : vulnerabilities.OrderBy(i => orderByProp!.GetValue(i))
                    ).ToList();
            }

            // The empty-state row is always added but is visible only when the list is empty.
            rows.Add(new AhTableRow(new AhTableCell(new I("There are no Vulnerabilities associated with this image.")) { ColumnSpan = 5 }) { Visible = !vulnerabilities.Any() });
            foreach (var f in vulnerabilities)
            {
                rows.Add(new AhTableRow(
                    new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(f.Pgvd_Id, this.Feed.FeedId, this.RepositoryName, null, this.Tag), f),
                    new CvssScoreDisplay(f),
                    new VulnerabilityAssessmentStatus(f, tblVulnerabilities),
                    new AhTableCell(WUtil.FormatUtcDateTime(f.Expiry_Date, DateTimeFormat.Full)))
                {
                    // DataId tags each row with its vulnerability id, so a selected row stands for
                    // that vulnerability.
                    DataId = f.Pgvd_Id.ToString()
                });
            }

            return rows;
        };

        // The bulk-mode box and the heading's "bulk edit" link have opposite BulkEdit conditions,
        // so at most one of them is visible.
        AhControls.Add(content.Controls,
            new InfoBox(InfoBoxType.Warning,
                new P("Bulk Assess Mode is currently enabled, which allows you to assess or delete multiple vulnerabilities by selecting them and using one of the buttons below"),
                new ActionButtonContainer(
                    new BulkEditButtonLink(BulkEditVulnerabilitiesPage.BuildUrl("assess"), "Assess selected", tblVulnerabilities) { Color = ButtonColor.Primary, Solid = true },
                    new ButtonLink(BuildUrl(this.FeedId, this.RepositoryName, this.Tag, false), "Exit bulk edit") { Solid = false, Color = ButtonColor.DarkGray }
                )
            ) { Visible = this.BulkEdit && canBulkAssess },
            new TitledContainer(new TitledContainerHeading("Vulnerabilities in " + this.RepositoryName + ":" + this.Tag,
                new Span(new A(BuildUrl(this.FeedId, this.RepositoryName, this.Tag, true), "bulk edit")) { Visible = !this.BulkEdit && canBulkAssess }), tblVulnerabilities)
        );

        return Task.CompletedTask;
    }
}
