/*
 * A modal page that sets or clears a feed's storage quota, stored as a string in the feed config.
 * The checkbox starts checked only when the stored quota parses as a StorageQuotaSize. The text
 * box starts with the stored string and is shown only while the box is checked. On Save it loads a
 * fresh feed, stores the trimmed text or null, persists the config as XML, invalidates the feed
 * cache and closes the modal.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Administration.Storage;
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

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[CanonicalUrl("/feed/manage/configure-feed-quota")]
[ModalPage(Height = 250)]
[PageTitle("Feed Quota")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ConfigureFeedQuotaPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ConfigureFeedQuotaPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = Feed.GetFeed(this.FeedId);

        var chkQuotaEnabled = new AhCheckboxInput("Use Feed Storage Quota")
        {
            Checked = StorageQuotaSize.TryParse(feed.FeedConfig.StorageQuota, out _)
        };

        var txtQuota = new AhTextInput()
        {
            Value = feed.FeedConfig.StorageQuota,
            Placeholder = "ex: 200 gb",
            ServerValidate = s => string.IsNullOrEmpty(s) || StorageQuotaSize.TryParse(s, out _)
                ? (ValidationResults)true
                : new ValidationResults(false, "Supported units are mb, gb, or tb.")
        };

        this.MainContent.Add(
            new InfoBox(
                new P(
                    "This will create a quota for this feed's logical storage space only. To create a global quota, visit the ",
                    new A(StorageOverviewPage.BuildUrl(), "Storage Overview") { Target = "_parent" }, " page."
                )
            )
            {
                // The note linking to the global quota page appears only for users allowed to
                // manage storage.
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageStorage)
            },
            new SlimFormField(
                "Feed quota:",
                new Div(chkQuotaEnabled),
                new Hideable(new Div(txtQuota))
                {
                    Hideable.ShowIfChecked(chkQuotaEnabled)
                }
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // The feed from rendering is disposed when CreateChildControls returns, so
                        // the handler loads its own.
                        using var feed = Feed.GetFeed(this.FeedId);
                        // When checked, "  200 gb " is stored as "200 gb". When unchecked, null is
                        // stored whatever the box holds.
                        feed.FeedConfig.StorageQuota = chkQuotaEnabled.Checked ? txtQuota.Value.Trim() : null;
                        DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        FeedCache.Invalidate();
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
