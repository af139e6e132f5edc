/*
 * Builds a NuGet package from an uploaded assembly in a modal dialog and installs it into a feed.
 * All controls are created in CreateChildControls, and two postback handlers move the form through
 * two steps. Upload File reads the assembly's metadata and stores the compressed bytes in
 * ViewState. Add to Feed turns those bytes and the edited fields into a package file and installs
 * it into the feed named by FeedId. The assembly bytes pass between the two postbacks only through
 * ViewState["asmdata"], so Upload File must run first.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [PageTitle("Create New Package")]
    [ModalPage]
    [CanonicalUrl("/packages/add-package/create")]
    internal sealed class CreateNewPackagePage : ProGetPageBase
    {
        /// <summary>
        /// Bound from the query string under the same "FeedId" name that BuildUrl writes. The Add
        /// to Feed handler uses it to look up the target feed.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        public override Web.ClientResources.ResourceVersion TargetClientResourceVersion { get { return Web.ClientResources.PrivobexLibCR.Versions.jq171; } }

        /// <summary>
        /// For example, BuildUrl(5) gives this page's base URL with a FeedId argument of 5, which
        /// is how callers open the dialog for a given feed.
        /// </summary>
        public static string BuildUrl(int feedId)
        {
            return BuildBaseUrl<CreateNewPackagePage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            // Each error box starts hidden and is made visible by the handler that detects its
            // case, just before that handler returns.
            var ctlFileUploadError = new InfoBox
            {
                BoxType = InfoBox.InfoBoxTypes.Error,
                Controls =
                {
                    new P("There was an error uploading the file.")
                },
                Visible = false
            };
            var ctlFieldsRequiredError = new InfoBox
            {
                BoxType = InfoBox.InfoBoxTypes.Error,
                Controls =
                {
                    new P("The ID, Version, Tags, and Minimum .NET Version fields are required.")
                },
                Visible = false
            };
            // Shown for any failure in the Add to Feed try block, whether building, finding the
            // feed or installing.
            var ctlExtractFailedError = new InfoBox
            {
                BoxType = InfoBox.InfoBoxTypes.Error,
                Controls =
                {
                    new P("The NuGet package could not be created.")
                },
                Visible = false
            };

            // The text boxes are locals so the click lambdas can capture them. The same instances
            // are placed in the metadata field set and are filled and read by the handlers.
            var txtPackageId = new ValidatingTextBox();
            var txtPackageVersion = new ValidatingTextBox();
            var txtPackageTitle = new ValidatingTextBox();
            var txtPackageDescription = new ValidatingTextBox();
            var txtPackageAuthor = new ValidatingTextBox();
            var txtPackageTags = new ValidatingTextBox();
            var txtFrameworkVersion = new ValidatingTextBox();
            // Hidden until a file is uploaded, so the metadata fields only appear in the second
            // step.
            var ctlMetadataFieldSet = new StyledTwoColumnFormFieldSet()
            {
                Visible = false,
                Description = new FormFieldSetDescription
                {
                    Heading = "Package Metadata",
                    Text = @"This information will be embedded in the NuGet package."
                },
                FormFields =
                {
                    new StyledFormField
                    {
                        LabelText = "ID:",
                        Controls = { txtPackageId }
                    },
                    new StyledFormField
                    {
                        LabelText = "Version:",
                        Controls = { txtPackageVersion }
                    },
                    new StyledFormField
                    {
                        LabelText = "Title:",
                        Controls = { txtPackageTitle }
                    },
                    new StyledFormField
                    {
                        LabelText = "Description:",
                        Controls = { txtPackageDescription }
                    },
                    new StyledFormField
                    {
                        LabelText = "Author:",
                        Controls = { txtPackageAuthor }
                    },
                    new StyledFormField
                    {
                        LabelText = "Tags (space-separated):",
                        Controls = { txtPackageTags }
                    },
                    new StyledFormField
                    {
                        LabelText = "Minimum .NET Version:",
                        Controls = { txtFrameworkVersion }
                    }
                }
            };

            // Visible only in the first step. The upload handler hides it once it has captured the
            // file's bytes and name.
            var ctlStyledFileUpload = new StyledFileUpload();
            // Takes the place of the file picker after upload. It carries the file name into the
            // second postback, where that name is used for the file inside the package.
            var txtUploadedFileName = new ValidatingTextBox { Visible = false, ReadOnly = true };

            // Hidden at first. The upload handler swaps it with btnUploadFile, so only one step's
            // button is offered at a time.
            var btnAddToFeed = new PostBackButtonLink
            {
                InnerText = "Add to Feed",
                Visible = false
            };
            var btnUploadFile = new PostBackButtonLink
            {
                InnerText = "Upload File"
            };

            // First postback: reads metadata from the assembly, keeps its bytes across postbacks,
            // and swaps the form into the metadata-editing state.
            btnUploadFile.Click += (s, e) =>
            {
                // HasFile is false when no file was posted or the posted file is empty. In that
                // case nothing else changes and the form stays in the upload step.
                if (!ctlStyledFileUpload.HasFile) { ctlFileUploadError.Visible = true; return; }

                PackageCreationInfo existing = null;
                // Metadata extraction is best effort; any failure leaves the fields blank for
                // manual entry instead of stopping the upload.
                try
                {
                    // Reads from the raw uploaded bytes, not a saved file. If an exception is
                    // thrown, existing stays null.
                    existing = PackageCreationInfo.ReadFromAssembly(ctlStyledFileUpload.FileBytes);
                }
                catch { }

                ctlMetadataFieldSet.Visible = true;
                ctlStyledFileUpload.Visible = false;

                txtUploadedFileName.Text = ctlStyledFileUpload.FileName;
                txtUploadedFileName.Visible = true;
                btnUploadFile.Visible = false;
                btnAddToFeed.Visible = true;

                // The assembly is deflated before going into ViewState to shrink the page payload;
                // the inner using flushes the compressed data before ToArray reads it.
                var data = new MemoryStream();
                // leaveOpen is true so disposing the DeflateStream does not close the MemoryStream
                // that ToArray reads next.
                using (var ds = new DeflateStream(data, CompressionMode.Compress, true))
                    ds.Write(ctlStyledFileUpload.FileBytes, 0, ctlStyledFileUpload.FileBytes.Length);
                // Stored as a byte array, which the Add to Feed handler casts back before
                // inflating it.
                this.ViewState["asmdata"] = data.ToArray();

                // When extraction failed, the fields are left as they are, which on a fresh form
                // means blank for manual entry.
                if (existing != null)
                {
                    // Each field is copied one to one, so the user sees the extracted values and
                    // can edit them before adding.
                    txtPackageId.Text = existing.Identifier;
                    txtPackageVersion.Text = existing.Version;
                    txtPackageTitle.Text = existing.Title;
                    txtPackageDescription.Text = existing.Description;
                    txtPackageAuthor.Text = existing.Creator;
                    txtPackageTags.Text = existing.Keywords;
                    txtFrameworkVersion.Text = existing.FrameworkVersion;
                }
            };
            // Second postback: builds the package from the stored bytes and the edited fields,
            // installs it into the feed, then closes the dialog.
            btnAddToFeed.Click += (s, e) =>
            {
                // Only ID, Version and Tags are checked here, although the message also lists
                // Minimum .NET Version.
                if (string.IsNullOrWhiteSpace(txtPackageId.Text) || string.IsNullOrWhiteSpace(txtPackageVersion.Text) || string.IsNullOrWhiteSpace(txtPackageTags.Text))
                {
                    // Returns before any temp file is created, so failed validation leaves nothing
                    // to clean up. The stored bytes stay in ViewState for the next attempt.
                    ctlFieldsRequiredError.Visible = true;
                    return;
                }

                // GetTempFileName creates an empty file, so the outer finally always has a path to
                // delete, even when package creation fails.
                var temp = Path.GetTempFileName();
                // The inner catch turns any failure into the error box. The outer finally deletes
                // the temp file in every case, including after a successful install and closing
                // the dialog.
                try
                {
                    // If the upload step never ran, ViewState["asmdata"] is null, the MemoryStream
                    // constructor throws, and the catch below shows the creation error.
                    try
                    {
                        // Inflates the ViewState bytes back to the original assembly; the uploaded
                        // file name is reused as the file name inside the package.
                        SimplePackageBuilder.CreatePackage(
                            temp,
                            new DeflateStream(new MemoryStream((byte[])this.ViewState["asmdata"], false), CompressionMode.Decompress),
                            txtUploadedFileName.Text,
                            new PackageCreationInfo
                            {
                                Identifier = txtPackageId.Text,
                                Version = txtPackageVersion.Text,
                                Title = txtPackageTitle.Text,
                                Description = txtPackageDescription.Text,
                                Creator = txtPackageAuthor.Text,
                                Keywords = txtPackageTags.Text,
                                FrameworkVersion = txtFrameworkVersion.Text
                            }
                        );

                        // Runs only after the package file is fully written. First throws when no
                        // feed matches FeedId (for example 0 when the argument is absent), and
                        // that exception lands in the catch below.
                        var feed = StoredProcs.Feeds_GetFeed(this.FeedId).Execute().Feeds.First();
                        // Overwriting an existing package version is allowed only when the user
                        // holds the overwrite permission for this feed.
                        feed.InstallPackage(temp, WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_OverwritePackage, feed.Feed_Id));

                        // Reached only when building and installing both returned without an
                        // exception, so the dialog closes only on success.
                        this.CloseModalWindow();
                    }
                    catch
                    {
                        // A single message covers failures in building, feed lookup and
                        // installing, and the exception itself is discarded.
                        ctlExtractFailedError.Visible = true;
                        return;
                    }
                }
                finally
                {
                    // Deleting the temp file is best effort; a failure here must not hide the
                    // outcome of the install.
                    try { File.Delete(temp); }
                    catch { }
                }
            };

            // The error boxes are added above the form so a shown message appears at the top. The
            // action container holds both step buttons and a close link.
            this.MainContent.Add(
                ctlFileUploadError,
                ctlFieldsRequiredError,
                ctlExtractFailedError,
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledTwoColumnFormFieldSet()
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Select Assembly",
                                Text = @"The selected assembly file will be uploaded and analyzed to attempt to extract metadata."
                            },
                            FormFields = 
                            {
                                new StyledFormField
                                {
                                    // The file picker and the read-only file name share one field.
                                    // The handlers keep exactly one of the two visible.
                                    LabelText = "File on Disk:",
                                    Controls = { ctlStyledFileUpload, txtUploadedFileName }
                                }
                            }
                        },
                        ctlMetadataFieldSet
                    }
                },
                new ActionButtonContainer(
                    btnUploadFile,
                    btnAddToFeed,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
