/*
 * Assigns a license, existing or newly created, to every version of one package name. The package
 * name from the query string is parsed and resolved to a database id before the form is built. On
 * postback, the package name ids already linked to the chosen license are gathered from
 * LicenseMan's data. The new id is appended to them, and the whole list is written back as one
 * comma-separated string.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Diagnostics.CodeAnalysis;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Assign License to Package (All Versions)")]
[CanonicalUrl("/licenses/add-package-name")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal sealed class AddLicensePackageNamePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument]
    [NotNull]
    public string? PackageName { get; set; }

    /// <summary>
    /// Builds this page's URL from the feed id and the package name's text form.
    /// </summary>
    public static string BuildUrl(int feedId, PackageNameId pnam) => HttpArgumentProvider.BuildUrl<AddLicensePackageNamePage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), pnam.ToString()));

    protected override void CreateChildControls()
    {
        using var feed = Feed.GetFeed(this.FeedId);
        // The postback reads nameId.Id!.Value, which relies on this call having set the database
        // id.
        var nameId = PackageNameId.Parse(this.PackageName).EnsureDatabaseId();

        var ddlLicense = new Select2(
            [
                new SimpleHtml.Option(),
                new SimpleHtml.Option("Create New License...", "_new"),
                ..LicenseMan.AllLicenseData.Licenses.Select(l => new SimpleHtml.Option(l.External_Id + " (" + l.Title_Text + ")", l.License_Id.ToString()))
            ]
        )
        { Required = true };

        // The code box is validated only when "_new" is selected, so it may be empty when an
        // existing license is picked.
        var txtNewLicenseId = new AhTextInput { Placeholder = "e.g. RSGPL", ServerValidateIfNullOrEmpty = true, ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true };
        var txtNewLicenseTitle = new AhTextInput { Placeholder = "Optional" };

        this.MainContent.Add(
            InfoBox.Warning("This will assign a license to ", new SimpleHtml.I("all versions"), " of this package, regardless of what license is specified in the package. This should only be used by internal packages you create that don't specify a license. "),
            new SlimFormField("Package:", this.PackageName, new SimpleHtml.I(" (all versions)")),
            new SlimFormField("Add to license:", ddlLicense),
            new Hideable(new SimpleHtml.Div(new SlimFormField("New License Code:", txtNewLicenseId), new SlimFormField("New License Title:", txtNewLicenseTitle))) { Hideable.ShowIf(ddlLicense, "_new") },
            new ActionButtonContainer(
                new PostBackButtonLink("Add to License", () =>
                {
                    // If the selection does not parse to an id, as with "_new", a license is
                    // created from the text boxes, and its returned id is used.
                    var licenseId = AH.ParseInt(ddlLicense.SelectedValue)
                        ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value, null);

                    // This query is deferred and runs when String.Join enumerates it, after any
                    // new license has been created.
                    var currentNames = from l in LicenseMan.AllLicenseData.LicensePackageNameIds_Extended
                                       where l.License_Id == licenseId
                                       select l.PackageName_Id;

                    // The list of names given to the license is replaced as a whole. For example,
                    // existing ids 4 and 9 plus new id 12 become "4,9,12".
                    var names = currentNames.Concat([nameId.Id!.Value]);

                    // Every argument except the id list is passed as null.
                    DB.Licenses_UpdateLicenseData(licenseId, null, null, null, String.Join(',', names), null, null);
                    // Called after the update, so cached license data such as
                    // LicensePackageNameIds_Extended is not reused.
                    LicenseMan.InvalidateCache();
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
