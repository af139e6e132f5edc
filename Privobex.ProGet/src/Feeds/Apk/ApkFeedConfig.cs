/*
 * Holds the APK feed's signing key, persisted encrypted, and optional key name.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Apk;

public sealed class ApkFeedConfig : FeedConfig
{
    [Persistent(Encrypted = true)]
    public byte[] FeedSigningRsaKey { get; set; }
    [Persistent]
    public string FeedSigningRsaKeyName { get; set; }
}
