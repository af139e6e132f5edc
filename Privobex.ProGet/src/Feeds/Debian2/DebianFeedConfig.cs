using System.Diagnostics.CodeAnalysis;
using Privobex.LilPgp;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// Settings of a Debian feed: its signing key, extra Release file headers and how often the
/// package indexes are rebuilt.
/// </summary>
public sealed class DebianFeedConfig : FeedConfig
{
    /// <summary>
    /// The PGP message holding the private signing key (and its user id); kept only in encrypted form.
    /// </summary>
    [Persistent(Encrypted = true)]
    public byte[]? FeedSigningKeyRing { get; set; }
    /// <summary>
    /// Passphrase of the private key in <see cref="FeedSigningKeyRing"/>; null when it has none.
    /// </summary>
    [Persistent(Encrypted = true)]
    public string? SecretKeyPassword { get; set; }
    /// <summary>
    /// The published public key, signed with the stored expiration.
    /// </summary>
    [Persistent]
    public byte[]? SignedPublicKey { get; set; }
    [Persistent]
    public DateTime? SigningKeyExpiration { get; set; }
    /// <summary>
    /// Extra "Name: value" lines written into each Release file.
    /// </summary>
    [Persistent]
    public Dictionary<string, string>? AdditionalHeaders { get; set; }
    /// <summary>
    /// Minutes between background rebuilds of the package indexes; 0 builds them on request.
    /// </summary>
    [Persistent]
    public int IndexPollRate { get; set; }

    public bool TryGetPrivateKey([NotNullWhen(true)] out PgpRsaPrivateKeyPacket? privateKey, out PgpUserIdPacket? userIdPacket) => this.TryGetPrivateKey(out privateKey, out userIdPacket, out _);
    /// <summary>
    /// Reads the private key from the key ring. Returns false with a null error when no key is
    /// stored, and false with the reason when a stored key cannot be read.
    /// </summary>
    public bool TryGetPrivateKey([NotNullWhen(true)] out PgpRsaPrivateKeyPacket? privateKey, out PgpUserIdPacket? userIdPacket, out string? error)
    {
        privateKey = null;
        userIdPacket = null;
        error = null;

        if (this.FeedSigningKeyRing is not { Length: > 0 })
            return false;

        try
        {
            var message = new PgpMessage(this.FeedSigningKeyRing);
            if (!message.TryGetPacket(out privateKey, this.SecretKeyPassword))
            {
                error = "The key ring has no private key that opens with the stored passphrase.";
                return false;
            }

            message.TryGetPacket(out userIdPacket);
            return true;
        }
        catch (Exception ex)
        {
            privateKey = null;
            error = ex.Message;
            return false;
        }
    }
}
