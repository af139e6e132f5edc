/*
 * Shows package versions tied to one license code, read from the database with a row limit picked
 * from a Count drop-down, and warns when the caller-supplied Total exceeds that limit. BuildUrl
 * carries the code and total; CreateChildControls validates the license and edition before
 * building the table and banner; ValidatePrivileges may redirect anonymous users to log in.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Packages Using License"), CanonicalUrl("/licenses/packages"), SecuredTaskRequired(ProGetSecuredTask.Feeds_ManageBuilds)]
internal sealed class ListLicensePackagesPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// When omitted from the query string it stays at 100, and it caps the database query.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 100;
    [QueryStringArgument]
    public string LicenseCode { get; set; } = null!;
    [QueryStringArgument]
    public int Total { get; set; }

    /// <summary>
    /// Only code and total go into the URL, so linked visits start at the default Count.
    /// </summary>
    public static string BuildUrl(string licenseCode, int? total)
    {
        return HttpArgumentProvider.BuildUrl<ListLicensePackagesPage>(
            Arg(nameof(LicenseCode), licenseCode),
            Arg(nameof(Total), total)
        );
    }

    protected override void CreateChildControls()
    {
        // Unknown codes fail as an argument error before the Free Edition check runs.
        if (!LicenseMan.TryGetLicenseDefinition(LicenseCode, out var license))
        {
            throw new HttpArgumentException(nameof(LicenseCode), "License " + this.LicenseCode + " not found");
        }
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            throw new HttpException("Not available on Free Edition");
        }

        this.Title = "Packages Using \"" + LicenseCode + "\"";

        // Each row links the feed and the package, and shows the publish date in server local time
        // and the download count.
        var table = new AhTable(
            headerRow: new AhTableHeaderRow(
                "Feed",
                "Package",
                "Published Date",
                "Downloads"
            ),
            rows: DB.Licenses_GetPackageVersionsByLicense(license.Id, this.Count).Select(p => new AhTableRow(
                new FeedLink(p),
                new PackageLink(p, true),
                p.Published_Date.ToLocalTime(),
                p.Download_Count
            ))
        )
        {
            EmptyRowMessage = "No packages are using this license."
        };

        var ctlCount = new Select(
            new Option("100", ""),
            new Option("500"),
            new Option("1000")
        );

        // The filter is bound to the table under the Count query-string name.
        this.HeadContent.Add(new SimpleFilter(table) { { nameof(this.Count), ctlCount } });

        // The warning shows only when Total exceeds Count: Total 700 with Count 500 shows it,
        // while Count 1000 hides it.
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
                new InfoBox(InfoBoxType.Warning, $"There are {this.Total} packages using the \"{this.LicenseCode}\" license, but only the top {this.Count} will be displayed.")
                {
                    Visible = this.Total > this.Count
                },
                table
            )
        );
    }
    void IPrivilegesValidator.ValidatePrivileges()
    {
        // The redirect happens only for anonymous users while the setting that hides the home page
        // is on.
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
    }
}
