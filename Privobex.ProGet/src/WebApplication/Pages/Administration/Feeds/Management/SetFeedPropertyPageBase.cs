/*
 * Generic base for modal pages that edit properties stored in a feed's configuration XML. The
 * sealed CreateChildControls calls CreateFeed and closes the modal if it returns null. Otherwise
 * it asks BuildPropertyEditor for an editor control and a delegate that copies the edited values
 * into a TConfig. Save reads the stored XML again, or starts a new TConfig when it is blank, runs
 * the delegate, writes the XML back and invalidates FeedCache.
 */
using Privobex.ProGet.Data;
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

internal abstract class SetFeedPropertyPageBase<TFeed,TConfig> : ProGetSimplePage, IScopedByFeed
    where TFeed : Feed
    where TConfig : FeedConfig, new()
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    protected sealed override void CreateChildControls()
    {
        // The feed is disposed at the end of this method, so the ApplyProperties delegate should
        // take values from its controls, not from the feed.
        using var feed = CreateFeed();
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var (propertyEditor, setProperties) = this.BuildPropertyEditor(feed);

        var saveButton = new PostBackButtonLink(
           "Save",
           () =>
           {
               var feedData = DB.Feeds_GetFeed(this.FeedId);
               // If the feed was deleted after render, Save does nothing and the modal stays open.
               if (feedData == null)
                   return;

               var config = !string.IsNullOrWhiteSpace(feedData.FeedConfiguration_Xml)
                   ? Persistence.DeserializeFromPersistedObjectXml<FeedConfig>(feedData.FeedConfiguration_Xml, true).EnsureType<TConfig>()
                   : new TConfig();

               setProperties(config);

               DB.Feeds_SetFeedProperty(
                   feedId: this.FeedId,
                   feedConfig: Persistence.SerializeToPersistedObjectXml(config)
               );

               // FeedCache is cleared so feed objects built later do not carry the old
               // configuration.
               FeedCache.Invalidate();
               this.CloseModalWindow(false);
           }
        );

        this.MainContent.Add(
            propertyEditor,
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }

    protected abstract TFeed? CreateFeed();
    /// <summary>
    /// The Editor is added to the page. ApplyProperties runs once per Save on the configuration
    /// read from the database.
    /// </summary>
    protected abstract (SimplePageControl Editor, Action<TConfig> ApplyProperties) BuildPropertyEditor(TFeed feed);
}
