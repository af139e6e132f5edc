/*
 * Splits a Docker URL fragment into a feed name, taken from the first path segment, and a
 * repository name, made from the remaining segments. Instances are created only through
 * FromUrlFragment. It throws a 400 DockerException with code UNKNOWN when the fragment is blank or
 * has fewer than two segments.
 */
using Privobex.ProGet.Feeds.Docker;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker;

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

        // Empty entries are dropped, so leading, trailing or doubled slashes do not count.
        // "MyFeed//library/ubuntu" gives feed "MyFeed" and repository "library/ubuntu".
        var parts = fragment.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            throw GetException();

        string feedName = Uri.UnescapeDataString(parts[0]);
        // Each segment is unescaped separately before joining, so a %2F inside a segment becomes a
        // literal slash in the repository name.
        string repositoryName = string.Join("/", parts.Skip(1).Select(Uri.UnescapeDataString));

        return new DockerHandlerContext(feedName, repositoryName);
    }

    private static DockerException GetException() => new(400, "UNKNOWN", "Docker repository names in ProGet must include the feed as a prefix. Example: MyFeed/library/ubuntu");
}
