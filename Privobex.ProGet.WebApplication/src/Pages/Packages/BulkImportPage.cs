/*
 * Renders a modal that tells the user where package files can be copied so that a feed picks them
 * up. It loads the feed by FeedId and shows one of four messages: the on-disk path for a legacy
 * feed with no package store configuration, a warning for a legacy feed that has one, the drop
 * path for a non-legacy feed that has one, or a note that no drop path is set. A Close button
 * follows whichever message was chosen.
 */
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.ClientResources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [CanonicalUrl("/packages/add-package/bulk-import"), ModalPage, PageTitle("Bulk Package Import/File Copy")]
    internal sealed class BulkImportPage : ProGetPageBase
    {
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int FeedId { get; set; }
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        public static string BuildUrl(int feedId)
        {
            return PageBase.BuildBaseUrl<BulkImportPage>(
                PageBase.Arg("FeedId", feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // First throws if no feed has this id, so the page fails instead of rendering without
            // a feed.
            var feed = Data.StoredProcs.Feeds_GetFeed(this.FeedId).Execute().Feeds.First();

            // For legacy feeds only the store configuration decides the message; DropPath_Text is
            // read only for non-legacy feeds.
            if ((bool)(YNIndicator)feed.Legacy_Indicator)
            {
                // A blank or whitespace-only configuration counts as the default disk store.
                if (string.IsNullOrWhiteSpace(feed.PackageStore_Configuration))
                {
                    // The path shown comes from CoalesceStr, given the feed's path override and a
                    // default of PackagesRootPath combined with the feed name.
                    this.MainContent.Add(
                        new InfoBox(
                            InfoBox.InfoBoxTypes.Info,
                            new P("By default, packages in this ProGet feed are stored on disk and will be available as soon as files are copied into the following path accessed from the ProGet server:")
                        ),
                        new Element("code")
                        {
                            Class = "console",
                            InnerText = PrivobexLib.Util.CoalesceStr(feed.FeedPathOverride_Text, Path.Combine(ProGetConfig.PackagesRootPath, feed.Feed_Name))
                        }
                    );
                }
                else
                {
                    this.MainContent.Add(
                        new InfoBox(
                            InfoBox.InfoBoxTypes.Warning,
                            new P("This feed uses a custom package store, so instructions for bulk import are not available.")
                        )
                    );
                }
            }
            else if (!string.IsNullOrWhiteSpace(feed.DropPath_Text))
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBox.InfoBoxTypes.Info,
                        new P("Packages files copied to this drop path will be imported into this feed:")
                    ),
                    new Element("code", feed.DropPath_Text)
                    {
                        Class = "console"
                    }
                );
            }
            else
            {
                // Target _parent makes the administration link navigate the window that hosts the
                // modal, instead of loading inside the modal.
                this.MainContent.Add(
                    new InfoBox(
                        InfoBox.InfoBoxTypes.Info,
                        new P("There is no drop path configured for this feed."),
                        new P(
                            new A("Go to the feed administration page")
                            {
                                Href = EditFeedPage.BuildUrl(this.FeedId),
                                Target = "_parent"
                            },
                            " to specify one."
                        )
                        {
                            // Only the paragraph with the link is hidden; the no drop path notice
                            // always shows. The link appears for anonymous users or for users
                            // allowed to manage feeds for this feed.
                            Visible = WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds, this.FeedId)
                        }
                    )
                );
            }

            // Added after every branch, so each message ends with the same Close button.
            this.MainContent.Add(
                new ActionButtonContainer(
                    new CloseModalButtonLink { InnerText = "Close" }
                )
            );
        }
    }
}
