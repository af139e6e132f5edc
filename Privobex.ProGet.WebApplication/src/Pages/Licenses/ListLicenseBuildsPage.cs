/*
 * Lists the builds linked to one license, named by the LicenseCode query argument.
 * CreateChildControls resolves the code, blocks free, edge-node or invalid editions, fetches up to
 * Count builds and shows them in a table with a count selector. Total is read only from the URL
 * and decides whether a truncation notice appears.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Active Builds Using License")]
[CanonicalUrl("/licenses/builds")]
[SecuredTaskRequired(ProGetSecuredTask.ViewRolesAndGroups)]
internal sealed class ListLicenseBuildsPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Row limit passed to the database query. When the argument is absent it stays 100, the value
    /// that the selector's empty-valued first option stands for.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 100;
    [QueryStringArgument]
    public string LicenseCode { [return: NotNull] get; set; }
    [QueryStringArgument]
    public int Total { get; set; }
    
    /// <summary>
    /// Only LicenseCode and Total are put in the URL, so a link built here opens with Count at its
    /// default of 100.
    /// </summary>
    public static string BuildUrl(string licenseCode, int? total)
    {
        return HttpArgumentProvider.BuildUrl<ListLicenseBuildsPage>(Arg("LicenseCode", licenseCode), Arg("Total", total));
    }

    protected override void CreateChildControls()
    {
        // The license lookup runs before the edition check, so an unknown code reports an argument
        // error even on an edition where the page is unavailable.
        if (!LicenseMan.TryGetLicenseDefinition(this.LicenseCode, out var license))
            throw new HttpArgumentException(nameof(LicenseCode), "License " + this.LicenseCode + " not found");

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            throw new HttpException("Not available on Free Edition");

        this.Title = $"Active Builds Using \"{this.LicenseCode}\"";

        var builds = DB.Licenses_GetBuildsByLicense(license.Id, this.Count);
        var table = new AhTable(
            new AhTableHeaderRow("Project", "Build", "Created", "Stage", "Release"),
            builds.Select(
                b => new AhTableRow(
                    new A(ProjectOverviewPage.BuildUrl(b.Project_Id), b.Project_Name),
                    new A(BuildOverviewPage.BuildUrl(b.ProjectBuild_Id), b.Build_Number),
                    b.Created_Date.ToLocalTime(),
                    b.ProjectBuildStage_Name,
                    b.Release_Number
                )
            )
        )
        {
            EmptyRowMessage = "No builds are using this license."
        };

        // The 100 option carries an empty value, which lines up with Count's default when no Count
        // argument is sent.
        var ctlNrOfBuilds = new Select(
            new Option("100", ""),
            new Option("500"),
            new Option("1000")
        );

        this.HeadContent.Add(
            new SimpleFilter(table)
            {
                { "Count", ctlNrOfBuilds }
            }
        );

        // The notice shows only when Total exceeds Count. With Total 250 and Count 100 it says
        // there are 250 builds but only the top 100 are displayed; with Total 80 it stays hidden.
        AhControls.Add(
            this.MainContent,
            new ProGetBanner(
                this.Title,
                new BannerSection("Count:", ctlNrOfBuilds)
            )
            {
                { "SCA", ScaOverviewPage.BuildUrl() },
                { "Licenses", LicensesOverviewPage.BuildUrl() }
            },
            new ContentContainer(
                new InfoBox(InfoBoxType.Info,
                    $"There are {this.Total} builds using the \"{this.LicenseCode}\" license, but only the top {this.Count} will be displayed."
                )
                {
                    Visible = this.Total > this.Count
                },
                table
            )
        );
    }

    /// <summary>
    /// Anonymous users are sent to the login page only when the web configuration hides the home
    /// page from them; otherwise this method does nothing.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && Security.WebUserContext.IsAnonymous)
        {
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
        }
    }
}
