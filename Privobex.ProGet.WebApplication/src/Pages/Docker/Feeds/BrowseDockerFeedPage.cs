/*
 * Backs the Docker version of the shared feed-browse page. GetBrowseFeedData gives the base page a
 * push link, an endpoint label and an Ajax URL bound to GetRepositories. The browser then calls
 * GetRepositories with a feed ID and a search term. It checks the caller's view right for that
 * feed, loads the feed name and the matching repositories, and maps each one to a row that links
 * to DockerRepositoryPage. Any failure comes back as an error message inside the result, not as a
 * thrown exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Docker.Images;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls.ProGet.Feeds;
using Privobex.Web.Controls.ProGet.Packages;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Feeds
{
    /// <summary>
    /// The suffix pattern accepts a single segment with an optional trailing slash, such as /myfeed
    /// or /myfeed/; a path with a second segment fails the $ anchor and is left to
    /// DockerRepositoryPage's pattern.
    /// </summary>
    [RegexUrl("/docker-feeds", @"(?>/[^/]+/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class BrowseDockerFeedPage : BrowseFeedPage
    {
        public static string BuildUrl(string feedName)
        {
            // EscapeUriString escapes spaces and non-ASCII characters but leaves reserved
            // characters such as '/' and '?' as they are.
            return "/docker-feeds/" + Uri.EscapeUriString(feedName);
        }

        protected override UnifiedBrowseFeedData GetBrowseFeedData()
        {
            return new UnifiedBrowseFeedData(this.Feed)
            {
                AddPackageUrl = PushDockerImagePage.BuildUrl(this.Feed.Feed_Id),
                ApiEndpointTitle = "Repository URL",
                GetPackagesUrl = Ajax.GetUrl(new Func<int, string, string, Task<object>>(GetRepositories))
            };
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetRepositories(int feedId, string searchTerm, string count)
        {
            try
            {
                // The static Ajax method only receives a feed ID from the client, so the per-feed
                // right is checked here; because the check sits inside the try, a denial is also
                // returned as an error message.
                WebUserContext.ValidatePrivileges(SecuredTask.Feeds_ViewFeed, feedId);

                using (var db = new Context())
                {
                    // If no feed has this ID, feedName is null and Uri.EscapeDataString throws
                    // once a repository row's URL is built, which the catch below reports.
                    string feedName = (await db.Feeds_GetFeedAsync(feedId))?.Feed_Name;
                    // A blank search term is trimmed and sent as null rather than an empty string,
                    // e.g. "  " becomes "" and then null.
                    var repositories = await db.DockerImages_GetRepositoriesAsync(feedId, AH.NullIf(searchTerm?.Trim(), string.Empty));

                    // The projection runs when ToList is called below, which is still inside the
                    // using block and the try.
                    var packages = repositories.Select(r => new UnifiedPackageData
                    {
                        Title = r.Repository_Name,
                        Description = r.ShortDescription_Text,
                        DetailsUrl = DockerRepositoryPage.BuildUrl(feedName, r.Repository_Name)
                    });

                    return new GetPackagesResult
                    {
                        Packages = packages.ToList()
                    };
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message reaches the client; nothing is logged here.
                return new GetPackagesResult
                {
                    Messages = new[]
                    {
                        new MessageData
                        {
                            Class = "error",
                            Text = "An error occurred getting the repositories: " + ex.Message
                        }
                    }
                };
            }
        }
    }
}
