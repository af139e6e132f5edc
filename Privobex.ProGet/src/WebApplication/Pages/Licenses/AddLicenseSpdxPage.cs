using Privobex.ProGet.Licenses;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Add License SDPX Expression")]
[CanonicalUrl("/licenses/add-spdx")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class AddLicenseSpdxPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string Purl { get; set; } = null!;
    [QueryStringArgument]
    public string Spdx { get; set; } = null!;

    public static string BuildUrl(int feedId, PUrl purl, string spdx) => HttpArgumentProvider.BuildUrl<AddLicenseSpdxPage>(Arg("FeedId", feedId), Arg("Purl", purl.ToString()), Arg("Spdx", spdx));

    protected override void CreateChildControls()
    {
        using var _ = Feed.GetFeed(this.FeedId);
        // Unlike the per-package page, the qualifier is kept here; the purl only feeds the
        // alternative link, and the linked page strips the qualifier itself when it parses the
        // purl.
        var packageVersion = PackageVersionId.FromPUrl(PUrl.Parse(this.Purl));

        var ddlLicense = new Select2(
            new Option[] { new Option(), new Option("Create New License...", "_new") }
                .Concat(LicenseMan.AllLicenseData.Licenses.Select(l => new Option($"{l.External_Id} ({l.Title_Text})", l.License_Id.ToString())))
        )
        {
            Required = true
        };
        // A blank code is rejected only while '_new' is selected.
        var txtNewLicenseId = new AhTextInput()
        {
            Placeholder = "e.g. RSGPL",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true
        };
        var txtNewLicenseTitle = new AhTextInput() { Placeholder = "Optional" };

        this.MainContent.Add(
            InfoBox.Info("This will associate the specified SDPX expression with a license, which means all packages that specify this expression will be considered to have this license. You may wish to ", new A(AddLicensePurlPage.BuildUrl(FeedId, packageVersion), "assign a license directly to this package"), " instead."),
            new SlimFormField("SPDX Expression:", Spdx),
            new SlimFormField("Add to license:", ddlLicense),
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
                new PostBackButtonLink("Add to License", () =>
                {
                    // A non-numeric value, which here can only be '_new', yields no ID, so a
                    // license is created from the code and title boxes.
                    var licenseId = AH.ParseInt(ddlLicense.SelectedValue) ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value);

                    IEnumerable<string> existing = LicenseMan.AllLicenseData.LicenseSpdxIds.Where(l => l.License_Id == licenseId).Select(l => l.SpdxId_Text);
                    var purls = existing.Concat([Spdx]);

                    DB.Licenses_UpdateLicenseData(licenseId, SpdxIds_Csv: string.Join(',', purls));
                    // Drops the cached license data so that the refreshed parent reads the update.
                    LicenseMan.InvalidateCache();
                    CloseModalWindow(refreshParent: true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
