/*
 * Lets a user upload a .nupkg file from the browser and adds it to the feed named in the query
 * string. Two error boxes start out hidden. One is for an empty or unparseable package, and the
 * other shows the message of any other exception. The Upload postback checks the file, opens the
 * feed, picks install options from the user's permissions and awaits AddPackageAsync. It closes
 * the modal with a parent refresh only when no exception was thrown. Every failure path returns
 * early and leaves the modal open with the matching box shown.
 */
using Privobex.ExecutionEngine;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages;

[ModalPage]
[PageTitle(PageTitle)]
[CanonicalUrl("/packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.PushPackages)]
internal sealed class UploadPackagePage : ProGetSimplePage, IScopedByFeed
{
    public const string PageTitle = "Upload from Disk";
    public const string PageSubTitle = "Upload a pre-packaged NuGet package (.nupkg) from disk.";

    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPackagePage>(SimplePageBase.Arg(nameof(FeedId), feedId));
    
    protected override void CreateChildControls()
    {
        var ctlFileUploadError = new InfoBox(InfoBoxType.Error,
            new P("The file you uploaded is not a valid NuGet package."),
            new P("Please select a new file and try again.")
        ) { Visible = false };

        // This box has no text of its own. The handler adds the caught exception's message to it
        // before making it visible.
        var ctlOtherFileUploadError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var ctlFile = new AhFileUpload();

        this.MainContent.Add(
            ctlFileUploadError,
            ctlOtherFileUploadError,
            new SlimFormField("Package file to upload:", ctlFile),
            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Upload",
                    ClickAsync = async () =>
                    {
                        // A missing file and a zero-length file both get the invalid-package
                        // message, and no feed is opened for either.
                        if (ctlFile.UploadedFile == null || ctlFile.UploadedFile.Length == 0)
                            ctlFileUploadError.Visible = true;
                        else
                        {
                            using (var feed = NuGetFeed.GetNuGetFeed(this.FeedId))
                            {
                                try
                                {
                                    // CreateOnly is the baseline. Only users authorized for
                                    // AdvancedPackageInstallation on this feed get Default
                                    // options.
                                    var options = InstallPackageOptions.CreateOnly;
                                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AdvancedPackageInstallation, this.FeedId))
                                        options = InstallPackageOptions.Default;

                                    await feed.AddPackageAsync(ctlFile.UploadedFile, options);
                                }
                                catch (InvalidPackageException)
                                {
                                    // Parse failures reported as either InvalidPackageException or
                                    // FormatException share the invalid-package message.
                                    ctlFileUploadError.Visible = true;
                                    return;
                                }
                                catch (FormatException)
                                {
                                    ctlFileUploadError.Visible = true;
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    ctlOtherFileUploadError.Controls.Add(new P(ex.Message));
                                    ctlOtherFileUploadError.Visible = true;
                                    // The error is logged with the feed as its context, as well as
                                    // being shown to the user.
                                    LogSink.LogError(feed, ex);
                                    return;
                                }

                                this.CloseModalWindow(refreshParent: true);
                            }
                        }
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
