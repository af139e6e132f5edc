/*
 * Modal page that edits how many days deletion records are kept for the feed named by the FeedId
 * query argument, and it requires ManageFeed_Properties on that feed. The text box is filled from
 * the feed's stored configuration, and on Save the feed is loaded again with the new period set.
 * Its whole configuration is then serialized to XML and written back. Finally the feed cache is
 * invalidated and the modal closes.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable restore
namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    [PageTitle("Package Deletion Records")]
    [CanonicalUrl("/feed/manage/configure-deletion-records")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed_Properties)]
    [ModalPage]
    internal sealed class ConfigureDeletionRecordsPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument ]
        public int FeedId { get; set; }
        /// <summary>
        /// Exposes the required FeedId through the interface's nullable property, so feed-scoped
        /// checks see this page's feed.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureDeletionRecordsPage>(new SimplePageBase.Arg("FeedId", feedId));
        protected override void CreateChildControls()
        {
            var txtDaysToRetain = new AhTextInput { Type = Privobex.Web.ValidationType.Integer, Placeholder = "always retain" };
            // The feed is disposed as soon as the value is read, so Save loads its own instance.
            using (var existingFeed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId))
                txtDaysToRetain.Value = existingFeed.FeedConfig.DeletionRecordRetentionPeriod?.ToString();
            
            this.MainContent.Add(
                new SlimFormField("Retention period (days):", txtDaysToRetain) { HelpText = "Deletion records will be retained for this many days. If no period is specified, records will be retained indefinitely."},
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // The entire FeedConfig is written back, so every other setting is saved
                        // with the values loaded at this moment.
                        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId))
                        {
                            // Any text that cannot be parsed, including an empty box, is stored as
                            // no period, which means records are kept indefinitely. The box starts
                            // with the stored period, so saving without typing keeps it.
                            feed.FeedConfig.DeletionRecordRetentionPeriod = AH.ParseInt(txtDaysToRetain.Value);
                            DB.Feeds_SetFeedProperty(this.FeedId, FeedConfiguration: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                            // Invalidated after the write so later reads see the new configuration
                            // instead of a cached copy.
                            FeedCache.Invalidate();
                            this.CloseModalWindow(true);
                        }
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
