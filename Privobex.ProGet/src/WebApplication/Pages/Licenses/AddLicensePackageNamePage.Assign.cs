/*
 * Renders a modal form that assigns a license to one package version, given a feed ID and package
 * URL from the query string. The dropdown lists every known license plus a '_new' entry, which
 * reveals fields for a new license code and title. On postback, this version's database ID is
 * added to the existing version list of the chosen or newly created license. The license cache is
 * then invalidated and the modal closes, refreshing its parent.
 */
using Privobex.ProGet.Licenses;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Assign License to Package")]
[CanonicalUrl("/licenses/add-purl")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class AddLicensePurlPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string Purl { get; set; } = null!;

    /// <summary>
    /// Builds the link other pages use to open this modal; the argument names match the
    /// query-string properties, so FeedId and Purl are filled on load.
    /// </summary>
    public static string BuildUrl(int feedId, PUrl purl) => HttpArgumentProvider.BuildUrl<AddLicensePurlPage>(Arg("FeedId", feedId), Arg("Purl", purl.ToString()));

    protected override void CreateChildControls()
    {
        using var _ = Feed.GetFeed(this.FeedId);
        // The purl qualifier is dropped, so two purls that differ only in qualifiers map to the
        // same version, and that version is the one both shown and stored.
        var packageVersion = PackageVersionId.FromPUrl(PUrl.Parse(this.Purl)).WithoutQualifier();
        var ddlLicense = new Select2(
            new Option[] { new Option(), new Option("Create New License...", "_new") }
                .Concat(LicenseMan.AllLicenseData.Licenses.Select(l => new Option($"{l.External_Id} ({l.Title_Text})", l.License_Id.ToString())))
        )
        {
            Required = true
        };
        // The check fails only when the box is empty and '_new' is picked; with an existing
        // license selected, an empty code passes.
        var txtNewLicenseId = new AhTextInput()
        {
            Placeholder = "e.g. RSGPL",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true
        };
        var txtNewLicenseTitle = new AhTextInput() { Placeholder = "Optional" };

        this.MainContent.Add(
            InfoBox.Info("This will assign a license to this specific package, regardless of what license is otherwise specified. This should only be used when a package doesn't otherwise specify a license. "),
            new SlimFormField("Package:", packageVersion.ToPurl().ToString()),
            new SlimFormField("Assign license:", ddlLicense),
            new Hideable(
                new Div(
                    new SlimFormField("New license code:", txtNewLicenseId),
                    new SlimFormField("New license title:", txtNewLicenseTitle)
                )
            )
            {
                Hideable.ShowIf(ddlLicense, "_new")
            },
            new LeftAlignedButtonContainer(
                new ButtonLink(AddLicensePackageNamePage.BuildUrl(FeedId, packageVersion.Name), "Assign to All Versions...") { Color = ButtonColor.Light, Solid = false }
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Assign License", () =>
                {
                    // '_new' does not parse as an integer, so a license is created only in that
                    // case; choosing an option with value 12 uses license 12 directly.
                    var licenseId = AH.ParseInt(ddlLicense.SelectedValue) ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value);
                    IEnumerable<int> existing = LicenseMan.AllLicenseData.LicensePackageVersionIds_Extended.Where(l => l.License_Id == licenseId).Select(l => l.PackageVersion_Id);
                    // The license's whole version list is sent with this version last, so existing
                    // IDs are carried over: with 4 and 9 assigned and this version at 15, the CSV
                    // sent is 4,9,15.
                    var pvIds = existing.Concat([packageVersion.EnsureDatabaseId().Id!.Value]);
                    DB.Licenses_UpdateLicenseData(licenseId, PackageVersionIds_Csv: string.Join(',', pvIds));
                    LicenseMan.InvalidateCache();
                    CloseModalWindow(refreshParent: true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
