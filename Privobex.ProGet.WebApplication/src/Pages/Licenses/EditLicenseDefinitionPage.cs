using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [CanonicalUrl("/licenses/edit-license")]
    [PageTitle("Edit License Definition")]
    [ModalPage(MinimumHeight = 500, MinimumWidth = 650)]
    internal sealed class EditLicenseDefinitionPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Read from the query string under the same "LicenseId" name that BuildUrl writes.
        /// </summary>
        [QueryStringArgument]
        public int LicenseId { get; set; }

        public static string BuildUrl(int licenseId)
        {
            return HttpArgumentProvider.BuildUrl<EditLicenseDefinitionPage>(Arg("LicenseId", licenseId));
        }

        protected override void CreateChildControls()
        {
            // One snapshot of all license rows; every prefilled control, the validator closure and
            // GetLicenseTitle filter this same object instead of querying again.
            var allLicenseData = DB.Licenses_GetAllLicenseData();

            var license = allLicenseData.Licenses.FirstOrDefault(l => l.License_Id == this.LicenseId);
            // An unknown id fails the page with an HttpArgumentException naming LicenseId.
            if (license == null)
            {
                throw new HttpArgumentException(nameof(this.LicenseId), $"License (ID={this.LicenseId}) not found.");
            }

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

            var ctlSpdxIds = new TagTextBox2(spdxIds, spdxIds)
            {
                AllowTagCreation = true
            };

            // Stored URLs are joined with '\n', the same separator SplitValues splits on, so
            // untouched text reads back as the same lines.
            var txtUrls = new AhTextArea
            {
                Value = string.Join('\n', allLicenseData.LicenseUrls.Where(l => l.License_Id == this.LicenseId).Select(l => l.License_Url)),
                Rows = 4
            };

            // Each stored name row is rendered as text, one per line, so the validator and
            // UpdateLicenseInfo can parse each line back.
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

            // Each row shows the first 8 hex characters of the file hash (for example "a1b2c3d4"
            // from a longer hash) as a popup link carrying the full hash, the description, and a
            // delete button; the button is hidden for "Built-in" files, and UpdateOnClose
            // refreshes this table after a delete.
            var tblFiles = new AhTable();
            tblFiles.Body.Rows.AddRange(
                allLicenseData.LicenseFiles.Where(f => f.License_Id == this.LicenseId)
                .Select(f => new { f, hash = new HexString(f.File_Hash_Bytes).ToString() })
                .Select(a => new AhTableRow(
                    new Element("code", new PopupHyperlink(ViewLicenseFilePage.BuildUrl(a.hash), a.hash[..8])),
                    a.f.File_Description_Text,
                    new SmallDeleteActionButton(
                        ActionHandlerDirective.Create(EditLicenseDefinitionPage.DeleteLicenseFile, a.hash)
                    )
                    {
                        ConfirmationMessage = "Are you sure you want to delete this license file?",
                        Visible = a.f.File_Description_Text != "Built-in",
                        UpdateOnClose = tblFiles
                    }
                ))
            );

            // With no file rows, a single text row stands in so the field is not blank.
            if (tblFiles.Body.Rows.Count == 0)
            {
                tblFiles.AddRow("No files are associated with this license.");
            }

            AhControls.Add(this.MainContent,
                new SimpleServerValidatorBox(
                    () =>
                    {
                        foreach (var spdxId in ctlSpdxIds.SelectedTags)
                        {
                            // Rows of the license being edited are excluded, so keeping its own
                            // ids passes; the match ignores case, so "mit" conflicts with "MIT" on
                            // another license.
                            var license = allLicenseData.LicenseSpdxIds.FirstOrDefault(l => l.License_Id != this.LicenseId && l.SpdxId_Text.Equals(spdxId, StringComparison.OrdinalIgnoreCase));
                            if (license != null)
                            {
                                return new ValidationResults(false, $"SPDX Id \"{spdxId}\" is already assigned to {GetLicenseTitle(license.License_Id)} License");
                            }
                        }

                        foreach (var maybeNameId in SplitValues(txtNameIds))
                        {
                            PackageNameId nameId = default;
                            // A line that does not parse is rejected before any duplicate check.
                            if (!PackageNameId.TryParse(maybeNameId, ref nameId))
                                return new ValidationResults(false, $"\"{maybeNameId}\" is an invalid package name.");

                            // Stored rows are converted to PackageNameId and compared with ==, so
                            // the check works on parsed values, not raw text.
                            var license = allLicenseData.LicensePackageNameIds_Extended.FirstOrDefault(l => l.License_Id != this.LicenseId && PackageNameId.FromTable(l) == nameId);
                            if (license != null)
                            {
                                return new ValidationResults(false, $"Package name \"{nameId}\" is already assigned to {GetLicenseTitle(license.License_Id)} License");
                            }
                        }

                        foreach (var maybeVersionId in SplitValues(txtVersionIds))
                        {
                            // Version lines must parse as a PUrl; stored rows are cast to PUrl
                            // below so both sides compare as the same type.
                            if (!PUrl.TryParse(maybeVersionId, out var versionId))
                                return new ValidationResults(false, $"\"{maybeVersionId}\" is an invalid PUrl.");

                            var license = allLicenseData.LicensePackageVersionIds_Extended.FirstOrDefault(l => l.License_Id != this.LicenseId && (PUrl)PackageVersionId.FromTable(l) == versionId);
                            if (license != null)
                            {
                                return new ValidationResults(false, $"PUrl \"{versionId}\" is already assigned to {GetLicenseTitle(license.License_Id)} License");
                            }
                        }

                        // URLs are compared after LicenseMan.TrimLicenseUrl, the same
                        // transformation Save applies, so the checked value matches what would be
                        // stored.
                        foreach (var url in TrimLicenseUrls())
                        {
                            var license = allLicenseData.LicenseUrls.FirstOrDefault(l => l.License_Id != this.LicenseId && l.License_Url.Equals(url, StringComparison.OrdinalIgnoreCase));
                            if (license != null)
                            {
                                return new ValidationResults(false, $"URL \"{url}\" is already assigned to {GetLicenseTitle(license.License_Id)} License");
                            }
                        }

                        // Reaching here means no conflict; true is the passing result.
                        return true;
                    }
                ), 
                new SlimFormField("License code:", txtCode),
                new SlimFormField("Title:", txtTitle),

                new SlimFormInfoBox(
                    InfoBoxType.Information,
                    new A("https://spdx.org/licenses/", "SPDX identifiers")
                    {
                        Target = "_blank"
                    },
                    " are used by several package types including NuGet, npm, Rubygems, and APK to indicate which license(s) a package uses. In general, only one identifier should be used, but you may wish to include incorporate complex expressions (such as ",
                    new Element("code", "GPL-2.0 WITH GCC-exception"),
                    ") into an existing license (such as ",
                    new Element("code", "GPL-2.0"),
                    "), so they can all be covered under the same rules."
                )
                {
                    // Category is written to the data-category attribute, which groups this info
                    // box with the field that carries the same value.
                    Category = "SPDX IDs"
                },
                new SlimFormField("SPDX ID:", ctlSpdxIds)
                {
                    Category = "SPDX IDs"
                },

                new SlimFormInfoBox(
                    InfoBoxType.Alternative,
                    new P("License URLs are primarily used in older NuGet packages to indicate the license a package uses, but are considered deprecated in favor of SPDX IDs and files."),
                    new P(
                        new Element("code", "packageid://"),
                        " and ",
                        new Element("code", "package://"),
                        " URLS were used by ProGet 2023 and earlier instead of PUrls and Files, and are also deprecated."
                    )
                    {
                        Visible = SplitValues(txtUrls).Any(u => u.StartsWith("package://", StringComparison.Ordinal) || u.StartsWith("packageid://", StringComparison.Ordinal))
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
                    new A(ListLicenseFilesPage.BuildUrl(), "license files page")
                    {
                        Target = "_top"
                    },
                    "."
                )
                {
                    // Target "_top" opens the license files page outside the modal frame.
                    Category = "Files"
                },
                new SlimFormField("Files:", tblFiles)
                {
                    Category = "Files"
                },

                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(ViewLicenseRulesPage.BuildUrl(this.LicenseId), "See Rules...")
                        {
                            Color = ButtonColor.Purple
                        }
                        .ToSecuredLink(ProGetSecuredTask.ManageAssetDirectories)
                    ),
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            this.UpdateLicenseInfo(this.LicenseId, txtCode.Value.Trim(), txtTitle.Value, string.Join(',', ctlSpdxIds.SelectedTags.Select(t => t.Trim())), string.Join(',', TrimLicenseUrls().Distinct(StringComparer.OrdinalIgnoreCase)), txtNameIds, txtVersionIds);
                        }
                    )
                    .ToSecuredLink(ProGetSecuredTask.ManageAssetDirectories),
                    new CloseModalButtonLink()
                )
            );

            // Returns External_Id, the license code, which is what the conflict messages print.
            string GetLicenseTitle(int licenseId)
            {
                return allLicenseData.Licenses.First(l => l.License_Id == licenseId).External_Id;
            }

            // Local function so validation and Save share one URL transformation over the current
            // text.
            IEnumerable<string> TrimLicenseUrls() => SplitValues(txtUrls).Select(LicenseMan.TrimLicenseUrl);
        }

        [AjaxMethod]
        private static void DeleteLicenseFile(string fileHash)
        {
            // The hex hash from the row is turned back into bytes to find the file; the cache is
            // invalidated afterwards so LicenseMan reloads without the deleted file.
            DB.Licenses_DeleteLicenseFile(HexString.Parse(fileHash).ToByteArray());
            LicenseMan.InvalidateCache();
        }

        private void UpdateLicenseInfo(int? licenseId, string code, string title, string spdxIds, string urls, AhTextArea txtNameIds, AhTextArea txtVersionIds)
        {
            // The query is lazy; each line is parsed with PackageNameId.Parse and turned into a
            // database id by EnsureDatabaseId only when the results are enumerated in string.Join.
            var nameIds = SplitValues(txtNameIds)
                .Select(maybeNameId => new { maybeNameId, nameId = PackageNameId.Parse(maybeNameId) })
                .Select(a => a.nameId.EnsureDatabaseId().Id);

            // Each PUrl is split into a PackageNameId from its type, name and group, and a
            // PackageVersionId adding its version and qualifier, before obtaining a database id.
            var versionIds = SplitValues(txtVersionIds)
                .Select(maybeVersionId => new { maybeVersionId, purl = PUrl.Parse(maybeVersionId) })
                .Select(a => new { a.maybeVersionId, a.purl, version = new PackageVersionId(new PackageNameId(a.purl.PackageType, a.purl.PackageName, a.purl.PackageGroupName, null), a.purl.PackageVersion, a.purl.Qualifier, null) })
                .Select(a => a.version.EnsureDatabaseId().Id);

            // Enumerating here resolves all name ids before the version ids, which are enumerated
            // in the argument list of the update call.
            var joinedNameIds = string.Join(',', nameIds);

            // One call stores the code, title and all comma-separated lists; an empty text area
            // yields an empty string for its list.
            DB.Licenses_UpdateLicenseData(licenseId, code, title, string.Join(',', versionIds), joinedNameIds, spdxIds, urls);

            // The cache is cleared before the modal closes so the saved data is what later reads
            // see.
            LicenseMan.InvalidateCache();
            this.CloseModalWindow();
        }

        /// <summary>
        /// TrimEntries also strips a trailing '\r' from CRLF input, and whitespace-only lines are
        /// dropped; for example "a\r\n  \r\nb " gives ["a", "b"].
        /// </summary>
        internal static string[] SplitValues(AhTextArea txt) => txt.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// Wraps an InfoBox in a div with the slim-form-field class and no margin or padding, so it
        /// sits in the form like a field and can carry a Category.
        /// </summary>
        private sealed class SlimFormInfoBox : Div
        {
            public SlimFormInfoBox(InfoBoxType type, params object[] content)
            {
                base.Class = "slim-form-field";
                base.Style = "margin:0; padding:0";

                base.Controls.Add(
                    new InfoBox(
                        type,
                        content
                    )
                );
            }

            /// <summary>
            /// Backed by the data-category HTML attribute rather than a field, so the value is
            /// emitted with the rendered div.
            /// </summary>
            public string Category
            {
                get => this.Attributes["data-category"];
                set => this.Attributes["data-category"] = value;
            }
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
