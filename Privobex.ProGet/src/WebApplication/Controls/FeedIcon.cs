/*
 * Builds a span with the feed-icon class plus a second class derived from a feed type name.
 * GetFeedCssClass renames three types and lowercases all other names.
 */
using Privobex.Documentation;
using Privobex.ProGet.Feeds;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls;

/// <summary>
/// Used to show an icon indicating the package type, such as NUGET-Logo or Docker.
/// </summary>
internal sealed class FeedIcon : Span
{
    public FeedIcon(FeedType feedType)
    {
        this.Classes.Add("feed-icon");
        this.Classes.Add(FeedIcon.GetFeedCssClass(feedType.ToString()));
    }
    public FeedIcon(string feedTypeName)
    {
        this.Classes.Add("feed-icon");
        var fType = FeedIcon.GetFeedCssClass(feedTypeName);
        // A null name maps to null, so only feed-icon is added.
        if (fType != null)
            this.Classes.Add(fType);
    }

    /// <summary>
    /// For example, 'Maven2' gives 'maven', 'Debian2' gives 'debian', and 'NuGet' gives 'nuget'.
    /// </summary>
    public static string GetFeedCssClass(string feedTypeName)
        => feedTypeName switch
        {
            "Maven2" => "maven",
            "Universal" => "proget",
            "Debian2" => "debian",
            _ => feedTypeName?.ToLower(),
        };

    /// <summary>
    /// Ecosystem names go through the same mapping as feed type names.
    /// </summary>
    public static FeedIcon FromVulnEcosystem(string ecosystemName) => new(ecosystemName);
}
