/*
 * Lets a user upload a zip or gzipped tar archive and expand it into a directory of an asset feed.
 * The Subdirectory field starts at the Path query value. The upload handler picks the import
 * method from the extension of the uploaded file's name. A missing file or any other extension
 * shows the hidden error box and keeps the modal open, while a successful import closes it. The
 * overwrite option is shown only to users who may also edit assets in the feed.
 */
using System;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
[PageTitle("Import Archive")]
[CanonicalUrl("/asset-properties/import-archive")]
[SecuredTaskRequired(ProGetSecuredTask.AssetUpload)]
internal sealed class ImportArchivePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Path { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string path) => BuildUrl<ImportArchivePage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

    protected override void CreateChildControls()
    {
        var txtDirectory = new AhTextInput { Value = this.Path };
        var ctlUpload = new AhFileUpload();
        var chkOverwrite = new AhCheckboxInput { LabelText = "Overwrite files of the same name" };
        // Hidden until the upload handler finds no file name or an unsupported extension; it is
        // then shown on the re-rendered form.
        var ctlMissingFile = new InfoBox(InfoBoxType.Error, new P("Please upload a valid zip or tgz file.")) { Visible = false };
        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload",
            ClickAsync = async () =>
            {
                var name = ctlUpload.FileName;

                if (string.IsNullOrEmpty(name))
                {
                    ctlMissingFile.Visible = true;
                    return;
                }
                else
                {
                    using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                    {
                        // Extensions are compared ignoring case, so "site.ZIP" goes to the zip
                        // import and "site.TAR.GZ" to the tgz import, while "site.tar" falls
                        // through to the error branch.
                        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                            await feed.ImportZipAsync(txtDirectory.Value, ctlUpload.UploadedFile, chkOverwrite.Checked);
                        else if (name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
                            await feed.ImportTgzAsync(txtDirectory.Value, ctlUpload.UploadedFile, chkOverwrite.Checked);
                        else
                        {
                            ctlMissingFile.Visible = true;
                            return;
                        }
                    }

                    this.CloseModalWindow(true);
                }
            }
        };


        this.MainContent.AhControls().Add(
            InfoBox.Info("Upload either a .zip or a .tgz file and ProGet will expand its contents into the specified asset directory."),
            ctlMissingFile,
            new SlimFormField("Subdirectory:", txtDirectory),
            new SlimFormField("File:", ctlUpload),
            new SlimFormField("Options:", chkOverwrite)
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssetEdit, this.FeedId)
            },
            new ActionButtonContainer(
                btnUpload,
                new CloseModalButtonLink()
            )
        );
    }
}
