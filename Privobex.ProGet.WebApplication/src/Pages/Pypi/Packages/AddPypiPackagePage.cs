/*
 * Four modal pages for putting a Python package into one PyPI feed, all identified by a FeedId
 * query-string argument and all requiring the AutoPackageFeed task. The chooser page loads no
 * feed; it only builds links from its FeedId to the other three pages, so the chosen method opens
 * for the same feed. The twine and pgutil pages open the feed just long enough to read its name or
 * base URL into a command line for the user to copy. The upload page adds a browser-submitted file
 * to the feed on postback, and reports a missing file or any failure in a warning box that starts
 * hidden.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Pypi.Packages;

/// <summary>
/// Entry modal reached through BuildUrl; the query-string FeedId is also exposed through
/// IScopedByFeed as a nullable value, which is how each page here reports the feed it works on.
/// </summary>
[PageFree.PageTitle("Add Package")]
[PageFree.CanonicalUrl("/pypi-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.AutoPackageFeed)]
[PageFree.ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddPypiPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The feed id is required here, so every link to the chooser names a feed.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgs.HttpArgumentProvider.BuildUrl<AddPypiPackagePage>(Arg("FeedId", feedId));

    /// <summary>
    /// Offers three ways to add a package, each opening its own modal for the same feed.
    /// </summary>
    protected override void CreateChildControls()
    {
        // Because this page never loads the feed, a FeedId that does not match a PyPI feed is only
        // noticed once one of the three target modals opens it.
        AhControls.Add(
            this.MainContent,

            new P("Select how you'd like to add a package to the local repository."),

            new PickList(
                new PickListItem(UploadPypiPackagePage.BuildUrl(this.FeedId), "Upload PyPI Package", "Uploads a package file using your browser."),
                new PickListItem(PushWithPgutilPage.BuildUrl(this.FeedId), "Publish with pgutil (command line)", "Upload a package using pgutil."),
                new PickListItem(PushViaTwinePage.BuildUrl(this.FeedId), "Publish with twine (command line)", "Upload a package to ProGet using twine, just like uploading to pypi.org.")
            ),

            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}


[PageFree.ModalPage]
[PageFree.PageTitle("Publish with twine")]
[PageFree.CanonicalUrl("/pypi-packages/add-package/push")]
[SecuredTaskRequired(ProGetSecuredTask.AutoPackageFeed)]
internal sealed class PushViaTwinePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Unlike the chooser and upload pages, feedId is optional here and is passed to Arg even when
    /// null.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgs.HttpArgumentProvider.BuildUrl<PushViaTwinePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed when rendering finishes, so its name and base URL are read before
        // then.
        using var feed = PypiFeed.GetPypiFeed(this.FeedId);

        AhControls.Add(
            this.MainContent,

            new InfoBox(
                InfoBoxType.Info,
                new P($"To publish to the {feed.FeedName} feed with twine, use the following command:")
            ),

            new ConsoleCode("twine upload --repository-url " + feed.ProGetBaseUrl + "legacy <dist>"),

            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

[PageFree.ModalPage]
[PageFree.PageTitle("Publish with pgutil")]
[PageFree.CanonicalUrl("/pypi-packages/add-package/pgutil")]
[SecuredTaskRequired(ProGetSecuredTask.AutoPackageFeed)]
internal sealed class PushWithPgutilPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int? feedId = null) => HttpArgs.HttpArgumentProvider.BuildUrl<PushWithPgutilPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The feed is looked up only to show its name in the command line.
        using var feed = PypiFeed.GetPypiFeed(this.FeedId);

        AhControls.Add(
            this.MainContent,

            new InfoBox(
                InfoBoxType.Info,
                new P("To publish your Python package to your ProGet PyPI feed, you can use ", PrivobexDocsLink.pgutil("pgutil"), " with the following command:")
            ),

            new Element("code")
            {
                Class = "console",
                InnerText = "pgutil packages upload --feed=" + feed.FeedName + " --input-file=«path-to-package»"
            },
                
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

[PageFree.ModalPage]
[PageFree.PageTitle("Upload from browser")]
[PageFree.CanonicalUrl("/pypi-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AutoPackageFeed)]
internal sealed class UploadPypiPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgs.HttpArgumentProvider.BuildUrl<UploadPypiPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The same LiteralHtml instance sits inside the warning box, so setting its Text later
        // changes the message shown there.
        LiteralHtml error = "";

        // Both failure paths in the click handler make this box visible; until then the page shows
        // only the file field and buttons.
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Warning,
            new P("The file you uploaded is not a valid PyPI package: ", error),
            new P("Please select a new file and try again.")
        )
        {
            Visible = false
        };

        // UploadedFile stays null when the form is posted without a file, which the click handler
        // checks first.
        var ctlFile = new AhFileUpload();

        var buttonUploadFile = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // An empty submission shows the warning without ever loading the feed.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    error.Text = "File bytes weren't uploaded";
                    return;
                }
                try
                {
                    // The feed is opened fresh on each click and disposed when the try block ends,
                    // including when AddPackageAsync throws.
                    using var feed = PypiFeed.GetPypiFeed(this.FeedId);

                    // Users allowed to approve packages on this feed publish directly; everyone
                    // else's upload is marked for review.
                    await feed.AddPackageAsync(
                        ctlFile.UploadedFile,
                        WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ApprovePackages, this.FeedId)
                            ? InstallPackageOptions.None
                            : InstallPackageOptions.Review,
                        new PackageInstallContext
                        {
                            FileName = Privobex.IO.PathEx.GetFileName(ctlFile.FileName)
                        },
                        feedCancellationToken: Context.CancellationToken
                    );
                }
                catch (Exception ex)
                {
                    ctlFileUploadError.Visible = true;
                    // Any failure while loading the feed or adding the package is shown to the
                    // user as the exception message, and the modal stays open.
                    error.Text = System.Net.WebUtility.HtmlEncode(ex.Message);
                    return;
                }
                
                // Reached only after a successful add.
                this.CloseModalWindow(true);
            }
        };

        // The warning box comes first, so a failure message appears above the file field when the
        // page is redrawn.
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
