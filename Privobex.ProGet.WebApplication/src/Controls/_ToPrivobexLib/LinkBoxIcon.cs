/*
 * Maps a feed type to the icon class name used for link boxes.
 */
using Privobex.ProGet.Feeds;

#nullable enable

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;


public class LinkBoxIcon
{
    public class Classes
    {
        /// <summary>
        /// Return an icon class name form a feed type.
        /// </summary>
        /// <example>LinkBoxIcon.Classes.FromFeedType(FeedType.Maven)</example>
        public static string FromFeedType(FeedType feedType)
        {
            // Maven, NuGet and Debian are mapped explicitly, and NuGet maps to "proget". Every
            // other type falls back to its enum name in lower case.
            return feedType switch
            {
                FeedType.Maven => "maven",
                FeedType.NuGet => "proget",
                FeedType.Debian => "debian",
                _ => feedType.ToString().ToLower()
            };
        }
    }
}
