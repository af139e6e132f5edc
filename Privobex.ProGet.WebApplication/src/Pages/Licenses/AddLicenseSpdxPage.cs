using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data.Tables;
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
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Add License SDPX Expression"), CanonicalUrl("/licenses/add-spdx"), ModalPage]
[SecuredTaskRequired(FeedSecuredTasks.ManageFeeds)]
internal sealed class AddLicenseSpdxPage : ProGetSimplePage
{
    /// <summary>
    /// Used to check that the feed exists and to build the link to the direct package assignment
    /// page.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument, NotNull]
    public string? Purl { get; set; }

    [QueryStringArgument, NotNull]
    public string? Spdx { get; set; }

    /// <summary>
    /// The package URL is written with ToString so that PUrl.Parse in CreateChildControls can read
    /// it back.
    /// </summary>
    public static string BuildUrl(int feedId, PUrl purl, string spdx) => HttpArgumentProvider.BuildUrl<AddLicenseSpdxPage>(Arg("FeedId", feedId), Arg("Purl", purl.ToString()), Arg("Spdx", spdx));

    protected override void CreateChildControls()
    {
        // An unknown feed id ends the request with a 404 before any control is built.
        using var feed = Feed.GetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        var packageVersionId = PackageVersionId.FromPUrl(PUrl.Parse(this.Purl));

        // Option values are license ids as strings, so the postback can parse them back into
        // integers; "_new" does not parse, which is what sends the handler down the creation path.
        var ddlLicense = new Select2(
            [
                new Option(),
                new Option("Create New License...", "_new"),
                .. LicenseMan.AllLicenseData.Licenses.Select(l => new Option($"{l.External_Id} ({l.Title_Text})", l.License_Id.ToString()))
            ]
        )
        {
            Required = true
        };

        // ServerValidateIfNullOrEmpty lets the validator run on an empty box so it can check the
        // dropdown: an empty code fails only when "_new" is selected, and passes when an existing
        // license is chosen.
        var txtNewLicenseId = new AhTextInput
        {
            Placeholder = "e.g. RSGPL",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = (val) => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true
        };

        var txtNewLicenseTitle = new AhTextInput
        {
            Placeholder = "Optional"
        };

        var newLicenseFields = new Hideable(
            new Div(
                new SlimFormField("New License Code:", txtNewLicenseId),
                new SlimFormField("New License Title:", txtNewLicenseTitle)
            )
        );
        // Ties the visibility of the new-license inputs to the dropdown holding "_new".
        newLicenseFields.Add(Hideable.ShowIf(ddlLicense, "_new"));

        AhControls.Add(
            this.MainContent,
            InfoBox.Info("This will associate the specified SDPX expression with a license, which means all packages that specify this expression will be considered to have this license. You may wish to ", new A(AddLicensePurlPage.BuildUrl(this.FeedId, packageVersionId), "assign a license directly to this package"), " instead."),
            new SlimFormField("SPDX Expression:", this.Spdx),
            new SlimFormField("Add to license:", ddlLicense),
            newLicenseFields,
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Add to License",
                    ()=>
                    {
                        // If the selection does not parse as an integer, as with "_new", the ??
                        // falls through to creating a license from the two inputs and uses the id
                        // it returns.
                        var licenseId = AH.ParseInt(ddlLicense.SelectedValue) ?? Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value);

                        // The new license's ids are read from the cached data, so a license with
                        // ids A and B becomes "A,B,X" once expression X is added.
                        var spdx = LicenseMan.AllLicenseData.LicenseSpdxIds.Where(l => l.License_Id == licenseId).Select(l => l.SpdxId_Text).Concat(new[] { Spdx });
                        Licenses_UpdateLicenseData(licenseId, spdxIds: string.Join(',', spdx));

                        LicenseMan.InvalidateCache();
                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
