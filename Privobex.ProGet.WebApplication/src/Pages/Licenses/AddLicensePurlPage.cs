/*
 * A modal page that assigns a license to one package version. The version comes from the
 * query-string package URL with its qualifier removed, and it is resolved to a database id. The
 * form offers an existing license or a new one, plus a link to the all-versions page for the same
 * name. On postback, this version's id is added to the license's cached version ids. The joined
 * list is written back through Licenses_UpdateLicenseData, and the cache is invalidated.
 */
using System.Linq;
using Privobex.ProGet.AppExtensions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Assign License to Package"), CanonicalUrl("/licenses/add-purl")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackageLicenses)]
internal sealed class AddLicensePurlPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string Purl { get; set; } = null!;

    public static string BuildUrl(int feedId, PUrl purl) => HttpArgumentProvider.BuildUrl<AddLicensePurlPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Purl), purl.ToString()));

    protected override void CreateChildControls()
    {
        using var feed = Feed.GetFeed(this.FeedId, null) ?? throw new HttpException(404, "Feed not found.");
        // WithoutQualifier drops the package URL's qualifier before EnsureDatabaseId, so the
        // assignment and the displayed package use that version id, whose Id the postback reads.
        var packageVersion = PackageVersionId.FromPUrl(PUrl.Parse(this.Purl)).WithoutQualifier().EnsureDatabaseId(null);

        // The blank first option with Required forces a choice; "_new" requests a new license, and
        // every other value is a License_Id.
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

        // Fails only for an empty code while "_new" is selected; ServerValidateIfNullOrEmpty lets
        // the check see empty input.
        var txtNewLicenseId = new AhTextInput
        {
            Placeholder = "e.g. RSGPL",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true
        };
        var txtNewLicenseTitle = new AhTextInput { Placeholder = "Optional" };

        this.MainContent.Add(
            InfoBox.Info("This will assign a license to this specific package, regardless of what license is otherwise specified. This should only be used when a package doesn't otherwise specify a license. "),
            new SlimFormField("Package:", packageVersion.ToPurl().ToString()),
            new SlimFormField("Assign license:", ddlLicense),
            new Hideable(
                new Div(
                    new SlimFormField("New License Code:", txtNewLicenseId),
                    new SlimFormField("New License Title:", txtNewLicenseTitle)
                )
            )
            {
                Hideable.ShowIf(ddlLicense, "_new")
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(AddLicensePackageNamePage.BuildUrl(this.FeedId, packageVersion.Name), "Assign to All Versions...") { Color = ButtonColor.Purple, Solid = false }),
                new PostBackButtonLink("Assign License", () =>
                {
                    // "_new" doesn't parse as an integer, so that choice creates a license; a
                    // numeric value is used as the id.
                    var licenseId = AH.ParseInt(ddlLicense.SelectedValue) ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value, null);
                    // Starts from the version ids already cached for this license and appends this
                    // one, for example 3, 8 plus 21 giving 3, 8, 21; an id already listed is kept
                    // twice.
                    var ids = LicenseMan.AllLicenseData.LicensePackageVersionIds_Extended.Where(l => l.License_Id == licenseId).Select(l => l.PackageVersion_Id).Concat([packageVersion.Id!.Value]);
                    // The list goes in the fourth argument, the slot the package-name page marks
                    // as versions; the other arguments are null.
                    DB.Licenses_UpdateLicenseData(licenseId, null, null, string.Join(',', ids), null, null, null);
                    // Invalidated after the write, so later reads of AllLicenseData, including
                    // this page's next postback, see the new version.
                    LicenseMan.InvalidateCache();
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
