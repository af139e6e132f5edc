/*
 * Renders a modal form that maps a license URL to a license, so that every package naming that URL
 * is treated as having it. The URL arrives in the query string along with a feed ID and package
 * URL. The URL is passed through LicenseMan.TrimLicenseUrl both for display and for storage, so
 * the saved value matches what the user saw. On postback the trimmed URL is appended to the URL
 * list of the chosen or newly created license. The cache is then invalidated and the modal closes
 * with a parent refresh.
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

[PageTitle("Add License Url")]
[CanonicalUrl("/licenses/add-url")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class AddLicenseUrlPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string Purl { get; set; } = null!;
    [QueryStringArgument]
    public string Url { get; set; } = null!;

    /// <summary>
    /// The URL is passed raw; trimming happens on this page, not in the link.
    /// </summary>
    public static string BuildUrl(int feedId, PUrl purl, string url) => HttpArgumentProvider.BuildUrl<AddLicenseUrlPage>(Arg("FeedId", feedId), Arg("Purl", purl.ToString()), Arg("Url", url));

    protected override void CreateChildControls()
    {
        using var _ = Feed.GetFeed(this.FeedId);
        var packageVersion = PackageVersionId.FromPUrl(PUrl.Parse(this.Purl));

        // The options are an empty entry, the '_new' sentinel, then one entry per license with its
        // License_Id as value; Required is set so the empty entry is not accepted as a choice.
        var ddlLicense = new Select2(
            new Option[] { new Option(), new Option("Create New License...", "_new") }
                .Concat(LicenseMan.AllLicenseData.Licenses.Select(l => new Option($"{l.External_Id} ({l.Title_Text})", l.License_Id.ToString())))
        )
        {
            Required = true
        };
        var txtNewLicenseId = new AhTextInput()
        {
            Placeholder = "e.g. RSGPL",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true
        };
        var txtNewLicenseTitle = new AhTextInput() { Placeholder = "Optional" };

        this.MainContent.Add(
            InfoBox.Info("This will associate the specified url with a license, which means all packages that specify this url will be considered to have this license. Because the content at a URL may change, you may instead wish to ", new A(AddLicensePurlPage.BuildUrl(FeedId, packageVersion), "assign a license directly to this package"), " instead."),
            new SlimFormField("Url:", LicenseMan.TrimLicenseUrl(Url)),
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
                    // '_new' cannot parse as an integer, so the ?? branch creates a license only
                    // in that case.
                    var licenseId = AH.ParseInt(ddlLicense.SelectedValue) ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value);

                    // The license's stored URLs are read back and the trimmed new one is appended,
                    // so two stored URLs become a three-item CSV.
                    IEnumerable<string> existing = LicenseMan.AllLicenseData.LicenseUrls.Where(l => l.License_Id == licenseId).Select(l => l.License_Url);
                    var urls = existing.Concat([LicenseMan.TrimLicenseUrl(Url)]);

                    DB.Licenses_UpdateLicenseData(licenseId, LicenseUrls_Csv: string.Join(',', urls));
                    LicenseMan.InvalidateCache();
                    CloseModalWindow(refreshParent: true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
