/*
 * Reports a storage quota overrun as an HTTP 413 error whose message names the quota and, when a
 * feed is given, that feed's name and id.
 */
namespace Privobex.ProGet.Feeds;

using Web = Privobex.Web;

public sealed class StorageQuotaExceededException : Web.HttpException
{
    public StorageQuotaExceededException(Feed feed, string quota)
        : base(413, GetMessage(feed, quota))
    {
    }

    private static string GetMessage(Feed feed, string quota)
    {
        if (feed == null)
            return "Global storage quota of " + quota + " exceeded.";
        else
            return $"Feed \"{feed.FeedName}\" (id={feed.FeedId}) storage quota of {quota} exceeded.";
    }
}
