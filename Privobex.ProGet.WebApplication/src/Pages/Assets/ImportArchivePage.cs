/*
 * Shows a modal that uploads a zip or gzipped tar archive and expands it into a subdirectory of an
 * asset feed. The Upload handler first checks that a file was chosen and shows an inline error if
 * not. It then picks the import method from the file name's extension and passes the target
 * directory, the uploaded file and the overwrite flag. The overwrite option is shown only to users
 * who may also edit assets in this feed.
 */
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.RenderingEngine;
using Privobex.Web.RenderingEngine.PathNodes;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/import-archive")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [PageTitle("Import Archive")]
    [SecuredTaskRequired(ProGetSecuredTask.AssetsCreate)]
    internal sealed class ImportArchivePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Path { get; set; }

        /// <summary>
        /// Exposes FeedId to IScopedByFeed as a nullable int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path) => HttpArgumentProvider.BuildUrl<ImportArchivePage>
        (
            Arg("FeedId", feedId),
            Arg("Path", path)
        );

        protected override void CreateChildControls()
        {
            // Path is optional, so the subdirectory field starts empty when the URL carries no
            // Path.
            var txtDirectory = new AhTextInput { Value = this.Path };
            var ctlUpload = new AhFileUpload();
            var chkOverwrite = new AhCheckboxInput { LabelText = "Overwrite files of the same name" };
            // This error box stays hidden until a postback with no file. The Upload handler then
            // sets Visible and returns, so the modal stays open showing the message.
            var ctlMissingFile = new InfoBox(InfoBoxType.Error, new P("Please upload a valid zip or tgz file.")) { Visible = false };
            var button = new PostBackButtonLink
            {
                InnerText = "Upload",
                ClickAsync = async () =>
                {
                    var fileName = ctlUpload.FileName;
                    // An empty file name is taken to mean that nothing was uploaded.
                    if (string.IsNullOrEmpty(fileName))
                    {
                        ctlMissingFile.Visible = true;
                        return;
                    }

                    using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                    {
                        // The extension checks ignore case, so "Site.ZIP" goes to ImportZipAsync.
                        // Both "bundle.tgz" and "bundle.tar.gz" go to ImportTgzAsync.
                        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            await feed.ImportZipAsync(txtDirectory.Value, ctlUpload.UploadedFile, chkOverwrite.Checked);
                        }
                        else if (fileName.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
                        {
                            await feed.ImportTgzAsync(txtDirectory.Value, ctlUpload.UploadedFile, chkOverwrite.Checked);
                        }
                    }
                    // The modal closes only after the awaited import call has returned.
                    this.CloseModalWindow(true);
                }
            };

            // The page itself needs AssetsCreate, but the overwrite option needs AssetsEdit on
            // this feed as well. Users without it never see the Options row.
            this.MainContent.Add(
                InfoBox.Info("Upload either a .zip or a .tgz file and ProGet will expand its contents into the specified asset directory."),
                ctlMissingFile,
                new SlimFormField("Subdirectory:", txtDirectory),
                new SlimFormField("File:", ctlUpload),
                new SlimFormField("Options:", chkOverwrite)
                {
                    Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssetsEdit, this.FeedId)
                },
                new ActionButtonContainer(
                    button,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
