/*
 * Manages stored license files, which tie a file hash to a license. The list page clears the
 * LicenseMan cache, loads all licenses and files, groups the files by license and shows one row
 * per file with a delete action. The nested modal page hashes an uploaded file and stores it
 * against a chosen license. The delete method and the upload handler each clear the LicenseMan
 * cache after changing the database.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("License Files")]
[CanonicalUrl("/licenses/files")]
[SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
internal sealed class ListLicenseFilesPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ListLicenseFilesPage>();
    }

    protected override void CreateChildControls()
    {
        LicenseMan.InvalidateCache();

        var allLicenseData = DB.Licenses_GetAllLicenseData();

        var table = new AhTable(
            new AhTableHeaderRow("License", "Hash", "Origin", ""),
            Array.Empty<AhTableRow>()
        );

        // Files are grouped by License_Id so each license's files sit on consecutive rows, which
        // the rowspan cell added below relies on.
        foreach (var fileGroup in from f in allLicenseData.LicenseFiles group f by f.License_Id)
        {
            // First requires each group's License_Id to match a license in the same loaded data;
            // with no match it throws.
            var license = allLicenseData.Licenses.First(l => l.License_Id == fileGroup.Key);

            foreach (var file in fileGroup)
            {
                // The hex form of the hash serves as link text, as the view page argument and as
                // the delete argument, and DeleteLicenseFile parses it back into the same bytes.
                var fileHash = new HexString(file.File_Hash_Bytes).ToString();
                // The delete button is hidden for files whose origin text is exactly Built-in, and
                // UpdateOnClose refers to the table created above.
                var row = new AhTableRow(
                    new Element(
                        "code",
                        new PopupHyperlink(ViewLicenseFilePage.BuildUrl(fileHash), fileHash)
                        {
                            WindowHeight = 600,
                            WindowWidth = 800
                        }
                    ),
                    file.File_Description_Text,
                    new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteLicenseFile, fileHash))
                    {
                        ConfirmationMessage = "Are you sure you want to delete this license file?",
                        Visible = file.File_Description_Text != "Built-in",
                        UpdateOnClose = table
                    }
                );

                // Only a group's first file gets the leading license cell, with rowspan equal to
                // the group size. For a license with three files, the first row has four cells and
                // the next two have three, which the spanning cell fills out to the four columns.
                if (file == fileGroup.First())
                {
                    row.Controls.Insert(
                        0,
                        new AhTableCell(license.External_Id)
                        {
                            Attributes =
                            {
                                { "rowspan", fileGroup.Count().ToString() }
                            }
                        }
                    );
                }

                table.AddRow(row);
            }
        }

        AhControls.Add(
            this.MainContent,
            new ProGetBanner(this.Title)
            {
                {
                    "Reporting & Software Composition Analysis (SCA)",
                    ListProjectsPage.BuildUrl()
                },
                {
                    "License Usage",
                    LicensesOverviewPage.BuildUrl()
                },
                {
                    "License Types & Rules",
                    ListLicenseTypesPage.BuildUrl(null)
                }
            },
            new ContentContainer(
                new TitledContainer(
                    new TitledContainerHeading(
                        "License Files",
                        AhControls.ToModalLink(new A(ManuallyAddLicenseFilePage.BuildUrl(), "add license file"), true)
                    ),
                    table
                )
            )
        );
    }

    /// <summary>
    /// Static and called through Ajax, so it relies only on the hex hash it receives. It deletes by
    /// the parsed bytes and then clears the LicenseMan cache.
    /// </summary>
    [AjaxMethod]
    private static void DeleteLicenseFile(string fileHash)
    {
        DB.Licenses_DeleteLicenseFile(HexString.Parse(fileHash).ToByteArray());
        LicenseMan.InvalidateCache();
    }

    [PageTitle("Manually Add License File")]
    [CanonicalUrl("/licenses/files/manually-add")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
    public sealed class ManuallyAddLicenseFilePage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ManuallyAddLicenseFilePage>();
        }

        protected override void CreateChildControls()
        {
            var allLicenseData = DB.Licenses_GetAllLicenseData();

            // Option values are License_Id strings, read back with int.Parse when the file is
            // stored.
            var ddlLicenses = new Select2(
                from l in allLicenseData.Licenses
                select new Option($"{l.External_Id} ({l.Title_Text})", l.License_Id.ToString())
            );
            var ctlUpload = new AhFileUpload();
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            AhControls.Add(
                this.MainContent,
                InfoBox.Info("Licenses files are generally added to ProGet by browsing to a package with an unknown embedded license and clicking \"Identify License\". However, you can manually upload a file as well."),
                ctlError,
                new SlimFormField("License:", ddlLicenses),
                new SlimFormField("File:", ctlUpload),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Add License File",
                        () =>
                        {
                            // A selected license and an uploaded file are both required; otherwise
                            // the error box is shown and nothing is stored.
                            if (ddlLicenses.SelectedValue == null || ctlUpload.UploadedFile == null)
                            {
                                ctlError.InnerText = "You must select a license and a file.";
                                ctlError.Visible = true;
                                return;
                            }

                            // The upload is copied into memory once so the same bytes serve as
                            // stored content and as hashing input.
                            using var memoryStream = new MemoryStream();
                            ctlUpload.UploadedFile.CopyTo(memoryStream);
                            var fileData = memoryStream.ToArray();
                            // CopyTo left the stream at its end, so without rewinding the hash
                            // would be computed over no data.
                            memoryStream.Position = 0;

                            var fileHash = LicenseMan.CalculateLicenseFileHash(memoryStream);
                            // Duplicates are found by comparing hash bytes one by one against the
                            // files in the data loaded when this page's controls were created.
                            var existingFile = allLicenseData.LicenseFiles.FirstOrDefault(
                                l => l.File_Hash_Bytes.SequenceEqual(fileHash)
                            );

                            if (existingFile != null)
                            {
                                // The message names the External_Id of the license that already
                                // owns the file, and the upload is abandoned.
                                ctlError.InnerText = "File is already associated with the " + allLicenseData.Licenses.First(l => l.License_Id == existingFile.License_Id).External_Id + " License.";
                                ctlError.Visible = true;
                                return;
                            }

                            // The origin text always begins with "Manually uploaded by", so it can
                            // never equal Built-in, and the list page shows a delete button for
                            // such files.
                            DB.Licenses_CreateLicenseFile(int.Parse(ddlLicenses.SelectedValue), fileHash, $"Manually uploaded by {Security.WebUserContext.UserInfo.DisplayName}", fileData);
                            LicenseMan.InvalidateCache();

                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
