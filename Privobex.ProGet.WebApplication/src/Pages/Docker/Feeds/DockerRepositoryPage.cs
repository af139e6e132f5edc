/*
 * Shows one Docker repository on the shared package-version page. GetAjaxMethod hands the base
 * page GetPackageAsync, and the browser calls that method with the feed ID and the repository name
 * taken from the URL. After a per-feed view check, it opens the Docker feed and a data context,
 * finds the repository by a case-insensitive exact name, and loads its tags. It then builds a
 * package view with a docker pull command, the Markdown full description, delete and edit links,
 * and one modal link per tag. Any failure, including a missing repository, is returned as an error
 * message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Packages;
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
    /// The pattern needs a second segment that starts with a non-slash character, and .* lets the
    /// rest contain more slashes, so nested repository names like team/api still match this page.
    /// </summary>
    [RegexUrl("/docker-feeds", @"(?>/[^/]+/[^/].*)")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class DockerRepositoryPage : PackageVersionPage
    {
        public static string BuildUrl(string feedName, string repositoryName)
        {
            // The feed name is fully escaped, but the repository name goes through
            // EscapeUriString, which keeps '/' intact, so a name like team/api stays as path
            // segments that the .* in the route pattern accepts.
            return "/docker-feeds/" + Uri.EscapeDataString(feedName) + "/" + Uri.EscapeUriString(repositoryName);
        }

        /// <summary>
        /// The base page calls the delegate returned here to load the repository view.
        /// </summary>
        protected override Func<int, string, Task<object>> GetAjaxMethod() => GetPackageAsync;
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetPackageAsync(int feedId, string urlPackageVersionIdentifier)
        {
            try
            {
                WebUserContext.ValidatePrivileges(SecuredTask.Feeds_ViewFeed, feedId);

                // The whole identifier after the feed segment is treated as the repository name;
                // there is no version part to split off.
                var repositoryName = urlPackageVersionIdentifier;

                using (var feed = DockerFeed.GetDockerFeed(feedId))
                using (var db = new Context())
                {
                    // Whatever rows the query returns, the code only uses a row whose name equals
                    // repositoryName ignoring case, e.g. a URL with "MyApp" finds "myapp".
                    var repository = db.DockerImages_GetRepositories(feedId, repositoryName).FirstOrDefault(r => string.Equals(r.Repository_Name, repositoryName, StringComparison.OrdinalIgnoreCase));
                    // A missing repository is raised as an exception so that the catch turns it
                    // into the same error message as any other failure.
                    if (repository == null)
                        throw new InvalidOperationException($"Repository {repositoryName} not found.");

                    // Tags are looked up with the name as written in the URL, not with the stored
                    // repository name.
                    var tags = await db.DockerImages_GetTagsAsync(feedId, repositoryName);
                    // new Uri throws if ProGetBaseUrl is not an absolute URI, and the catch then
                    // reports that error.
                    Uri proGetBaseUrl = new Uri(feed.ProGetBaseUrl);

                    // Tags are ordered by name with the default string comparer, and each tag
                    // links to its image details page in a modal.
                    return new GetPackageResult
                    {
                        Package = new UnifiedPackageInfo
                        {
                            Title = repository.Repository_Name + " Repository",
                            Description = new FormattedText
                            {
                                Text = repository.ShortDescription_Text,
                                Format = TextFormat.Text
                            },
                            LastUpdatedDate = WUtil.FormatUtcDateTime(repository.Updated_Date, DateTimeFormat.Full),
                            DownloadCount = repository.Download_Count,
                            Local = true,
                            Cached = false,
                            InstallationInstructions = new[]
                            {
                                new InstallationInstructions
                                {
                                    TabTitle = "Docker Client",
                                    Caption = $"To pull {repositoryName} from the docker client, run the following command:",
                                    CommandText = new FormattedText
                                    {
                                        Text = $"docker pull {proGetBaseUrl.Host}:{proGetBaseUrl.Port}/{feed.FeedName.ToLowerInvariant()}/{repositoryName}:<tag>"
                                    }
                                }
                            },
                            AdditionalInformation = new []
                            {
                                new TitledText
                                {
                                    // This entry sets no title; the full description is rendered
                                    // as Markdown, while the short description above is plain
                                    // text.
                                    Text = new FormattedText
                                    {
                                        Text = repository.FullDescription_Text,
                                        Format = TextFormat.Markdown
                                    }
                                }
                            },
                            DeleteUrl = DeleteDockerImagePage.BuildUrl(feedId, repositoryName),
                            EditUrl = EditDockerDescriptionPage.BuildUrl(feedId, repositoryName),
                            Tags= tags.OrderBy(t => t.Tag_Name).Select(t => new Link
                            {
                                Text = t.Tag_Name,
                                Href = DockerImageDetailsPage.BuildUrl(t.Feed_Id, t.Repository_Name, t.Tag_Name),
                                Modal = true
                            })
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                return new GetPackageResult
                {
                    Messages = new[]
                    {
                        new MessageData
                        {
                            // The message embeds ex.Message and is returned in place of a Package.
                            Class = "error",
                            Text = "An error occurred getting the repository: " + ex.Message
                        }
                    }
                };
            }
        }
    }
}
