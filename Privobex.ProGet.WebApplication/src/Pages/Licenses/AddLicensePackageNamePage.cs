/*
 * A modal page that assigns a license to every version of one package name. The feed id and
 * package name come from the query string, and the name is resolved to a database id before the
 * form is built. The form offers each existing license or "Create New License...", which reveals
 * fields for a code and title. On postback, the license's current package-name ids are read from
 * the cached license data and this name's id is added. The list is written back as one
 * comma-joined string, and the cache is invalidated.
 */
using System.Linq;
using Privobex.ProGet.AppExtensions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Assign License to Package (All Versions)"), CanonicalUrl("/licenses/add-package-name")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackageLicenses)]
internal sealed class AddLicensePackageNamePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string PackageName { get; set; } = null!;

    public static string BuildUrl(int feedId, PackageNameId pnam) => HttpArgumentProvider.BuildUrl<AddLicensePackageNamePage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), pnam.ToString()));

    protected override void CreateChildControls()
    {
        // Throws a 404 when no feed has this id.
        using var feed = Feed.GetFeed(this.FeedId, null) ?? throw new HttpException(404, "Feed not found.");
        // EnsureDatabaseId gives the name a database Id, which the postback reads with Id!.Value.
        var nameId = PackageNameId.Parse(this.PackageName).EnsureDatabaseId(null);

        // The blank option with Required forces a choice; "_new" marks a new license, and each
        // other value is a License_Id.
        var ddlLicense = new Select2(
            new Option[]
            {
                new Option(),
                new Option("Create New License...", "_new")
            }
            .Concat(from l in LicenseMan.AllLicenseData.Licenses select new Option(l.External_Id + " (" + l.Title_Text + ")", l.License_Id.ToString()))
        )
        {
            Required = true,
        };

        // The code is required only while "_new" is selected; ServerValidateIfNullOrEmpty makes
        // the check run on an empty box.
        var txtNewLicenseId = new AhTextInput
        {
            Placeholder = "e.g. RSGPL",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true
        };
        var txtNewLicenseTitle = new AhTextInput { Placeholder = "Optional" };

        this.MainContent.Add(
            InfoBox.Warning("This will assign a license to ", new I("all versions"), " of this package, regardless of what license is specified in the package. This should only be used by internal packages you create that don't specify a license. "),
            new SlimFormField("Package:", this.PackageName, new I(" (all versions)")),
            new SlimFormField("Add to license:", ddlLicense),
            new Hideable(
                new Div(
                    new SlimFormField("New License Code:", txtNewLicenseId),
                    new SlimFormField("New License Title:", txtNewLicenseTitle)
                )
            )
            {
                // The new-license fields are shown only while the dropdown value is "_new".
                Hideable.ShowIf(ddlLicense, "_new")
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Add to License", () =>
                {
                    // A numeric value is the license id; "_new" fails to parse, so a license is
                    // created and its id is used.
                    var licenseId = AH.ParseInt(ddlLicense.SelectedValue) ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value, null);
                    // Existing names for this license come from the cached data, so with ids 4 and
                    // 9 already listed and this name as 15, ids becomes 4, 9, 15; Concat does not
                    // drop an id that is already listed.
                    var ids = LicenseMan.AllLicenseData.LicensePackageNameIds_Extended.Where(l => l.License_Id == licenseId).Select(l => l.PackageName_Id).Concat([nameId.Id!.Value]);
                    // The joined list, "4,9,15" in that example, goes in the fifth argument, after
                    // the slot marked as versions.
                    DB.Licenses_UpdateLicenseData(licenseId, null, null, null /* versions */, string.Join(',', ids), null, null);
                    // This follows the write, so the next read of AllLicenseData reloads the list
                    // that was just changed.
                    LicenseMan.InvalidateCache();
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
