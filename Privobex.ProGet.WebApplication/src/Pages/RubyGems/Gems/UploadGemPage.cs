/*
 * Adds a gem file uploaded through the browser to a RubyGems feed. Clicking Upload first checks
 * that a file was given, then decides from the user's rights on this feed whether the package
 * needs approval, and hands the file to the feed. A missing or rejected file shows the error box
 * and keeps the modal open; a successful add closes the modal.
 */
using System;
using System.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems
{
    [PageTitle("Upload Package")]
    [CanonicalUrl("/gems/add-gem/upload")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackageAdd)]
    [ModalPage]
    internal sealed class UploadGemPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        protected override void CreateChildControls()
        {
            // Hidden until the upload is missing or rejected; the same message covers both cases.
            var ctlFileUploadError = new InfoBox(
                InfoBoxType.Error,
                new P("The file you uploaded is not a valid Gem."),
                new P("Please select a new file and try again.")
            )
            {
                Visible = false
            };

            var ctlFile = new AhFileUpload();
            var b = new PostBackButtonLink
            {
                InnerText = "Upload",
                ClickAsync = async () =>
                {
                    // Clicking with no file chosen shows the invalid-gem message and does not
                    // attempt an add.
                    if (ctlFile.UploadedFile == null)
                    {
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    // Users who may manage packages on this feed add the gem directly; an upload
                    // by anyone else is added with RequireApproval.
                    var options = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPackageManage, this.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.RequireApproval;

                    try
                    {
                        // Only InvalidPackageException and FileFormatException are turned into the
                        // error message; any other exception from getting the feed or adding the
                        // package is not caught here.
                        using var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId);

                        await feed.AddPackageAsync(ctlFile.UploadedFile, options);
                    }
                    catch (InvalidPackageException)
                    {
                        ctlFileUploadError.Visible = true;
                        return;
                    }
                    catch (FileFormatException)
                    {
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    // Reached only when the add finished without one of the handled exceptions.
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                ctlFileUploadError,
                new SlimFormField("Gem to upload:", ctlFile),
                new ActionButtonContainer(b, new CloseModalButtonLink())
            );
        }

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadGemPage>(
            Arg(nameof(FeedId), feedId)
        );
    }
}
