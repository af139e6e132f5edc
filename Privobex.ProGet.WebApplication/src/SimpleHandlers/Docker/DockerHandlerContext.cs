/*
 * Splits a Docker URL fragment into a feed name and a repository name, throwing a 400
 * DockerException when no feed prefix is present.
 */
using System.Linq;
using Privobex.ProGet.Feeds.Docker;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker
{
    internal sealed class DockerHandlerContext
    {
        private DockerHandlerContext(string feedName, string repositoryName)
        {
            this.FeedName = feedName;
            this.RepositoryName = repositoryName;
        }

        public string FeedName { get; }
        public string RepositoryName { get; }

        public static DockerHandlerContext FromUrlFragment(string fragment)
        {
            if (string.IsNullOrWhiteSpace(fragment))
                throw GetException();

            // Empty segments are dropped. For example, "MyFeed//library/ubuntu" gives feed
            // "MyFeed" and repository "library/ubuntu", while "MyFeed" alone fails the two-part
            // check.
            var parts = fragment.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw GetException();

            var feed = Uri.UnescapeDataString(parts[0]);
            // Each segment is unescaped after splitting, so an encoded slash inside a segment does
            // not create an extra split.
            var repo = string.Join("/", parts.Skip(1).Select(Uri.UnescapeDataString));

            return new DockerHandlerContext(feed, repo);
        }

        private static DockerException GetException()
        {
            return new DockerException(400, "UNKNOWN", "Docker repository names in ProGet must include the feed as a prefix. Example: MyFeed/library/ubuntu");
        }
    }
}
