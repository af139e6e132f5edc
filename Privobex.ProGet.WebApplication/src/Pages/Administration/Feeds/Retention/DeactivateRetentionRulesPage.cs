/*
 * Shows a modal confirmation page that turns off retention rules for one feed. On postback it
 * clears the RetentionRulesEnabled flag on the loaded feed config, writes the whole config back to
 * the feed as persisted XML, and invalidates the feed cache. It then either redirects to the rule
 * edit page for the same feed and sequence number, or closes the modal and refreshes the page that
 * opened it. The delete-rule page sends users here while retention is still enabled.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention
{
    [PageTitle("Deactivate Feed Retention Rules")]
    [ModalPage]
    [CanonicalUrl("/administration/feeds/retention/deactivate")]
    [SecuredTaskRequired(ProGetSecuredTask.AllFeeds)]
    internal sealed class DeactivateRetentionRulesPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool RedirectToEdit { get; set; }

        /// <summary>
        /// Exposes the required FeedId through IScopedByFeed. It is never null here, because the
        /// query argument is mandatory.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Other pages use this URL to route here. Callers may leave sequenceNumber and
        /// redirectToEdit null, since they map onto the optional query arguments.
        /// </summary>
        public static string BuildUrl(int feedId, int? sequenceNumber = null, bool? redirectToEdit = null)
        {
            return HttpArgumentProvider.BuildUrl<DeactivateRetentionRulesPage>(
                Arg("FeedId", feedId),
                Arg("SequenceNumber", sequenceNumber),
                Arg("RedirectToEdit", redirectToEdit));
        }

        protected override void CreateChildControls()
        {
            // An unknown feed id throws instead of rendering the page.
            var feed = Feed.GetFeed(this.FeedId) ?? throw new ArgumentException("FeedId");

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("Deactivate Retention Rules"),
                    new P($"Retention Rules are currently activate on this feed, which means that {feed.PackageTypeName}s will be deleted during feed clean-up."),
                    new P("Before editing retention rules, you'll need to deactivate retention rules on this feed, so they won't run. You can activate them after editing.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Deactivate Retention Rules", () =>
                    {
                        // Only this flag changes on the loaded config. The full config is then
                        // written back, so its other settings are saved exactly as they were
                        // loaded.
                        feed.FeedConfig.RetentionRulesEnabled = false;
                        DB.Feeds_SetFeedProperty(
                            feedId: this.FeedId,
                            feedConfigXml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)
                        );
                        // Clearing the cache after the database write keeps a stale cached copy
                        // from hiding the change.
                        FeedCache.Invalidate();

                        // RedirectToEdit picks the next step: the edit page for SequenceNumber
                        // (null when not supplied), or closing the modal.
                        if (this.RedirectToEdit)
                        {
                            Context.Response.Redirect(EditRetentionRulePage.BuildUrl(this.FeedId, this.SequenceNumber));
                        }
                        else
                        {
                            CloseModalWindow(refreshParent: true);
                        }
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
