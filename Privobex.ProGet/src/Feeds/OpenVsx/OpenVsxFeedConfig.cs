/*
 * Keeps an Ed25519 private key as an encrypted persisted feed setting, from which it derives the
 * raw public key and signs data. GenerateKey must have stored a key before SignData runs.
 */
using Privobex.Serialization;
using NSec.Cryptography;

#nullable enable

namespace Privobex.ProGet.Feeds.OpenVsx;

public sealed class OpenVsxFeedConfig : FeedConfig
{
    [Persistent(Encrypted = true)]
    public byte[]? FeedSigningKey { get; set; }

    public void GenerateKey()
    {
        var algorithm = SignatureAlgorithm.Ed25519;
        // Plaintext export is allowed so the next line can write out the raw private key bytes.
        using var key = Key.Create(algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        this.FeedSigningKey = key.Export(KeyBlobFormat.RawPrivateKey);
    }

    public byte[]? GetPublicKey()
    {
        // A null or empty key returns null without trying an import.
        if (this.FeedSigningKey is { Length: > 0 })
        {
            using var privateKey = Key.Import(SignatureAlgorithm.Ed25519, this.FeedSigningKey, KeyBlobFormat.RawPrivateKey);
            return privateKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        }

        return null;
    }

    public byte[] SignData(ReadOnlySpan<byte> data)
    {
        var algorithm = SignatureAlgorithm.Ed25519;
        // The stored key is imported again on each call.
        using var privateKey = Key.Import(algorithm, this.FeedSigningKey, KeyBlobFormat.RawPrivateKey);
        return algorithm.Sign(privateKey, data);
    }
}
