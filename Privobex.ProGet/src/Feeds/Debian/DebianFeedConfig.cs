using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Debian;

/// <summary>
/// Settings of a legacy Debian feed.
/// </summary>
public sealed class DebianFeedConfig : FeedConfig
{
    /// <summary>
    /// The feed's PGP secret key ring, used to sign Release files; kept only in encrypted form.
    /// </summary>
    [Persistent(Encrypted = true)]
    public byte[]? SecretKeys { get; set; }
}
