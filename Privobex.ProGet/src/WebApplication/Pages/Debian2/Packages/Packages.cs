/*
 * Three modal pages offer ways to add a package to a Debian feed. The chooser page links to a
 * browser upload page and to a page that prints a curl command, passing each the same feed id. The
 * upload page collects a distribution, a component and a file, then hands them to the feed's
 * AddPackageAsync. A failure keeps the modal open with an error box; success closes it and
 * refreshes the page beneath.
 */
using Privobex.ExecutionEngine;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Debian2.Packages;

[PageTitle("Add Debian Package")]
[CanonicalUrl("/debian2-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackage)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<AddDebianPackagePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // Both choices carry the current FeedId through their BuildUrl, so the next page opens
        // scoped to the same feed.
        this.MainContent.Add(
            new P($"Select how you'd like to add a package to the local repository."),
            new PickList
            (
                new PickListItem(UploadDebianPackagePage.BuildUrl(this.FeedId), "Upload Debian Package", "Uploads a Debian package using your browser."),
                new PickListItem
                (
                    PushViaCurlPage.BuildUrl(this.FeedId),
                    "Push via cURL (script or command line)",
                    ""
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

[PageTitle("Push Package Using cURL")]
[ModalPage]
[CanonicalUrl("/debian2-packages/push-curl")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackage)]
internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int? feedId = null)
    {
        return HttpArgumentProvider.BuildUrl<PushViaCurlPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        using var feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        // The command is the feed's ProGetBaseUrl followed by "upload/<distribution>/<component>",
        // matching the two values the upload page asks for; an unknown feed id has already given
        // 404.
        this.MainContent.Add(
            new InfoBox(new P($"To push or upload a package with curl, use the following command:")),
            new Element("code") { Class = "console", InnerText = "curl " + feed.ProGetBaseUrl + "upload/<distribution>/<component> --user <user>:<password> --upload-file <file-path>" },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

[PageTitle("Upload Debian Package")]
[CanonicalUrl("/debian2-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackage)]
[ModalPage(Width = 640, Height = 480)]
internal sealed class UploadDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<UploadDebianPackagePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // The error box stays hidden until the click handler fails. Its Pre is filled only for
        // exceptions, so a missing file shows the generic text with empty details.
        var ctlErrorDetails = new Pre();
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P("The file you uploaded is not a valid Debian package."),
            new P("Please select a new file and try again."),
            ctlErrorDetails)
        {
            Visible = false
        };

        // Component starts as "main" while distribution starts empty; both are required, capped at
        // 50 characters and trimmed before use.
        var txtComponent = new AhTextInput { Value = "main", Required = true, MaxLength = 50 };
        var txtDistro = new AhTextInput { Required = true, MaxLength = 50 };
        var ctlFile = new AhFileUpload();

        var ctlPushButton = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () => 
            {
                // With no file selected, the error box is shown and nothing is sent to the feed.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    // The feed is looked up again inside the handler; a null feed would throw at
                    // the call below and be reported through the catch like any other failure.
                    using var feed = Debian2Feed.GetDebianFeed(this.FeedId);

                    // The request's cancellation token is passed so that an aborted request can
                    // stop the add.
                    await feed!.AddPackageAsync(
                        ctlFile.UploadedFile,
                        InstallPackageOptions.Default,
                        new PackageInstallMetadata
                        {
                            DebianComponent = txtComponent.Value.Trim(),
                            DebianDistribution = txtDistro.Value.Trim()
                        },
                        this.Context.CancellationToken
                    );
                }
                catch (Exception ex)
                {
                    // Only the exception message is shown, and the modal stays open so another
                    // file can be picked.
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only when the add completed; it closes the modal and refreshes the page
                // that opened it.
                this.CloseModalWindow(refreshParent: true);
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Distro:", txtDistro),
            new SlimFormField("Component:", txtComponent),
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(ctlPushButton, new CloseModalButtonLink())
        );
    }
}
