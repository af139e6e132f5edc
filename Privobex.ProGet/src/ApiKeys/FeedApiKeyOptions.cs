/*
 * Holds the settings for a feed-scoped API key: the feed and feed-group IDs it covers and four
 * permission flags, each property bound to a serialized name.
 */
using System;
using Privobex.Serialization;

namespace Privobex.ProGet.ApiKeys
{
    /// <summary>
    /// Some properties also take an alias, and the feedIds alias names AbilityIdListConverter as
    /// its converter type.
    /// </summary>
    [Serializable]
    public sealed record FeedApiKeyOptions(
        [property:SerializedName("feedIds"), SerializedAlias("abilities", typeof(AbilityIdListConverter), removeAfter: 26)] int[] FeedIds,
        [property:SerializedName("feedGroupIds")] int[] FeedGroupIds,
        [property:SerializedName("downloadAndView"), SerializedAlias("downloadAndView")] bool DownloadAndView,
        [property:SerializedName("add"), SerializedAlias("upload")] bool Add,
        [property:SerializedName("promote")] bool Promote,
        [property:SerializedName("overwriteAndDelete"), SerializedAlias("overrideAndDelete")] bool OverwriteAndDelete
    ) : ApiKeyTypeOptions
    {
    }
}
