/*
 * Lets a user upload a gem file through the browser into one RubyGems feed. The click handler
 * checks that a file arrived, picks the install option from the user's rights, and adds the file
 * to the feed. A missing file or a rejected package reveals the hidden error box and keeps the
 * modal open, while success closes it.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Pages.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;

[ModalPage]
[PageTitle("Upload Package")]
[CanonicalUrl("/gems/add-gem/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class UploadGemPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadGemPage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        // Hidden until the handler finds a missing or invalid file. Unlike the RPM upload page,
        // its text is fixed and carries no exception detail.
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P("The file you uploaded is not a valid Gem."),
            new P("Please select a new file and try again.")
        )
        {
            Visible = false
        };
        var ctlFile = new AhFileUpload();

        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload",
            ClickAsync = async () =>
            {
                // When no file was posted, the handler shows the error box and stops.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Users who can manage tier-one packages may overwrite an existing version;
                // everyone else's uploads fail when the version exists.
                var opts = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedTier1Packages, this.FeedId)
                    ? InstallPackageOptions.Overwrite
                    : InstallPackageOptions.CreateOnly;

                // Only InvalidPackageException and FormatException are treated as a bad file; any
                // other exception is not caught by this handler.
                try
                {
                    // The feed is disposed as soon as the add finishes or throws.
                    using (var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId))
                    {
                        await feed.AddPackageAsync(ctlFile.UploadedFile, opts);
                    }
                }
                catch (InvalidPackageException)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }
                catch (FormatException)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // This line is reached only after the add completes without an exception.
                this.CloseModalWindow(true);
            },
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Gem to upload:", ctlFile),
            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }
}
