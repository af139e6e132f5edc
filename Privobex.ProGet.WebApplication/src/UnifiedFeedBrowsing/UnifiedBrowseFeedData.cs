/*
 * Collects what a feed's browse page shows: identity, description, endpoint, dashboard figures,
 * and links to the feeds list, feed management and adding packages. The constructor copies values
 * from the feed and loads its dashboard info, and factory code then fills the settable URLs. The
 * manage and add-package URLs are exposed only to anonymous users or to users authorized for the
 * matching task on this feed.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Security;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class UnifiedBrowseFeedData
    {
        private string addPackageUrl;

        public UnifiedBrowseFeedData(Feed feed)
        {
            this.Name = feed.FeedName;
            this.Id = feed.FeedId;
            this.Type = feed.FeedType;
            this.Description = feed.FeedDescription;
            this.Active = feed.IsActive;
            this.ApiEndpointUrl = feed.ProGetBaseUrl;

            // Creating this object opens a database context, so every UnifiedBrowseFeedData
            // construction costs a query.
            this.DashboardInfo = new DashboardInfo(feed);

            this.PackageTypeName = feed.PackageTypeName;
            this.ApiEndpointTitle = feed.ApiEndpointTitle;
            // Anonymous users, and users allowed ManageFeedProperties on this feed id, get the
            // manage URL; all others get null.
            bool editAllowed = WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedProperties, this.Id);
            this.ManageFeedUrl = editAllowed ? ManageFeedPropertiesPage.BuildUrl(this.Id) : null;
        }

        public string Name { get; }
        public int Id { get; }
        public ProGetFeedType Type { get; }
        public bool Active { get; }
        public string Description { get; }
        /// <summary>
        /// Defaults to the general feeds list; factories can replace it, as the asset factory does.
        /// </summary>
        public string FeedsUrl { get; set; } = ListFeedsPage.BuildUrl();
        public string ManageFeedUrl { get; }
        public string ApiEndpointUrl { get; set; }
        public DashboardInfo DashboardInfo { get; }
        public string PackageTypeName { get; }
        public string ApiEndpointTitle { get; }

        public string FeedTypeName => "Feed";
        public string FeedsBreadcrumbTitle => "Feeds";

        public string AddPackageUrl
        {
            get
            {
                // Permission is checked on every read rather than when the URL is set, so a URL
                // stored here is hidden from users lacking UploadPackageToFeed on this feed.
                if (WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.UploadPackageToFeed, this.Id))
                    return this.addPackageUrl;
                else
                    return null;
            }
            set => this.addPackageUrl = value;
        }

        public string GetPackagesUrl { get; set; }
    }
}
