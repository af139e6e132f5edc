/*
 * Lets a user link the exact contents of a package's declared license file to an existing or new
 * license. The package is looked up from the feed id and package URL in the query string. Remote
 * packages and packages without the declared file get an error panel with a link to assign a
 * license directly. Otherwise the file is read into memory once. Those bytes are hashed, shown
 * read-only as UTF-8 text, and saved together with the hash when the form is posted back.
 */
using System.Threading.Tasks;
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

[PageTitle("Add License File")]
[CanonicalUrl("/licenses/files/add")]
[ModalPage(MinimumWidth = 650, MinimumHeight = 600)]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal sealed class AddLicenseFilePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument]
    [NotNull]
    public string? Purl {  get; set; }

    [QueryStringArgument]
    [NotNull]
    public string? FileName {  get; set; }

    /// <summary>
    /// Builds this page's URL with the feed id, the package URL as text and the file name as
    /// query-string values.
    /// </summary>
    public static string BuildUrl(int feedId, PUrl purl, string path) => HttpArgumentProvider.BuildUrl<AddLicenseFilePage>(Arg(nameof(FeedId), feedId), Arg(nameof(Purl), purl.ToString()), Arg(nameof(FileName), path));

    protected override async Task CreateChildControlsAsync()
    {
        var feed = IPackageFeed.GetFeed(this.FeedId);
        var purl = PackageVersionId.FromPUrl(PUrl.Parse(this.Purl));
        // An exact lookup by package URL is tried first. If it returns null and the feed allows
        // several packages per version, the first package with the same name and version is used.
        // If neither finds a package, the request ends with a 404.
        var pkg = await feed.GetPackageAsync(purl, cancellationToken: this.Context.CancellationToken) ?? (feed.HasMultiplePackagesPerVersion ? await feed.GetPackagesAsync(purl.Name, purl.Version, cancellationToken: this.Context.CancellationToken).FirstOrDefaultAsync(this.Context.CancellationToken) : null) ?? throw new HttpException(404, "Package not found.");

        // A remote package's contents aren't available here, so no license file can be read from
        // it.
        if (pkg.PackageState == FeedPackageState.Remote)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new SimpleHtml.H2("Package is Remote"),
                    new SimpleHtml.P("The package must be a Local or Cached package for the license file to be inspected. You can try to pull or download the package and try again."),
                    new SimpleHtml.P("Alternatively, you may ", new SimpleHtml.A(AddLicensePurlPage.BuildUrl(this.FeedId, purl), "assign a license directly to this package"), " instead.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        // Only file-based license declarations can be handled here; any other declaration throws
        // instead of rendering the page.
        var declaration = pkg.LicenseDeclaration as PackageLicenseDeclaration.File ?? throw new InvalidOperationException("Package does not use a license file");

        using var packageFile = await feed.GetBestLicenseFileWithinPackageAsync(pkg.PUrl, declaration.FileName);
        if (packageFile == null)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new SimpleHtml.H2("License File Not Found in Package"),
                    new SimpleHtml.P("The package's license declaration specifies a license file of " + declaration.FileName + ", but that file does not exist in the package."),
                    new SimpleHtml.P("Alternatively, you may ", new SimpleHtml.A(AddLicensePurlPage.BuildUrl(this.FeedId, purl), "assign a license directly to this package"), " instead.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        // The file is copied into memory so that the same bytes can be hashed, displayed and
        // stored.
        using var packageFileStream = packageFile.Open();
        using var contentStream = new MemoryStream();
        packageFileStream.CopyTo(contentStream);

        var fileContents = contentStream.ToArray();
        // CopyTo leaves the position at the end of the stream, so without this reset the hash
        // would be computed over no data.
        contentStream.Position = 0;
        var fileHash = LicenseMan.CalculateLicenseFileHash(contentStream);

        // The blank first option together with Required forces an explicit choice. "_new" selects
        // creating a license, and every other value is an existing license id as text.
        var ddlLicense = new Select2(
            [
                new SimpleHtml.Option(),
                new SimpleHtml.Option("Create New License...", "_new"),
                ..LicenseMan.AllLicenseData.Licenses.Select(l => new SimpleHtml.Option(l.External_Id + " (" + l.Title_Text + ")", l.License_Id.ToString()))
            ]
        )
        { Required = true };

        // A new license code is required only while "_new" is selected, so an empty code is
        // accepted when an existing license is chosen.
        var txtNewLicenseId = new AhTextInput { Placeholder = "e.g. RSGPL", ServerValidateIfNullOrEmpty = true, ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true };
        var txtNewLicenseTitle = new AhTextInput { Placeholder = "Optional" };

        this.MainContent.Add(
            InfoBox.Info("This will associate the specified file contents with a license, which means all packages that have this file will be considered to have this license. Although this is the recommended approach, you may instead ", new SimpleHtml.A(AddLicensePurlPage.BuildUrl(this.FeedId, purl), "assign a license directly to this package"), " instead."),
            new SlimFormField("File:", declaration.FileName),
            new SlimFormField("Content:", new AhTextArea { ReadOnly = true, Rows = 10, Value = PrivobexLib.UTF8Encoding.GetString(fileContents), Style = "font-size:9pt" }),
            new SlimFormField("Add to license:", ddlLicense),
            new Hideable(new SimpleHtml.Div(new SlimFormField("New License Code:", txtNewLicenseId), new SlimFormField("New License Title:", txtNewLicenseTitle))) { Hideable.ShowIf(ddlLicense, "_new") },
            new ActionButtonContainer(
                new PostBackButtonLink("Add License File", () =>
                {
                    // The selected value is parsed as a license id. If parsing gives null, as for
                    // "_new", a license is created from the code and title boxes, and the id that
                    // call returns is used.
                    var licenseId = AH.ParseInt(ddlLicense.SelectedValue)
                        ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value, null);

                    // The hash and raw bytes computed above are stored, along with a note naming
                    // the package URL they came from.
                    DB.Licenses_CreateLicenseFile(licenseId, fileHash, $"Added from {purl}", fileContents);
                    // Runs after the write, so cached license data built before this change is not
                    // reused.
                    LicenseMan.InvalidateCache();
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
