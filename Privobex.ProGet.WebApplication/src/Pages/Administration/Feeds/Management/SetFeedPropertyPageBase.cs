/*
 * Base for modal pages that each edit part of one feed's XML configuration. A subclass supplies
 * the feed object, plus an editor control paired with a callback that copies the edited values
 * into a TConfig. On Save, the base reloads the stored XML, applies that callback, and writes the
 * XML back. It then invalidates the feed cache and closes the modal.
 */
using System;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

internal abstract class SetFeedPropertyPageBase<TFeed, TConfig> : ProGetSimplePage, IScopedByFeed
    where TFeed : Feed
    where TConfig : FeedConfig, new()
{
    protected abstract TFeed CreateFeed();
    protected abstract (SimplePageControl propertyEditor, Action<TConfig> setProperties) BuildPropertyEditor(TFeed feed);

    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    protected sealed override void CreateChildControls()
    {
        using var feed = CreateFeed();

        // When the subclass returns no feed, the modal closes and refreshes the page behind it
        // instead of rendering an editor.
        if (feed == null)
        {
            this.CloseModalWindow(refresh: true);
            return;
        }

        var (propertyEditor, setProperties) = BuildPropertyEditor(feed);
        var btnSave = new PostBackButtonLink("Save", () =>
        {
            var f = DB.Feeds_GetFeed(this.FeedId);
            if (f == null)
                return;

            // Blank stored XML starts from a new default TConfig, so the callback always has a
            // config to fill. Otherwise the stored config is deserialized and required to be a
            // TConfig.
            var config = !string.IsNullOrWhiteSpace(f.FeedConfiguration_Xml)
                ? Persistence.DeserializeFromPersistedObjectXml<FeedConfig>(f.FeedConfiguration_Xml, true).EnsureType<TConfig>()
                : new TConfig();


            setProperties(config);
            var xml = Persistence.SerializeToPersistedObjectXml(config);

            DB.Feeds_SetFeedProperty(
                feed_Id: this.FeedId,
                feedConfiguration_Xml: xml
            );
            FeedCache.Invalidate();

            this.CloseModalWindow();
        });

        AhControls.Add(this.MainContent,
            propertyEditor,
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}
