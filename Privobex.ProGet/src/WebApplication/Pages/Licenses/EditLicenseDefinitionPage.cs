using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Edit License Definition")]
[CanonicalUrl("/licenses/edit-license")]

[ModalPage(MinimumHeight = 500, MinimumWidth = 650)]
internal sealed class EditLicenseDefinitionPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Bound from the query string; a value that matches no license makes CreateChildControls throw
    /// an HttpArgumentException.
    /// </summary>
    [QueryStringArgument]
    public int LicenseId { get; set; }

    /// <summary>
    /// The argument name is taken from the property, so the URL key always matches what the
    /// QueryStringArgument binding reads.
    /// </summary>
    public static string BuildUrl(int licenseId) => HttpArgumentProvider.BuildUrl<EditLicenseDefinitionPage>(Arg(nameof(LicenseId), licenseId));

    protected override void CreateChildControls()
    {
        // Every list below is filtered to this license in memory. The validator, Save,
        // GetLicenseName and GetTrimmedLicenseUrls are local closures that reuse this same result.
        var allLicenseData = DB.Licenses_GetAllLicenseData();

        var license = allLicenseData.Licenses.FirstOrDefault(l => l.License_Id == this.LicenseId)
            ?? throw new HttpArgumentException(nameof(this.LicenseId), $"License (ID={this.LicenseId}) not found.");

        var txtCode = new AhTextInput
        {
            Value = license.External_Id,
            Required = true
        };

        var txtTitle = new AhTextInput
        {
            Value = license.Title_Text
        };

        var spdxIds = allLicenseData.LicenseSpdxIds
            .Where(l => l.License_Id == this.LicenseId)
            .Select(l => l.SpdxId_Text)
            .ToList();

        var ctlSpdxIds = new TagTextBox2(spdxIds, spdxIds) { AllowTagCreation = true };

        // Values are joined with '\n' so that GetLines can split them back into one entry per
        // line.
        var txtUrls = new AhTextArea
        {
            Value = string.Join('\n', allLicenseData.LicenseUrls.Where(l => l.License_Id == this.LicenseId).Select(l => l.License_Url)),
            Rows = 4
        };

        var txtNameIds = new AhTextArea
        {
            Rows = 4,
            Placeholder = "pkg:nuget/MyCorp.MyLibrary\npkg:nuget/MyCorp.AuthLib",
            Value = string.Join('\n', allLicenseData.LicensePackageNameIds_Extended.Where(n => n.License_Id == this.LicenseId).Select(n => PackageNameId.FromTable(n).ToString()))
        };

        var txtVersionIds = new AhTextArea
        {
            Rows = 4,
            Placeholder = "pkg:nuget/AcmeLib@4.2.0\npkg:nuget/Microsoft.Some.Package@1.2.3",
            Value = string.Join('\n', allLicenseData.LicensePackageVersionIds_Extended.Where(v => v.License_Id == this.LicenseId).Select(v => PackageVersionId.FromTable(v).ToString()))
        };

        // Each row links the first 8 hex characters of the file hash to the full file view; for
        // example, a 32-byte hash gives 64 hex characters, of which 8 are shown. The delete button
        // is hidden for files described as "Built-in", and the table refreshes when its
        // confirmation closes.
        var tblFiles = new AhTable();
        tblFiles.Body.Rows.AddRange(allLicenseData.LicenseFiles
            .Where(f => f.License_Id == this.LicenseId)
            .Select(
                f => (f, hash: new HexString(f.File_Hash_Bytes).ToString())
            )
            .Select(
                f => new AhTableRow(
                    new Element("code", new PopupHyperlink(ViewLicenseFilePage.BuildUrl(f.hash), f.hash[..8])),
                    f.f.File_Description_Text,
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<string>(DeleteLicenseFile, f.hash))
                    {
                        ConfirmationMessage = "Are you sure you want to delete this license file?",
                        Visible = f.f.File_Description_Text != "Built-in",
                        UpdateOnClose = tblFiles
                    }
                )
            )
        );

        // Adds a single message row so the table is never shown empty.
        if (tblFiles.Body.Rows.Count == 0)
            tblFiles.AddRow(new AhTableRow("No files are associated with this license."));

        AhControls.Add(
            this.MainContent,
            new SimpleServerValidatorBox(() =>
            {
                // Rows belonging to this license are excluded, so re-saving unchanged ids passes.
                // The comparison ignores case, so "mit" conflicts with another license's "MIT".
                foreach (var spdxId in ctlSpdxIds.SelectedTags)
                {
                    var conflict = allLicenseData.LicenseSpdxIds.FirstOrDefault(l => l.License_Id != this.LicenseId && l.SpdxId_Text.Equals(spdxId, StringComparison.OrdinalIgnoreCase));
                    if (conflict != null)
                        return new ValidationResults(false, $"SPDX Id \"{spdxId}\" is already assigned to {GetLicenseName(conflict.License_Id)} License");
                }

                // Checks stop at the first failure, so only one error message is reported per
                // submission.
                foreach (var txt in GetLines(txtNameIds))
                {
                    if (!PackageNameId.TryParse(txt, out var nameId))
                        return new ValidationResults(false, "\"" + txt + "\" is an invalid package name.");

                    // Parsed names are compared with the stored ones as PackageNameId values, not
                    // as raw text.
                    var conflict = allLicenseData.LicensePackageNameIds_Extended.FirstOrDefault(l => l.License_Id != this.LicenseId && PackageNameId.FromTable(l) == nameId);
                    if (conflict != null)
                        return new ValidationResults(false, $"Package name \"{nameId}\" is already assigned to {GetLicenseName(conflict.License_Id)} License");
                }

                foreach (var txt in GetLines(txtVersionIds))
                {
                    if (!PUrl.TryParse(txt, out var versionId))
                        return new ValidationResults(false, "\"" + txt + "\" is an invalid PUrl.");

                    // Stored version ids are converted to PUrl so they can be compared with the
                    // parsed input line.
                    var conflict = allLicenseData.LicensePackageVersionIds_Extended.FirstOrDefault(l => l.License_Id != this.LicenseId && (PUrl)PackageVersionId.FromTable(l) == versionId);
                    if (conflict != null)
                        return new ValidationResults(false, $"PUrl \"{versionId}\" is already assigned to {GetLicenseName(conflict.License_Id)} License");
                }

                // URLs go through LicenseMan.TrimLicenseUrl before comparison, the same
                // transformation Save applies, so the checked value matches what is stored.
                foreach (var url in GetTrimmedLicenseUrls())
                {
                    var conflict = allLicenseData.LicenseUrls.FirstOrDefault(l => l.License_Id != this.LicenseId && l.License_Url.Equals(url, StringComparison.OrdinalIgnoreCase));
                    if (conflict != null)
                        return new ValidationResults(false, $"URL \"{url}\" is already assigned to {GetLicenseName(conflict.License_Id)} License");
                }

                // A plain true converts to a passing result.
                return true;
            }),
            new SlimFormField("License code:", txtCode),
            new SlimFormField("Title:", txtTitle),

            new SlimFormInfoBox(
                InfoBoxType.Information,
                new A("https://spdx.org/licenses/", "SPDX identifiers") { Target = "_blank" },
                " are used by several package types including NuGet, npm, Rubygems, and APK to indicate which license(s) a package uses. In general, only one identifier should be used, but you may wish to include incorporate complex expressions (such as ",
                new Element("code", "GPL-2.0 WITH GCC-exception"),
                ") into an existing license (such as ",
                new Element("code", "GPL-2.0"),
                "), so they can all be covered under the same rules."
            )
            {
                Category = "SPDX IDs" // don't hide this; otherwise the SPDX feature cannot be discovered
            },
            new SlimFormField("SPDX ID:", ctlSpdxIds)
            {
                Category = "SPDX IDs"
            },

            new SlimFormInfoBox(
                InfoBoxType.Warning,
                new P("License URLs are primarily used in older NuGet packages to indicate the license a package uses, but are considered deprecated in favor of SPDX IDs and files."),
                new P(
                    new Element("code", "packageid://"),
                    " and ",
                    new Element("code", "package://"),
                    " URLS were used by ProGet 2023 and earlier instead of PUrls and Files, and are also deprecated."
                )
                {
                    Visible = GetLines(txtUrls).Any(u => u.StartsWith("package://", StringComparison.Ordinal) || u.StartsWith("packageid://", StringComparison.Ordinal))
                }
            )
            {
                Category = "URLs"
            },

            new SlimFormField("URLs:", txtUrls)
            {
                Category = "URLs"
            },

            new SlimFormInfoBox(
                InfoBoxType.Information,
                "Packages with these names are always considered to have this license, regardless of what license is specified in the package. This should only be used by internal packages you create that don't specify a license."
            )
            {
                Category = "Packages"
            },
            new SlimFormField("Package names:", txtNameIds)
            {
                Category = "Packages"
            },

            new SlimFormInfoBox(
                InfoBoxType.Information,
                "Packages with these names/versions are always considered to have this license, regardless of what license is specified in the package. This should only be used when a package doesn't otherwise specify a license."
            )
            {
                Category = "PUrls"
            },

            new SlimFormField("PUrls:", txtVersionIds)
            {
                Category = "PUrls"
            },

            new SlimFormInfoBox(
                InfoBoxType.Information,
                "Licenses may be embedded in NuGet, npm, PyPi, and other packages types. ProGet can detect these license files in cached and local packages. These files can be managed on the ",
                new A(ListLicenseFilesPage.BuildUrl(), "license files page") { Target = "_top" },
                "."
            )
            {
                Category = "Files"
            },
            new SlimFormField("Files:", tblFiles)
            {
                Category = "Files"
            },

            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(ViewLicenseRulesPage.BuildUrl(this.LicenseId), "See Rules...") { Color = ButtonColor.NeutralLight }.ToSecuredLink(ProGetSecuredTask.ManageLicenses)
                ),
                new PostBackButtonLink("Save", Save).ToSecuredLink(ProGetSecuredTask.ManageLicenses),
                new CloseModalButtonLink()
            )
        );

        // The validator checked these same lines with TryParse; here Parse and EnsureDatabaseId
        // turn each line into a database id.
        void Save()
        {
            var spdxIdList = string.Join(',', ctlSpdxIds.SelectedTags.Select(t => t.Trim()));
            // Each name line is resolved to its database id through EnsureDatabaseId, and the ids
            // are joined with commas.
            var nameIdList = string.Join(',', GetLines(txtNameIds).Select(maybeNameId => new { maybeNameId, NameId = PackageNameId.Parse(maybeNameId) }).Select(a => a.NameId.EnsureDatabaseId().Id));

            DB.Licenses_UpdateLicenseData(
                this.LicenseId,
                txtCode.Value.Trim(),
                txtTitle.Value,
                string.Join(',', GetLines(txtVersionIds).Select(maybeVersionId => new { maybeVersionId, purl = PUrl.Parse(maybeVersionId) }).Select(a => new { a.maybeVersionId, versionId = new PackageVersionId(new PackageNameId(a.purl.PackageType, a.purl.PackageName, a.purl.PackageGroupName), a.purl.PackageVersion, a.purl.Qualifier) }).Select(a => a.versionId.EnsureDatabaseId().Id)),
                nameIdList,
                spdxIdList,
                string.Join(',', GetTrimmedLicenseUrls().Distinct(StringComparer.OrdinalIgnoreCase))
            );

            // Clears cached license data so that later lookups see the saved values.
            LicenseMan.InvalidateCache();

            this.CloseModalWindow(true);
        }


        // Returns the license's External_Id, the code shown in the form. First is used because
        // conflict ids come from the same loaded data.
        string GetLicenseName(int licenseId)
        {
            return allLicenseData.Licenses.First(l => l.License_Id == licenseId).External_Id;
        }
        IEnumerable<string> GetTrimmedLicenseUrls()
        {
            return GetLines(txtUrls).Select(LicenseMan.TrimLicenseUrl);
        }
    }

    /// <summary>
    /// Deletes the file by its hash: the hex string from the row's directive is parsed back into
    /// bytes, and the license cache is then cleared as Save does.
    /// </summary>
    [AjaxMethod]
    private static void DeleteLicenseFile(string fileHash)
    {
        DB.Licenses_DeleteLicenseFile(HexString.Parse(fileHash).ToByteArray());
        LicenseMan.InvalidateCache();
    }

    /// <summary>
    /// Adds no page-level check; Save and "See Rules..." are wrapped with ToSecuredLink for
    /// ManageLicenses.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    /// <summary>
    /// Empty entries are dropped and each entry is trimmed, so "\r\n" line endings and blank lines
    /// disappear; for example, "a\r\n\r\nb" gives ["a", "b"].
    /// </summary>
    internal static string[] GetLines(AhTextArea txt) => txt.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);


    /// <summary>
    /// Wraps an InfoBox in a div with the slim-form-field class and no margin or padding, so the
    /// box lines up with the SlimFormField rows it sits among.
    /// </summary>
    private sealed class SlimFormInfoBox : Div
    {
        public SlimFormInfoBox(InfoBoxType type, params object[] content)
        {
            this.Class = "slim-form-field";
            this.Style = "margin:0; padding:0";

            this.Controls.Add(new InfoBox(type, content));
        }

        /// <summary>
        /// Stored as the data-category attribute, using the same category strings as the fields, so
        /// each info box is grouped with its fields.
        /// </summary>
        public string Category
        {
            get => this.Attributes["data-category"];
            set => this.Attributes["data-category"] = value;
        }
    }
}
