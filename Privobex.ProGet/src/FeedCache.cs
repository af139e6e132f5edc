using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// Keeps the feed rows in memory, read once from the database until <see cref="Invalidate"/> is
/// called after a feed is created, changed or deleted.
/// </summary>
public static class FeedCache
{
    private static volatile IReadOnlyList<Data.Tables.Feeds>? allFeeds;

    /// <summary>
    /// Drops the cached rows; the next call reads them again.
    /// </summary>
    public static void Invalidate() => allFeeds = null;

    /// <summary>
    /// Returns the feed with the id of <paramref name="feedId"/>, or by its name (ignoring case)
    /// when it has no id; null when there is no such feed.
    /// </summary>
    public static Data.Tables.Feeds? GetFeed(FeedId feedId) => feedId.Id > 0 ? GetFeed(feedId.Id) : GetFeed(feedId.Name);
    public static Data.Tables.Feeds? GetFeed(int feedId) => GetAllFeeds().FirstOrDefault(f => f.Feed_Id == feedId);
    /// <summary>
    /// The name is matched ignoring case.
    /// </summary>
    public static Data.Tables.Feeds? GetFeed(string? feedName) => GetAllFeeds().FirstOrDefault(f => string.Equals(f.Feed_Name, feedName, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the feeds ordered by name; inactive feeds are left out unless
    /// <paramref name="includeInactive"/> is true.
    /// </summary>
    public static IReadOnlyList<Data.Tables.Feeds> GetFeeds(bool includeInactive = true)
    {
        var feeds = GetAllFeeds();
        return includeInactive ? feeds : feeds.Where(f => f.Active_Indicator).ToList();
    }
    /// <summary>
    /// Returns the feeds on which the current user may perform <paramref name="task"/>.
    /// </summary>
    public static IEnumerable<Data.Tables.Feeds> GetAuthorizedFeeds(ProGetSecuredTask task = ProGetSecuredTask.Feeds_ViewFeed, bool includePool = true)
    {
        return GetFeeds(includePool).Where(f => WebUserContext.IsAuthorizedForTask(task, f.Feed_Id, f.FeedGroup_Id));
    }
    /// <summary>
    /// Returns the feed's sizes and counts from the dashboard, or null when it has none.
    /// </summary>
    public static Data.Tables.DashboardFeeds? GetFeedDashboard(int feedId)
    {
        return DB.Dashboards_GetDashboardInfo(0, true).DashboardFeeds.FirstOrDefault(f => f.Feed_Id == feedId);
    }

    private static IReadOnlyList<Data.Tables.Feeds> GetAllFeeds()
    {
        return allFeeds ??= DB.Context.Default.Feeds_GetFeeds(true).OrderBy(f => f.Feed_Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
