using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Settings of a RubyGems feed.
/// </summary>
public sealed class RubyGemsFeedConfig : FeedConfig
{
    /// <summary>
    /// Serves the deprecated /api/v1/dependencies endpoint; off unless turned on.
    /// </summary>
    [Persistent]
    public bool EnableDependenciesApi { get; set; }
}
