/*
 * Shows a feed as its type icon followed by a link to its browse page. When only a FeedId is
 * given, the feed is looked up in FeedCache, and a missing feed is shown as an error block.
 * Inactive feeds are struck through, and a feed description becomes the span's tooltip, but both
 * only when the feed object is the Feeds table type.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web.Controls.SimpleHtml;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Controls;

/// <summary>
/// Used to show a universal feed as an icon with a link to the Browse page
/// </summary>
internal sealed class FeedLink : Span
{
    public FeedLink(FeedId feedId)
    {

        var feed = FeedCache.GetFeed(feedId);
        if (feed != null)
        {
            this.CreateFromFeed(feed);
        }
        else
        {
            // The name is preferred in the message; without one the numeric ID is shown, for
            // example 'Unknown Feed (ID=5)'.
            var name = feedId.Name ?? $"ID={feedId.Id}";
            this.Controls.Add(
                new Privobex.Web.Controls.InfoBlock(text: $"Unknown Feed ({name})")
                {
                    BlockType = Privobex.Web.Controls.InfoBlockType.Error
                }
            );
        }
    }

    public FeedLink(IFeedInfo feed, string href = null)
    {
        this.CreateFromFeed(feed, href);
    }

    private void CreateFromFeed (IFeedInfo feed, string href = null)
    {
        // A null feed passed to the IFeedInfo constructor shows an error block with no name or ID.
        if (feed == null)
        {
            this.Controls.Add(
                new Privobex.Web.Controls.InfoBlock(text: "Unknown Feed")
                {
                    BlockType = Privobex.Web.Controls.InfoBlockType.Error
                }
            );
            return;
        }
        if (href == null)
        {
            // Docker feeds link to the repository list and all other types to the package list. A
            // caller-supplied href skips this choice.
            href = feed.FeedType_Name == "Docker"
                ? ListRepositoriesPage.BuildUrl(new FeedId(feed.Feed_Id, feed.Feed_Name))
                : ListPackagesPage.BuildUrl(new FeedId(feed.Feed_Id, feed.Feed_Name));
        }
        this.Controls.AddRange(
            new FeedIcon(feed.FeedType_Name),
            new A(href, feed.Feed_Name)
        );
        // Other IFeedInfo implementations get neither the strike-through nor the tooltip, because
        // the cast yields null for them.
        if ((feed as Tables.Feeds)?.Active_Indicator == YNIndicator.No)
        {
            this.Style = "text-decoration: line-through";
        }
        if(!string.IsNullOrEmpty((feed as Tables.Feeds)?.Feed_Description))
        {
            this.Title = (feed as Tables.Feeds)!.Feed_Description;
        }
    }
}
