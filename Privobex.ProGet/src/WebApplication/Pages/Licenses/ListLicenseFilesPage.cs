/*
 * Lists every stored license file grouped by its license, lets an admin delete files that are not
 * built in through an Ajax call, and offers a modal page for uploading a file by hand. Files are
 * identified by their hash, which travels as a hex string between the table, the view link and
 * DeleteLicenseFile. Both paths that change files, delete and upload, invalidate LicenseMan's
 * cache after writing to the database, and the listing invalidates it before reading.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("License Files"), CanonicalUrl("/licenses/files"), SecuredTaskRequired(ProGetSecuredTask.Feeds_ManageSettings)]
internal sealed class ListLicenseFilesPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ListLicenseFilesPage>();
    }

    protected override void CreateChildControls()
    {
        LicenseMan.InvalidateCache();
        var licenses = DB.Licenses_GetAllLicenseData();

        var table = new AhTable(
            new AhTableHeaderRow(
                "License",
                "Hash",
                "Origin",
                ""
            )
        );

        // Files are grouped by license so each license's name is shown once beside all of its
        // files.
        foreach (var fileGroup in licenses.LicenseFiles.GroupBy(f => f.License_Id))
        {
            // First throws if a file refers to a license id that is absent from the loaded
            // licenses list.
            var license = licenses.Licenses.First(l => l.License_Id == fileGroup.Key);

            foreach (var file in fileGroup)
            {
                // The hex form of the hash serves as the displayed text and as the key passed to
                // both the view page and the delete action.
                var hexHash = new HexString(file.File_Hash_Bytes).ToString();
                var row = new AhTableRow(
                    new Element("code", new PopupHyperlink(ViewLicenseFilePage.BuildUrl(hexHash), hexHash) { WindowHeight = 600, WindowWidth = 800 }),
                    file.File_Description_Text,
                    new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteLicenseFile, hexHash))
                    {
                        ConfirmationMessage = "Are you sure you want to delete this license file?",
                        Visible = file.File_Description_Text != "Built-in",
                        UpdateOnClose = table
                    }
                );
                // Only the first file of a group gets the license cell, inserted at position 0
                // with rowspan equal to the group size: a license with 3 files yields one cell
                // spanning 3 rows, and the next 2 rows carry only hash, origin and button.
                if (file == fileGroup.First())
                {
                    row.Controls.Insert(0,
                        new AhTableCell(license.External_Id) { Attributes = { { "rowspan", fileGroup.Count().ToString() } } }
                    );
                }
                table.AddRow(row);
            }
        }

        this.MainContent.Add(
            new ProGetBanner(this.Title)
            {
                { "Reporting & Software Composition Analysis (SCA)", ListProjectsPage.BuildUrl() },
                { "License Usage", LicensesOverviewPage.BuildUrl() },
                { "License Types & Rules", ListLicenseTypesPage.BuildUrl() }
            },
            new ContentContainer(
                new TitledContainer(
                    title: new TitledContainerHeading("License Files", new A(ManuallyAddLicenseFilePage.BuildUrl(), "add license file").ToModalLink(true)),
                    content: table
                )
            )
        );
    }

    /// <summary>
    /// Called through Ajax from the delete button; the hex hash is parsed back into the raw bytes
    /// stored in the database, and the cache is cleared afterwards.
    /// </summary>
    [AjaxMethod]
    private static void DeleteLicenseFile(string fileHash)
    {
        DB.Licenses_DeleteLicenseFile(HexString.Parse(fileHash).ToByteArray());
        LicenseMan.InvalidateCache();
    }

    /// <summary>
    /// Modal form that attaches an uploaded file to a chosen license, after checking that the
    /// file's hash is not already stored.
    /// </summary>
    [PageTitle("Manually Add License File"), CanonicalUrl("/licenses/files/manually-add"), ModalPage, SecuredTaskRequired(ProGetSecuredTask.Feeds_ManageSettings)]
    public sealed class ManuallyAddLicenseFilePage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ManuallyAddLicenseFilePage>();
        }

        protected override void CreateChildControls()
        {
            // This data is loaded once per CreateChildControls call and feeds both the drop-down
            // and the duplicate check in the postback.
            var licenses = DB.Licenses_GetAllLicenseData();

            // Option text shows the external id and title; the value is the numeric License_Id,
            // parsed back with int.Parse at creation.
            var ddlLicenses = new Select2(
                licenses.Licenses.Select(l => new Option(l.External_Id + " (" + l.Title_Text + ")", l.License_Id.ToString()))
            );
            var ctlUpload = new AhFileUpload();
            var ctlError = new InfoBox()
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            this.MainContent.Add(
                InfoBox.Info("Licenses files are generally added to ProGet by browsing to a package with an unknown embedded license and clicking \"Identify License\". However, you can manually upload a file as well."),
                ctlError,
                new SlimFormField("License:", ddlLicenses),
                new SlimFormField((LiteralHtml)"File:", ctlUpload),
                new ActionButtonContainer(
                    new PostBackButtonLink("Add License File", () => {
                        // Both a license and a file are required; if either is missing, the error
                        // box is shown and nothing is stored.
                        if (ddlLicenses.SelectedValue == null || ctlUpload.UploadedFile == null)
                        {
                            ctlError.InnerText = "You must select a license and a file.";
                            ctlError.Visible = true;
                            return;
                        }

                        using var ms = new MemoryStream();
                        ctlUpload.UploadedFile.CopyTo(ms);
                        var fileBytes = ms.ToArray();
                        // CopyTo leaves the stream at its end, so it is rewound before hashing;
                        // otherwise hashing would start after the last byte. ToArray above copies
                        // the whole buffer regardless of position.
                        ms.Position = 0;
                        var fileHash = LicenseMan.CalculateLicenseFileHash(ms);

                        // Hashes are compared byte by byte against every loaded file; a match
                        // reports which license already owns the file instead of adding a
                        // duplicate.
                        var existingFile = licenses.LicenseFiles.FirstOrDefault(l => l.File_Hash_Bytes.SequenceEqual(fileHash));
                        if (existingFile != null)
                        {
                            ctlError.InnerText = "File is already associated with the " + licenses.Licenses.First(l => l.License_Id == existingFile.License_Id).External_Id + " License.";
                            ctlError.Visible = true;
                            return;
                        }

                        // Stores the raw bytes with the hash and an origin text naming the
                        // uploader; since that text is not "Built-in", the listing shows a delete
                        // button for it.
                        DB.Licenses_CreateLicenseFile(
                            licenseId: int.Parse(ddlLicenses.SelectedValue),
                            fileHash: fileHash,
                            descriptionText: "Manually uploaded by " + WebUserContext.UserInfo.DisplayName,
                            binaryInfo: fileBytes
                        );
                        LicenseMan.InvalidateCache();
                        CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
