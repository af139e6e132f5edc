/*
 * Lists package versions linked to one license, named by the LicenseCode query argument. After
 * resolving the code and blocking free, edge-node or invalid editions, it fetches up to Count
 * versions and shows feed, package, publish date and download count per row. A count selector sits
 * in the banner, and a notice appears when the URL's Total exceeds Count.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Packages Using License")]
[CanonicalUrl("/licenses/packages")]
[SecuredTaskRequired(ProGetSecuredTask.ViewRolesAndGroups)]
internal sealed class ListLicensePackagesPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Defaults to 100 when the query argument is absent. It caps the rows the database returns and
    /// has no effect on Total.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 100;
    [QueryStringArgument]
    public string LicenseCode { [return: NotNull] get; set; }
    [QueryStringArgument]
    public int Total { get; set; }
    
    /// <summary>
    /// Total is passed through only for display; the page never recomputes it from the query
    /// results.
    /// </summary>
    public static string BuildUrl(string licenseCode, int? total)
    {
        return HttpArgumentProvider.BuildUrl<ListLicensePackagesPage>(Arg("LicenseCode", licenseCode), Arg("Total", total));
    }

    protected override void CreateChildControls()
    {
        // An unknown LicenseCode raises an argument error before the edition check runs.
        if (!LicenseMan.TryGetLicenseDefinition(this.LicenseCode, out var license))
            throw new HttpArgumentException(nameof(LicenseCode), "License " + this.LicenseCode + " not found");

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            throw new HttpException("Not available on Free Edition");

        this.Title = $"Packages Using \"{this.LicenseCode}\"";

        // The query is keyed by the resolved license's Id, not by the code text from the URL.
        var packages = DB.Licenses_GetPackageVersionsByLicense(license.Id, this.Count);
        var table = new AhTable(
            new AhTableHeaderRow("Feed", "Package", "Published Date", "Downloads"),
            packages.Select(
                p => new AhTableRow(
                    new FeedLink(p),
                    new PackageLink(p, true),
                    p.Published_Date.ToLocalTime(),
                    p.Download_Count
                )
            )
        )
        {
            EmptyRowMessage = "No packages are using this license."
        };

        // The 100 option carries an empty value, which lines up with Count's default when the
        // argument is omitted.
        var ctlNrOfPackages = new Select(
            new Option("100", ""),
            new Option("500"),
            new Option("1000")
        );

        this.HeadContent.Add(
            new SimpleFilter(table)
            {
                { "Count", ctlNrOfPackages }
            }
        );

        // With Total 1500 and Count 500 the notice reports 1500 packages but only the top 500.
        // When Total is at most Count, for example both 100, it stays hidden.
        AhControls.Add(
            this.MainContent,
            new ProGetBanner(
                this.Title,
                new BannerSection("Count:", ctlNrOfPackages)
            )
            {
                { "SCA", ScaOverviewPage.BuildUrl() },
                { "Licenses", LicensesOverviewPage.BuildUrl() }
            },
            new ContentContainer(
                new InfoBox(InfoBoxType.Info,
                    $"There are {this.Total} packages using the \"{this.LicenseCode}\" license, but only the top {this.Count} will be displayed."
                )
                {
                    Visible = this.Total > this.Count
                },
                table
            )
        );
    }

    /// <summary>
    /// Redirects anonymous users to the login page only when the configuration hides the home page
    /// from them.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && Security.WebUserContext.IsAnonymous)
        {
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
        }
    }
}
