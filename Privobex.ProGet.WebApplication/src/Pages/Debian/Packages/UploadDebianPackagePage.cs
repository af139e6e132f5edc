/*
 * Modal form that uploads a .deb file from the browser into a feed under a component, which
 * defaults to "main". The click handler checks that a file was received, installs it through a
 * feed opened just for that click, and closes the modal. Failures show one shared error box, with
 * the full exception text when there is one.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Packages;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Upload Debian Package")]
[CanonicalUrl("/debian-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class UploadDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadDebianPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var ctlErrorDetails = new Pre();
        var ctlFileUploadError = new InfoBox(InfoBoxType.Error,
            new P("The file you uploaded is not a valid Debian package."),
            new P("Please select a new file and try again."),
            ctlErrorDetails
        ) { Visible = false };

        var txtComponent = new AhTextInput { Value = "main" };

        var ctlFile = new AhFileUpload();

        var ctlSubmitButton = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // With no file, the same error box is shown with empty details.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    // The feed is opened per click and disposed right after the install.
                    using (var feed = DebianFeed.GetDebianFeed(this.FeedId)!)
                    {
                        await feed.InstallPackageAsync(
                            txtComponent.Value,
                            ctlFile.UploadedFile,
                            WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage, this.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly
                        );
                    }
                }
                catch (Exception ex)
                {
                    // ToString includes the exception type, message and stack trace, all shown in
                    // the preformatted block.
                    ctlErrorDetails.InnerText = ex.ToString();
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Only reached when the install completed without throwing.
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Component:", txtComponent),
            new SlimFormField("File on disk:", ctlFile),
            new ActionButtonContainer(
                ctlSubmitButton,
                new CloseModalButtonLink()
            )
        );
    }
}
