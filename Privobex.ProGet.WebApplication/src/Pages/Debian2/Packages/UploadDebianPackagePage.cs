/*
 * Shows a modal form for uploading one Debian package file into a feed under a chosen distribution
 * and component. The Upload File button runs uploadFile on postback, which passes the file and the
 * trimmed form values to the feed. Any failure reveals the hidden error box with the exception
 * message; success closes the modal and refreshes the parent page.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Debian2.Packages;

[PageTitle("Upload Debian Package")]
[ModalPage(Width = 640, Height = 480)]
[CanonicalUrl("/debian2-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.DeployPackages)]
internal sealed class UploadDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<UploadDebianPackagePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // This receives the exception text when an upload fails. It stays empty when no file was
        // chosen, so the box then shows only its fixed messages.
        var ctlErrorDetails = new Pre();
        var ctlFileUploadError = new InfoBox(InfoBoxType.Error,
            new P("The file you uploaded is not a valid Debian package."),
            new P("Please select a new file and try again."),
            ctlErrorDetails
        )
        {
            Visible = false
        };

        // The component starts as main, while the distribution has no default and must be typed
        // in.
        var txtComponent = new AhTextInput { Value = "main", Required = true, MaxLength = 50, };
        var txtDistro = new AhTextInput { Required = true, MaxLength = 50, };
        var ctlFile = new AhFileUpload();

        async Task uploadFile()
        {
            // With no file there is nothing to add, so the error box is shown and the feed is
            // never loaded.
            if (ctlFile.UploadedFile is null)
            {
                ctlFileUploadError.Visible = true;
                return;
            }

            try
            {
                using var feed = Debian2Feed.GetDebianFeed(this.FeedId);
                // Both form values are trimmed, so surrounding whitespace does not become part of
                // the distribution or component name.
                await feed.AddPackageAsync(
                    ctlFile.UploadedFile,
                    installOptions: 0,
                    context: new PackageInstallContext 
                    { 
                        Component = txtComponent.Value.Trim(),
                        Distribution = txtDistro.Value.Trim(),
                    },
                    cancellationToken: this.Context.CancellationToken
                );
            }
            catch (Exception ex)
            {
                ctlErrorDetails.InnerText = ex.Message;
                ctlFileUploadError.Visible = true;
                return;
            }

            this.CloseModalWindow(refreshParent: true);
        }

        var uploadButton = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = uploadFile
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Distro:", txtDistro),
            new SlimFormField("Component:", txtComponent),
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(
                uploadButton,
                new CloseModalButtonLink()
            )
        );
    }
}
