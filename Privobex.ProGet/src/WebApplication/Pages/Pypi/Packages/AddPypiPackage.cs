/*
 * Four feed-scoped modal pages for adding a Python package: a chooser linking to the other three,
 * instruction pages for twine and pgutil, and a browser upload form. FeedId is bound from the
 * query string on each page and forwarded through the target pages' BuildUrl methods. The
 * instruction pages load the feed only to put its base URL or name into a command ready to copy.
 * The upload form sends the file to the feed with install options chosen from the user's rights,
 * then either closes the modal or shows the error in place.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Pypi.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Pypi.Packages;

[PageTitle("Add Package")]
[CanonicalUrl("/pypi-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackagesToAnyFeed)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddPypiPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Explicit implementation, so the interface sees the feed id as int? while the page keeps the
    /// non-null int bound from the query string.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddPypiPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Every option carries this page's FeedId, so the page it opens works on the same feed.
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    UploadPypiPackagePage.BuildUrl(this.FeedId),
                    "Upload PyPI Package",
                    "Uploads a package file using your browser."
                ),
                new PickListItem(
                    PushWithPgutilPage.BuildUrl(this.FeedId),
                    "Publish with pgutil (command line)",
                    "Upload a package using pgutil."
                ),
                new PickListItem(
                    PushViaTwinePage.BuildUrl(this.FeedId),
                    "Publish with twine (command line)",
                    "Upload a package to ProGet using twine, just like uploading to pypi.org."
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}


[PageTitle("Publish with twine")]
[CanonicalUrl("/pypi-packages/add-package/push")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackagesToAnyFeed)]
[ModalPage]
internal sealed class PushViaTwinePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaTwinePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed is needed only for its name and base URL, and the using disposes it when the
        // method returns.
        using var feed = PypiFeed.GetPypiFeed(this.FeedId);

        this.MainContent.Add(
            new InfoBox(
                new P($"To publish to the {feed.FeedName} feed with twine, use the following command:")
            ),
            new ConsoleCode("twine upload --repository-url " + feed.ProGetBaseUrl + "legacy <dist>"),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

[PageTitle("Publish with pgutil")]
[CanonicalUrl("/pypi-packages/add-package/pgutil")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackagesToAnyFeed)]
[ModalPage]
internal sealed class PushWithPgutilPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushWithPgutilPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Loaded only to read the feed name into the command and disposed when the method returns.
        using var feed = PypiFeed.GetPypiFeed(this.FeedId);

        this.MainContent.Add(
            new InfoBox(
                new P("To publish your Python package to your ProGet PyPI feed, you can use ", PrivobexDocsLink.pgutil("pgutil"), " with the following command:")
            ),
            new Element("code")
            {
                Class = "console",
                InnerText = $"pgutil packages upload --feed={feed.FeedName} --input-file=«path-to-package»"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

[PageTitle("Upload from browser")]
[CanonicalUrl("/pypi-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackagesToAnyFeed)]
[ModalPage]
internal sealed class UploadPypiPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPypiPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Holds the reason shown inside the error box; exception text is HTML-encoded before it is
        // placed here, while the fixed missing-file message is set as is.
        LiteralHtml error = new("");

        var ctlFileUploadError = new InfoBox(InfoBoxType.Error,
            new P("The file you uploaded is not a valid PyPI package: ", error),
            new P("Please select a new file and try again.")
        ) { Visible = false };

        var ctlFile = new AhFileUpload();

        var btnUploadFile = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // With no file posted, show the error with a fixed reason and leave the feed
                // untouched.
                if ( ctlFile.UploadedFile == null )
                {
                    ctlFileUploadError.Visible = true;
                    error.Text = "File bytes weren't uploaded";
                    return;
                }

                try
                {
                    // Loading the feed and adding the package both sit inside the try, so a
                    // failure in either one ends up in the error box.
                    using var feed = PypiFeed.GetPypiFeed(this.FeedId);
                    // Whether an existing version may be replaced depends on whether the user may manage
                    // packages in this feed. Only the bare file name is kept from the
                    // client-supplied path.
                    await feed.AddPackageAsync(
                        ctlFile.UploadedFile,
                        WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackagesInAnyFeed, feedId: this.FeedId) ? 0 : InstallPackageOptions.CreateOnly,
                        new PackageInstallMetadata
                        {
                            FileName = Privobex.IO.PathEx.GetFileName( ctlFile.FileName )
                        },
                        this.Context.CancellationToken
                    );
                }
                catch ( Exception ex )
                {
                    ctlFileUploadError.Visible = true;
                    // Encoding makes characters such as < in the message show as text rather than
                    // markup.
                    error.Text = System.Net.WebUtility.HtmlEncode(ex.Message);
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
