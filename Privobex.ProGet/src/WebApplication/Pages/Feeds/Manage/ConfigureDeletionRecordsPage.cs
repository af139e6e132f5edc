/*
 * A modal page that edits a feed's deletion-record retention period in days. It reads the stored
 * period to fill an integer text box. On Save it reloads the feed, writes the parsed box value
 * into the feed's config, persists the whole config as XML, invalidates the feed cache and closes
 * the modal.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[CanonicalUrl("/feed/manage/configure-deletion-records")]
[ModalPage]
[PageTitle("Package Deletion Records")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ConfigureDeletionRecordsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureDeletionRecordsPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        int? storedRetentionPeriod;
        // The feed is disposed as soon as the value is read, so only the nullable period is kept
        // in a local for building the form.
        using (var storedFeed = Feed.GetFeed(this.FeedId))
            storedRetentionPeriod = storedFeed.FeedConfig.DeletionRecordRetentionPeriod;

        var txtDaysToRetain = new AhTextInput
        {
            Type = ValidationType.Integer,
            Placeholder = "always retain",
            Value = storedRetentionPeriod?.ToString()
        };

        // The text box starts with the stored retention period, so saving without typing a number
        // keeps any retention period already stored.
        this.MainContent.Add(
            new SlimFormField("Retention period (days):", txtDaysToRetain)
            {
                HelpText = "Deletion records will be retained for this many days. "
                    + "If no period is specified, records will be retained indefinitely."
            },
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // The handler loads its own feed because the one read while rendering was
                        // already disposed.
                        using var feed = Feed.GetFeed(this.FeedId);
                        feed.FeedConfig.DeletionRecordRetentionPeriod = AH.ParseInt(txtDaysToRetain.Value);
                        // The whole FeedConfig is serialized, so every other setting on the
                        // freshly loaded config is written back along with the new period.
                        DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        // The cache is invalidated only after the database write, so a reload
                        // picks up the stored config.
                        FeedCache.Invalidate();
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
