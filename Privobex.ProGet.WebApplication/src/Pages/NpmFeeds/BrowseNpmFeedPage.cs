/*
 * Renders the browse page for a feed reached at /npm-feeds/{name}. The page lazily parses the name
 * from the request path with a regex and loads the feed row by that name. CreateChildControls
 * builds the heading, an "Add Package" button shown only to users allowed to add packages, and a
 * Knockout container. That container receives the feed identity, two Ajax endpoint URLs and the
 * current indexing status as its input. Each Ajax method checks view permission for the given feed
 * id before querying, because callers supply that id themselves.
 */
using System;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors;
using Privobex.ProGet.Npm;

namespace Privobex.ProGet.WebApplication.Pages.NpmFeeds
{
    /// <summary>
    /// Route matching: the page answers paths with a single segment after /npm-feeds, with an
    /// optional trailing slash.
    /// </summary>
    [RegexUrl("/npm-feeds", "/[^/]+/?$")]
    internal sealed class BrowseNpmFeedPage : ProGetPageBase
    {
        private Lazy<Privobex.ProGet.Data.Tables.Feeds> feed;
        
        /// <summary>
        /// Shared by all instances and built on first use; group 1 captures the feed name segment,
        /// matched without regard to case.
        /// </summary>
        private static readonly Lazy<Regex> FeedUrlRegex = new Lazy<Regex>(
            () => new Regex(
                @"^/npm-feeds/(?<1>[^/]+)/?$",
                RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant
            )
        );

        public BrowseNpmFeedPage()
        {
            this.feed = new Lazy<Privobex.ProGet.Data.Tables.Feeds>(
                () =>
                {
                    var match = FeedUrlRegex.Value.Match(this.Request.Url.AbsolutePath);
                    // The captured segment is percent-decoded before the lookup, e.g. "my%20feed"
                    // becomes "my feed"; First() throws if no feed has that name.
                    var feedName = Uri.UnescapeDataString(match.Groups[1].Value);
                    
                    return StoredProcs.Feeds_GetFeedByName(feedName).Execute().Feeds.First();
                }
            );
        }

        /// <summary>
        /// Produces the path that FeedUrlRegex matches, escaping the name so that characters such
        /// as spaces survive in the URL.
        /// </summary>
        public static string BuildUrl(string feedName)
        {
            return "/npm-feeds/" + Uri.EscapeUriString(feedName);
        }
        protected override void CreateChildControls()
        {
            this.Title = "Browse " + this.feed.Value.Feed_Name + " Packages";

            // Every control reads feed.Value, so the database lookup happens here on first render
            // and is then reused.
            this.MainContent.Add(
                new OpenModalButtonLink
                {
                    InnerText = "Add Package",
                    Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_AddPackage, this.feed.Value.Feed_Id),
                    Style = "float: right;",
                    Href = Pages.NpmPackages.AddNpmPackagePage.BuildUrl(feed.Value.Feed_Id)
                },
                new PageHeading { Title = this.Title },
                new WhiteBox(
                    new KnockoutContainer<BrowseNpmFeedPage>
                    {
                        InputArguments = new
                        {
                            GetPackagesUrl = Privobex.Web.Handlers.DynamicHttpHandling.GetJavascriptDataUrl<int, string, int?, object>(GetPackages),
                            FeedId = this.feed.Value.Feed_Id,
                            FeedName = this.feed.Value.Feed_Name,
                            GetIndexingStatusUrl = DynamicHttpHandling.GetJavascriptDataUrl<int, object>(GetIndexingStatus),
                            IndexingStatus = GetIndexingStatus(this.feed.Value.Feed_Id)
                        },
                        CssClass = "feed-browser"
                    }
                )
            );
        }

        [AjaxMethod]
        private static object GetPackages(int feedId, string searchTerm = null, int? maxResults = null)
        {
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, feedId))
                throw new SecurityException();

            var npmFeed = NpmFeed.GetFeed(feedId);
            // Projects each package's latest version into lower-case fields for the client; the
            // publish time is converted to server local time and formatted as a short date in the
            // current culture.
            return npmFeed.EnumerateLatestVersions(searchTerm, maxResults: maxResults)
                .Select(
                    p => new
                    {
                        name = p.Name,
                        version = p.Version.ToString(),
                        isLocalPackage = p.IsLocal,
                        publishDateTime = p.Published.ToLocalTime().ToShortDateString(),
                        description = p.Description,
                        author = p.Author,
                        tags = p.Keywords
                    }
                );
        }

        [AjaxMethod]
        private static object GetIndexingStatus(int feedId)
        {
            // Returns details of the first connector whose indexing has a status with no end time,
            // meaning it is still running; returns null when none are running.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, feedId))
                throw new SecurityException();

            var connectors = StoredProcs.Feeds_GetFeed(feedId).Execute().NpmFeedConnectors_Extended;
            foreach (var connector in connectors)
            {
                // Queries the service for each connector in turn and stops at the first one that
                // is still indexing; a null response is skipped.
                var status = (GenericStatus)WUtil.Service.Messenger.SendMessageWithResponse(new GetIndexingStatusMessage(connector.NpmConnector_Id));
                if (status != null && status.EndTime == null)
                    return new { registryUrl = connector.Registry_Url, pc = status.PercentComplete, url = NpmConnectorIndexingStatusPage.BuildUrl(connector.NpmConnector_Id) };
            }

            return null;
        }
    }
}
