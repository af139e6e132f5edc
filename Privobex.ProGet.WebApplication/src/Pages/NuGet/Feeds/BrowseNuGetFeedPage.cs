/*
 * Backs the NuGet browse page. GetBrowseFeedData sets the endpoint label and the Ajax URL for
 * GetPackages, and includes an add-package link only for anonymous users or users who may add
 * packages. GetPackages checks the view right, opens the feed, and searches for up to the
 * requested count (25 by default). It maps each hit to a row and turns each connector error into
 * an error message. Other exceptions are logged and returned as a single message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.NuGet.Packages;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls.ProGet.Feeds;
using Privobex.Web.Controls.ProGet.Packages;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Reports;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Feeds
{
    /// <summary>
    /// The ^ anchors the prefix; the suffix accepts exactly one feed-name segment with an optional
    /// trailing slash.
    /// </summary>
    [RegexUrl("^/feeds", @"(?>/[^/]+/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class BrowseNuGetFeedPage : BrowseFeedPage
    {
        public static string BuildUrl(string feedName)
        {
            return "/feeds/" + Uri.EscapeUriString(feedName);
        }

        protected override UnifiedBrowseFeedData GetBrowseFeedData()
        {
            return new UnifiedBrowseFeedData(this.Feed)
            {
                ApiEndpointTitle = "Package source URL",
                AddPackageUrl = WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_AddPackage, this.Feed.Feed_Id) ? AddPackagePage.BuildUrl(this.Feed.Feed_Id) : null,
                GetPackagesUrl = Ajax.GetUrl(new Func<int, string, string, Task<object>>(GetPackages))
            };
        }
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetPackages(int feedId, string searchTerm, string count)
        {
            // This check sits outside the try, so a denial propagates as an exception instead of
            // becoming an error message.
            WebUserContext.ValidatePrivileges(SecuredTask.Feeds_ViewFeed, feedId);

            // For example, count "50" gives 50, while a null or non-numeric count that AH.ParseInt
            // yields null for gives 25.
            var maxResults = AH.ParseInt(count) ?? 25;
            try
            {
                using (var feed = NuGetFeed.GetNuGetFeed(feedId))
                {
                    // A null feed is turned into an exception, which the catch reports with its
                    // message.
                    if (feed == null)
                        throw new InvalidOperationException($"The specified feed (ID={feedId}) could not be found.");

                    // The search asks for at most maxResults results, using the filter named
                    // IsAbsoluteLatestVersion.
                    var packages = await feed.SearchAsync(new PackageQueryOptions { Top = maxResults, Filter = "IsAbsoluteLatestVersion" }, searchTerm, null, true);

                    // Count echoes maxResults, not the number of rows found. Title falls back to
                    // the package Id when Title is null or empty. Tags are dropped for NuGet V3
                    // feeds; otherwise they are split on spaces with empties removed, e.g. "json
                    // parser" becomes ["json", "parser"]. The details URL uses Version.ToString(),
                    // while the displayed version uses OriginalString.
                    return new GetPackagesResult
                    {
                        Count = maxResults,
                        Packages = packages.Select(p => new UnifiedPackageData
                        {
                            Title = AH.CoalesceString(p.Title, p.Id),
                            Description = p.Summary,
                            DetailsUrl = NuGetPackageVersionPage.BuildUrl(feed.FeedName, p.Id, p.Version.ToString()),
                            Local = p.IsLocalPackage,
                            ImageUrl = p.IconUrl,
                            Tags = feed.FeedType == FeedType.NuGetV3 ? null : p.Tags?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                            Version = p.Version.OriginalString
                        }),
                        Messages = packages.Errors.Select(e => new MessageData
                        {
                            Class = "error",
                            Text = "There was an error with a connector: " + e.Message
                        })
                    };
                }
            }
            catch (Exception ex)
            {
                // The stack trace is logged here, but only the message is sent back to the
                // browser.
                Logger.Log(MessageLevel.Error, ex.Message, "Browse Feed", ex.StackTrace);
                return new GetPackagesResult
                {
                    Messages = new[]
                    {
                        new MessageData
                        {
                            Class = "error",
                            Text = ex.Message
                        }
                    }
                };
            }
        }
    }
}
