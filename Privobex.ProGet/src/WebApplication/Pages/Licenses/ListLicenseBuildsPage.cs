/*
 * Shows a table of builds tied to one license code, read from the database with a row limit picked
 * from a Count drop-down, and warns when the caller-supplied Total exceeds that limit. BuildUrl
 * makes the link carrying the code and total. CreateChildControls checks the license and edition,
 * then builds the table, filter and banner. ValidatePrivileges may send anonymous users to log in.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Projects;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Active Builds Using License"), CanonicalUrl("/licenses/builds"), SecuredTaskRequired(ProGetSecuredTask.Feeds_ManageBuilds)]
internal sealed class ListLicenseBuildsPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Row limit passed to the database query; when the query string omits it, the initializer
    /// leaves it at 100.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 100;
    [QueryStringArgument]
    public string LicenseCode { get; set; } = null!;
    /// <summary>
    /// Not computed here: the page only displays whatever total the linking page passed in.
    /// </summary>
    [QueryStringArgument]
    public int Total { get; set; }

    /// <summary>
    /// Count is left out of the URL, so a link made here opens with the 100-row default.
    /// </summary>
    public static string BuildUrl(string licenseCode, int? total)
    {
        return HttpArgumentProvider.BuildUrl<ListLicenseBuildsPage>(
            Arg(nameof(LicenseCode), licenseCode),
            Arg(nameof(Total), total)
        );
    }

    protected override void CreateChildControls()
    {
        // The license lookup runs before the edition check, so an unknown code is reported as an
        // argument error on every edition.
        if (!LicenseMan.TryGetLicenseDefinition(LicenseCode, out var license))
        {
            throw new HttpArgumentException(nameof(LicenseCode), "License " + this.LicenseCode + " not found");
        }
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            throw new HttpException("Not available on Free Edition");
        }

        this.Title = "Active Builds Using \"" + LicenseCode + "\"";

        // Each row links the project and the build to their own pages and shows the creation date
        // converted to server local time.
        var table = new AhTable(
            headerRow: new AhTableHeaderRow(
                "Project",
                "Build",
                "Created",
                "Stage",
                "Release"
            ),
            rows: DB.Licenses_GetBuildsByLicense(license.Id, this.Count).Select(b => new AhTableRow(
                new A(ProjectOverviewPage.BuildUrl(b.Project_Id), b.Project_Name),
                new A(BuildOverviewPage.BuildUrl(b.ProjectBuild_Id), b.Build_Number),
                b.Created_Date.ToLocalTime(),
                b.ProjectBuildStage_Name,
                b.Release_Number
            ))
        )
        {
            EmptyRowMessage = "No builds are using this license."
        };

        var ctlCount = new Select(
            new Option("100", ""),
            new Option("500"),
            new Option("1000")
        );

        // The Count select is registered with a filter bound to the table under the Count
        // query-string name.
        this.HeadContent.Add(new SimpleFilter(table) { { nameof(this.Count), ctlCount } });

        // The warning appears only when more builds exist than are shown: Total 250 with Count 100
        // shows it, while Count 500 hides it.
        this.MainContent.Add(
            new ProGetBanner(
                this.Title,
                new BannerSection("Count:", ctlCount)
            )
            {
                { "SCA", ScaOverviewPage.BuildUrl() },
                { "Licenses", LicensesOverviewPage.BuildUrl() }
            },
            new ContentContainer(
                new InfoBox(InfoBoxType.Warning, $"There are {this.Total} builds using the \"{this.LicenseCode}\" license, but only the top {this.Count} will be displayed.")
                {
                    Visible = this.Total > this.Count
                },
                table
            )
        );
    }
    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Anonymous visitors are redirected to the login page only when the configuration hides
        // the home page from them; otherwise nothing happens here.
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
    }
}
