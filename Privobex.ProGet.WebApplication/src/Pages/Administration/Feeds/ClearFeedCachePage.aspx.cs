/*
 * Shows a modal confirmation that clears the cache of one feed, picked by the FeedId query string
 * argument. CreateChildControls loads the feed and builds three controls: a warning box, a hidden
 * error box and a confirm button. The button's click handler clears the cache through a package
 * store. On success it closes the modal; on failure it swaps the warning for the error box.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [ModalPage]
    [PageTitle("Clear Feed Cache")]
    [CanonicalUrl("/administration/feeds/clear-cache")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    internal sealed class ClearFeedCachePage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Explicit interface member that hands the required query string id to the interface as a
        /// nullable id.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        [QueryStringArgument]
        public int FeedId { get; set; }

        public static string BuildUrl(int feedId) => BuildBaseUrl<ClearFeedCachePage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // First throws when the procedure returns no row for the id, so an unknown FeedId
            // fails while the page is built, before any button shows.
            var feed = StoredProcs.Feeds_GetNuGetFeed(this.FeedId, null).Execute().NuGetFeeds_Extended.First();

            this.AdditionalHeadContent.Add(new StyleBlock("#BodyContainer .main-content { padding-top: 10px; } .info-box { margin-bottom: 20px; } a.button { margin-right: 20px; }"));

            var btnClearCache = new PostBackButtonLink { InnerText = "Yes, Clear Cache" };

            var ctlConfirmation = new InfoBox { BoxType = InfoBox.InfoBoxTypes.Warning, Controls = { new P { InnerHtml = string.Format("Are you sure you want to clear the cache for the feed <b>{0}</b>? <br /><br /> This cannot be undone.", feed.Feed_Name)} } };
            var ctlError = new InfoBox { Visible = false, BoxType = InfoBox.InfoBoxTypes.Error, Controls = { new P("There were errors clearing the cache: ") } };

            btnClearCache.Click += delegate
            {
                try
                {
                    // Legacy feeds clear through the store the feed creates itself, and other
                    // feeds through a NuGetFeed2 built from the same feed row. Each using block
                    // disposes its store even when ClearCache throws.
                    if ((bool)feed.Legacy_Indicator)
                    {
                        using (var pkgStore = feed.CreatePackageStore())
                        {
                            pkgStore.ClearCache();
                        }
                    }
                    else
                    {
                        using (var pkgStore = new Packages.NuGetFeed2(feed))
                        {
                            pkgStore.ClearCache();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception hides the warning and the confirm button, so the user is left
                    // with the error text and the close button.
                    ctlError.Visible = true;
                    ctlConfirmation.Visible = false;
                    btnClearCache.Visible = false;

                    ctlError.Controls.Add(new P(ex.Message));
                }

                // The error box's visibility is also the failure flag: it starts hidden and only
                // the catch block shows it, so the modal closes only when clearing succeeded.
                if (!ctlError.Visible)
                {
                    CloseModalWindow();
                }
            };

            this.MainContent.Add(
                ctlError,
                ctlConfirmation,
                new ActionButtonContainer(btnClearCache, new CloseModalButtonLink())
            );
        }
    }
}
