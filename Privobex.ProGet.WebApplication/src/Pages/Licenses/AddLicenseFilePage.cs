/*
 * A modal page that links a package's license file to a license. It reads the feed id and package
 * URL from the query string, loads that package version, and reads the file its license
 * declaration points to. The file's bytes are shown as text and hashed. The Add button's postback
 * stores the hash and bytes under the chosen license, or under a new one. It then clears the
 * license cache and closes the modal. Each lookup step throws if its result is missing, so the
 * form is only built for a locally stored package that declares a file license.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [PageTitle("Add License File"), CanonicalUrl("/licenses/files/add")]
    [ModalPage(MinimumHeight = 600, MinimumWidth = 650)]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackageLicenses)]
    internal sealed class AddLicenseFilePage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string Purl { get; set; } = null!;
        [QueryStringArgument]
        public string FileName { get; set; } = null!;

        public static string BuildUrl(Feed feed, PUrl purl, string path) => HttpArgumentProvider.BuildUrl<AddLicenseFilePage>(Arg(nameof(FeedId), feed.FeedId), Arg(nameof(Purl), purl.ToString()), Arg(nameof(FileName), path));

        protected override async Task CreateChildControlsAsync()
        {
            // Casting a null result gives null, so a missing feed falls through to the 404. A feed
            // that exists but doesn't implement IStandardPackageFeed fails at the cast instead.
            using var feed = (IStandardPackageFeed)Feed.GetFeed(this.FeedId, null) ?? throw new HttpException(404, "Feed not found.");
            
            PUrl purl;
            BrowsablePackageId packageId;

            purl = PUrl.Parse(this.Purl);
            // The feed turns the parsed package URL into its own package id, which is used both
            // for the details lookup and for the description stored with the file.
            packageId = feed.FromPUrl(purl) ?? throw new InvalidOperationException("Invalid PUrl");

            var data = await feed.GetPackageDetailsAsync(packageId) ?? throw new InvalidOperationException("Package not found");
            // First throws if no package in the details has exactly this package URL.
            var pack = data.StandardPackages.First(p => p.PUrl == purl);
            // The file is read from the package's stored content, so a package that isn't stored
            // locally is refused before any read.
            if (!pack.LocallyStored)
                throw new InvalidOperationException("Package is not local");

            // Only a File-kind declaration passes; any other declaration kind makes the as-cast
            // null and throws.
            var declaration = pack.GetLicenseDeclaration() as PackageLicenseDeclaration.File ?? throw new InvalidOperationException("Package does not use a license file");
            
            // The file is looked up by the version id taken from the package URL and the file name
            // the declaration gives, not by the FileName query argument.
            using var file = await feed.GetFileWithinPackageAsync(PackageVersionId.FromPUrl(purl), declaration.FileName).ConfigureAwait(false) ?? throw new InvalidOperationException("License not found in package");
            using var stream = file.Open();
            using var ms = new MemoryStream();

            // The whole file is buffered once, so the same bytes can be shown, hashed and stored.
            stream.CopyTo(ms);
            var fileContents = ms.ToArray();
            // CopyTo leaves the memory stream at its end, so it is rewound before hashing; without
            // this the hash would read no bytes.
            ms.Position = 0;

            // The hash and fileContents are captured by the postback closure and saved as they
            // are.
            var fileHash = LicenseMan.CalculateLicenseFileHash(ms);

            // The blank first option plus Required forces a choice; "_new" is the value that means
            // create a license, and every other option's value is a License_Id.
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

            // ServerValidateIfNullOrEmpty lets the validator run on an empty box, and it fails
            // only when "_new" is selected, so the code is optional in every other case.
            var txtNewLicenseId = new AhTextInput
            {
                Placeholder = "e.g. RSGPL",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => string.IsNullOrEmpty(val) && ddlLicense.SelectedValue == "_new" ? new ValidationResults(false, "Required") : true
            };
            var txtNewLicenseTitle = new AhTextInput { Placeholder = "Optional" };

            this.MainContent.Add(
                InfoBox.Info("This will associate the specified file contents with a license, which means all packages that have this file will be considered to have this license. Although this is the recommended approach, you may instead ", new A(AddLicensePurlPage.BuildUrl(this.FeedId, purl), "assign a license directly to this package"), " instead."),
                new SlimFormField("File:", declaration.FileName),
                new SlimFormField("Content:", new AhTextArea { ReadOnly = true, Rows = 10, Value = PrivobexLib.UTF8Encoding.GetString(fileContents), Style = "font-size:9pt" }),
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
                    new PostBackButtonLink("Add License File", () =>
                    {
                        // A numeric value such as "12" becomes license 12; "_new" doesn't parse,
                        // so a new license is created from the code and title, and its returned id
                        // is used.
                        var licenseId = AH.ParseInt(ddlLicense.SelectedValue) ?? DB.Licenses_CreateLicense(txtNewLicenseId.Value, txtNewLicenseTitle.Value, null);
                        DB.Licenses_CreateLicenseFile(licenseId, fileHash, $"Added from {packageId}", fileContents);
                        // The license list is cached, so it is invalidated after the write for
                        // later reads to see the new file.
                        LicenseMan.InvalidateCache();

                        this.CloseModalWindow(true);
                    }), 
                    new CloseModalButtonLink() 
                )
            );
        }
    }
}
