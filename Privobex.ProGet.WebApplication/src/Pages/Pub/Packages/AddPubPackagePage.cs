/*
 * Three modal pages for adding a Dart/Flutter package to a pub feed, each bound to a feed by its
 * FeedId query-string argument. The chooser page links to the other two and passes the same feed
 * id into their URLs. One shows the pub command-line steps, built from the feed's base URL. The
 * other takes a file uploaded in the browser and hands it to the feed. It closes the modal on
 * success, or shows a warning with the error message on failure.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Pub.Packages;

[PageFree.PageTitle("Add Dart/Flutter Package")]
[PageFree.CanonicalUrl("/pub-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.AutoPackageFeed)]
[PageFree.ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddPubPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Exposes the required int id through the interface's nullable member.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgs.HttpArgumentProvider.BuildUrl<AddPubPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        AhControls.Add(
            this.MainContent,

            new P("Select how you'd like to add a package to the local repository."),

            new PickList(
                new PickListItem(UploadPubPackagePage.BuildUrl(this.FeedId), "Upload Package", "Uploads a Dart/Flutter package using your browser."),
                new PickListItem(PushPackageViaPubPage.BuildUrl(this.FeedId), "Upload Using Pub", "Uploads a package to ProGet using the pub publish command.")
            ),

            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

[PageFree.ModalPage(Width = 640, Height = 480)]
[PageFree.PageTitle("Publish Package using npm")]
[PageFree.CanonicalUrl("/pub-packages/add-package/publish")]
[SecuredTaskRequired(ProGetSecuredTask.AutoPackageFeed)]
internal sealed class PushPackageViaPubPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgs.HttpArgumentProvider.BuildUrl<PushPackageViaPubPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // A missing feed becomes a 404 here rather than a null reference further down. The using
        // disposes the feed once the controls are built.
        using var feed = Feeds.Pub.PubFeed.GetPubFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        AhControls.Add(
            this.MainContent,

            new P("To publish with pub, add the following line to your pubspec.yaml file:"),

            new ConsoleCode("publish_to: " + feed.ProGetBaseUrl),

            new P("Then run:"),

            new ConsoleCode("dart pub publish"),

            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

[PageFree.ModalPage(Width = 640, Height = 480)]
[PageFree.PageTitle("Upload Dart/Flutter Package")]
[PageFree.CanonicalUrl("/pub-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AutoPackageFeed)]
internal sealed class UploadPubPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgs.HttpArgumentProvider.BuildUrl<UploadPubPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var ctlErrorDetails = new SimpleHtml.Pre();

        // Hidden until an upload is missing or rejected. The same box serves both cases, and the
        // details block stays empty when no file was chosen.
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Warning,
            new P("The file you uploaded is not a valid pub package."),
            new P("Please select a new file and try again."),
            ctlErrorDetails
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var buttonUploadFile = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // Without a file, the warning is shown and the modal stays open.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }
                try
                {
                    // The feed is looked up again on each click rather than held from page setup,
                    // and it is disposed after the upload.
                    using var feed = Feeds.Pub.PubFeed.GetPubFeed(this.FeedId);

                    // The request's cancellation token is passed so that an aborted request can
                    // stop the upload.
                    await feed.AddPackageAsync(
                        ctlFile.UploadedFile,
                        InstallPackageOptions.None,
                        feedCancellationToken: Context.CancellationToken
                    );
                }
                catch (Exception ex)
                {
                    // Any exception from the lookup or the upload becomes the warning text.
                    // Returning here keeps the modal open so another file can be picked.
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                this.CloseModalWindow(true);
            }
        };

        AhControls.Add(
            this.MainContent,

            ctlFileUploadError,
            new SlimFormField("Package file:", ctlFile),

            new ActionButtonContainer(
                buttonUploadFile,
                new CloseModalButtonLink()
            )
        );
    }
}
