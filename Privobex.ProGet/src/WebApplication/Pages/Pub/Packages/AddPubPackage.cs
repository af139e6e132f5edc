/*
 * Three feed-scoped modal pages for adding a Dart/Flutter package: a chooser, a page of pub
 * command instructions, and a browser upload form. Each page reads FeedId from the query string
 * and passes it on through the other pages' BuildUrl methods, so the feed picked on the chooser
 * carries into whichever page the user opens. All three require the upload-packages task and
 * expose FeedId to IScopedByFeed as a nullable value. The upload form adds the file to the feed
 * and closes the modal on success, or shows an error box and stays open on failure.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Pub.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Pub.Packages;

[PageTitle("Add Dart/Flutter Package")]
[CanonicalUrl("/pub-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackagesToAnyFeed)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddPubPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Explicit implementation, so the interface sees the feed id as int? while the page keeps the
    /// non-null int bound from the query string.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The URL carries the feed id as the FeedId argument, which the QueryStringArgument property
    /// above binds when the page loads.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddPubPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Each pick list item links to a sibling page built with this page's FeedId, so the choice
        // stays on the same feed.
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    UploadPubPackagePage.BuildUrl(this.FeedId),
                    "Upload Package",
                    "Uploads a Dart/Flutter package using your browser."
                ),
                new PickListItem(
                    PushPackageViaPubPage.BuildUrl(this.FeedId),
                    "Upload Using Pub",
                    "Uploads a package to ProGet using the pub publish command."
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}


[ModalPage(Height = 480, Width = 640)]
[PageTitle("Publish Package using pub")]
[CanonicalUrl("/pub-packages/add-package/publish")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackagesToAnyFeed)]
internal sealed class PushPackageViaPubPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PushPackageViaPubPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // A missing feed ends the request with a 404 before any content is built, and the using
        // disposes the feed when the method returns.
        using var feed = PubFeed.GetPubFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        this.MainContent.Add(
            new P("To publish with pub, add the following line to your pubspec.yaml file:"),
            new ConsoleCode("publish_to: " + feed.ProGetBaseUrl),
            new P("Then run:"),
            new ConsoleCode("dart pub publish"),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

[ModalPage(Height = 480, Width = 640)]
[PageTitle("Upload Dart/Flutter Package")]
[CanonicalUrl("/pub-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackagesToAnyFeed)]
internal sealed class UploadPubPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPubPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Holds the exception message and sits inside the error box, so it only shows when that
        // box is made visible.
        var ctlErrorDetails = new Pre();

        var ctlFileUploadError = new InfoBox(InfoBoxType.Error,
            new P("The file you uploaded is not a valid pub package."),
            new P("Please select a new file and try again."),
            ctlErrorDetails
        ) { Visible = false };

        var ctlFile = new AhFileUpload();

        var btnUploadFile = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // With no file selected, reveal the error box and stop without loading or touching
                // the feed.
                if ( ctlFile.UploadedFile == null )
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    // Loading the feed and adding the package both sit inside the try, so a
                    // failure in either step, such as an invalid archive, is shown in the error
                    // box instead of propagating.
                    using var feed = PubFeed.GetPubFeed(this.FeedId);
                    await feed.AddPackageAsync(
                        ctlFile.UploadedFile,
                        InstallPackageOptions.Default,
                        cancellationToken: this.Context.CancellationToken
                    );
                }
                catch ( Exception ex )
                {
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only after the package was added without an exception.
                this.CloseModalWindow();
            }
        };

        // The error box goes first, so when revealed it appears above the file field.
        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField(
                "Package file:",
                ctlFile
            ),
            new ActionButtonContainer(
                btnUploadFile,
                new CloseModalButtonLink()
            )
        );
    }
}
