/*
 * Saves an uploaded extension file into the configured extensions folder and reloads extensions
 * without restarting the service. The file keeps its uploaded name, replacing any existing file of
 * that name, and the modal closes with a true result once reload finishes.
 */
using System;
using Privobex.IO;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageBuiltInFeed)]
[CanonicalUrl("/administration/security/extensions/upload")]
[PageTitle("Upload Custom Extension")]
internal sealed class UploadExtensionPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UploadExtensionPage>();

    protected override void CreateChildControls()
    {
        var ctlUpload = new AhFileUpload();

        var btnUpload = new PostBackButtonLink()
        {
            InnerText = "Upload",
            ClickAsync = async () =>
            {
                // GetFileName keeps only the last path segment of the client-supplied name, so the
                // file lands directly in the extensions folder.
                var outputFileName = PathEx.Combine(ProGetConfig.Extensions.ExtensionsPath, PathEx.GetFileName(ctlUpload.FileName)!);
                if (FileEx.Exists(outputFileName))
                    FileEx.Delete(outputFileName);

                using (var outputStream = new System.IO.FileStream(outputFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.Asynchronous | System.IO.FileOptions.SequentialScan))
                {
                    await ctlUpload.UploadedFile.CopyToAsync(outputStream).ConfigureAwait(false);
                }

                // Reload runs only after the using block has closed the stream, so the new file is
                // complete on disk.
                ExtensionsManager.Reload();

                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            new SlimFormField("Extension File:", ctlUpload),
            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }
}
