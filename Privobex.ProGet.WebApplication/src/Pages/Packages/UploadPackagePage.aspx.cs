/*
 * Shows a modal form for uploading a NuGet package file and installing it into the feed named by
 * the FeedId query-string argument. CreateChildControls builds a hidden error box, a file picker
 * and an upload button, then adds them to the page. The button's click handler closes over those
 * same control instances, so it reads the posted file and toggles the error box on the controls
 * that are actually rendered. On a click, the handler checks for a file, loads the feed, installs
 * the package and closes the modal. It leaves the modal open and shows the error box when there is
 * no file or the package is rejected.
 */
using System.IO;
using System.Linq;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Packages;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    /// <summary>
    /// Viewing the page requires the add-package task for feeds, and the page renders as a modal
    /// window.
    /// </summary>
    [PageTitle(PageTitle)]
    [SecuredTaskRequired(SecuredTask.Feeds_AddPackage)]
    [ModalPage]
    [CanonicalUrl("/packages/add-package/upload")]
    internal sealed class UploadPackagePage : ProGetPageBase, IScopedByFeed
    {
        public const string PageTitle = "Upload from Disk";
        public const string PageSubTitle = "Upload a pre-packaged NuGet package (.nupkg) from disk.";

        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// The int converts implicitly to int?, so feed scoping always receives a value here, never
        /// null.
        /// </summary>
        int? IScopedByFeed.FeedId
        {
            get { return this.FeedId; }
        }

        public override Privobex.Web.ClientResources.ResourceVersion TargetClientResourceVersion
        {
            get { return Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171; }
        }
        /// <summary>
        /// The argument is named after the FeedId property, so the QueryStringArgument binding
        /// reads the same id back when the built URL is requested.
        /// </summary>
        public static string BuildUrl(int feedId) => BuildBaseUrl<UploadPackagePage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // The box starts hidden and is made visible only by the click handler's failure paths.
            var ctlFileUploadError = new InfoBox(InfoBox.InfoBoxTypes.Error, 
                    new Privobex.Web.Controls.SimpleHtml.P("The file you uploaded is not a valid NuGet package."),
                    new Privobex.Web.Controls.SimpleHtml.P("Please select a new file and try again."))
            {
                Visible = false
            };

            var ctlStyledFileUpload = new StyledFileUpload();

            var btnUpload = new PostBackButtonLink
            {
                InnerText = "Upload File",
            };
            // Success ends by closing the modal, and any handled failure returns early so the
            // modal stays open with the error visible.
            btnUpload.Click += (s, e) =>
            {
                // When no file is selected, the same error box is shown, and no feed lookup or
                // install is attempted.
                if (!ctlStyledFileUpload.HasFile)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // install the package to feed
                var feed = StoredProcs.Feeds_GetFeed(FeedId).Execute().Feeds.First();

                // Both handled exception types lead to the same error message, and any other
                // exception propagates out of the handler.
                try
                {
                    // The third argument is true only if the current user holds the
                    // overwrite-package task for this feed's id, so the install receives that
                    // permission along with the file.
                    NuGetFeed2.InstallPackage(feed, ctlStyledFileUpload.FileContent, WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_OverwritePackage, feed.Feed_Id));
                }
                catch (InvalidPackageException)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }
                catch (FileFormatException)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // This is reached only when InstallPackage returned without throwing.
                this.CloseModalWindow();
            };

            // Controls render in the order they are added: the error box above the form, and the
            // action buttons last.
            this.MainContent.Add(
                ctlFileUploadError,
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Select Package",
                                Text = "The selected package file will be uploaded and added to the local NuGet feed."
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    LabelText = "File on Disk:",
                                    Controls = { ctlStyledFileUpload }
                                }
                            }
                        }
                    }
                },
                new ActionButtonContainer(
                    btnUpload,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
