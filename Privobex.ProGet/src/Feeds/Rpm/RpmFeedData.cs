/*
 * Stores whether keys are managed manually, plus the secret key bytes, which are persisted
 * encrypted.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Rpm;

public sealed class RpmFeedData
{
    [Persistent]
    public bool ManualKeyManagement { get; set; }
    [Persistent(Encrypted = true)]
    public byte[]? SecretKeys { get; set; }

}
