/*
 * Represents a Debian feed: it keeps the feed's PGP signing key in the feed config and writes
 * Debian Packages index text from local package rows plus connector indexes. Each package's
 * distro, component and architecture are stored in its package URL qualifier, which is built by
 * GetPUrl and read back by the index writer, the listing methods and LocalPackage; a missing
 * component means "main". WritePackageIndexAsync writes local packages first and records each name
 * and version, so a connector stanza with the same pair is skipped. Signing key changes are saved
 * to the feed row as serialized config XML.
 */
using System.Buffers;
using System.Buffers.Text;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.LilPgp;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;
using Privobex.UPack.Packaging;

namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// Represents a Debian package feed.
/// </summary>
public sealed partial class Debian2Feed : PackageFeed<FeedPackageVersions_Extended, Debian2Version, DebianControlHeader, IDebian2Package, Debian2Connector>
{
    /// <summary>
    /// UTF-8 field prefixes written before each value in a Packages stanza; each prefix already
    /// ends in ": ", so only the value and a newline follow it.
    /// </summary>
    private static ReadOnlySpan<byte> FilenameField => "Filename: "u8;
    private static ReadOnlySpan<byte> SizeField => "Size: "u8;
    private static ReadOnlySpan<byte> MD5sumField => "MD5sum: "u8;
    private static ReadOnlySpan<byte> SHA1Field => "SHA1: "u8;
    private static ReadOnlySpan<byte> SHA256Field => "SHA256: "u8;
    private static ReadOnlySpan<byte> SHA512Field => "SHA512: "u8;
    /// <summary>
    /// Used as a set of bytes by TrimEnd, so any trailing mix of CR and LF is removed, not just a
    /// "\r\n" pair.
    /// </summary>
    private static ReadOnlySpan<byte> TrimChars => "\r\n"u8;

    /// <summary>
    /// Initializes a new <see cref="Debian2Feed"/> instance from the provided feeds row.
    /// </summary>
    /// <param name="f">Feeds instance.</param>
    public Debian2Feed(Data.Tables.Feeds f) : base(f)
    {
    }

    /// <inheritdoc/>
    public override IEnumerable<string> PackageFileExtensions => [".deb"];
    /// <summary>
    /// Gets the feed config used by Debian feeds.
    /// </summary>
    public new DebianFeedConfig FeedConfig => (DebianFeedConfig)base.FeedConfig;
    /// <summary>
    /// Gets the URL where the public key can be downloaded.
    /// </summary>
    public string PublicKeyUrl => this.ApiEndpointUrl + "keys/" + Uri.EscapeDataString(this.FeedName) + ".asc";
    /// <inheritdoc/>
    public override string DefaultRootStoragePath => ProGetConfig.Storage.DebianPackagesLibrary;
    /// <inheritdoc/>
    public override bool HasMultiplePackagesPerVersion => true;
    /// <summary>
    /// Gets the Debian feed identified by the specified feed ID.
    /// </summary>
    /// <param name="feedId">Feed ID.</param>
    /// <returns>Debian feed if it exists; otherwise null.</returns>
    public static Debian2Feed? GetDebianFeed(int feedId)
    {
        var feed = DB.Feeds_GetFeed(feedId);
        // Returns null when no feed row exists.
        return feed == null ? null : new Debian2Feed(feed);
    }
    public static Debian2Feed? GetDebianFeed(string feedName)
    {
        var feed = DB.Feeds_GetFeed(feedName: feedName);
        return feed == null ? null : new Debian2Feed(feed);
    }

    public static PackageVersionId GetPUrl(string name, string version, string arch, string distro, string component)
    {
        // The default component "main" is left out of the qualifier, and LocalPackage and
        // GetStoragePath read a missing component back as "main".
        var qCom = string.IsNullOrEmpty(component) || component == "main"
            ? string.Empty
            : "&component=" + Uri.EscapeDataString(component);
        // E.g. arch amd64, distro bookworm, component contrib gives the qualifier
        // "arch=amd64&component=contrib&distro=bookworm"; with component main it is
        // "arch=amd64&distro=bookworm".
        return new PackageVersionId(new PackageNameId(FeedType.Debian2, name), version, $"arch={Uri.EscapeDataString(arch)}{qCom}&distro={Uri.EscapeDataString(distro)}");
    }

    public void GenerateNewSigningKey(DB.Context? db = null)
    {
        db ??= DB.Context.Default;

        // Creates a 4096-bit RSA key with no passphrase; SetSigningKey derives the user ID and
        // public key from it.
        var container = PgpMessage.Create(PgpRsaPrivateKeyPacket.CreatePrivateKey(4096));
        this.SetSigningKey(container, null, db);
    }

    public void SetSigningKey(PgpMessage? container, string? passphrase, DB.Context? db = null)
    {
        if (container == null)
        {
            // A null container removes the key ring, password and cached public key, and the
            // change is still saved below.
            this.FeedConfig.FeedSigningKeyRing = null;
            this.FeedConfig.SecretKeyPassword = null;
            this.FeedConfig.SignedPublicKey = null;
        }
        else
        {
            // Throws when the message holds no RSA private key that the passphrase opens, before
            // anything in the config has changed.
            if (!container.TryGetPacket<PgpRsaPrivateKeyPacket>(out var privateKey, passphrase))
                throw new ArgumentException("PGP message body did not contain a private key.");

            this.FeedConfig.FeedSigningKeyRing = container.RawBytes.ToArray();
            // An empty passphrase is stored as null.
            this.FeedConfig.SecretKeyPassword = string.IsNullOrEmpty(passphrase) ? null : passphrase;

            // The result is ignored; when there is no user ID packet, BuildPublicKey creates one.
            _ = container.TryGetPacket<PgpUserIdPacket>(out var userIdPacket);

            DateTime? signingKeyExpiration = null;
            // Expiration is the key's creation time plus its key lifetime; for example, created
            // Jan 1 with a 365-day lifetime expires the next Jan 1. With no lifetime the key never
            // expires.
            if (container.TryGetPacket<PgpSignaturePacket>(out var selfSig)
                && selfSig.KeyExpiresAfter is TimeSpan keyExpiresAfter)
            {
                signingKeyExpiration = privateKey.CreationTime.UtcDateTime + keyExpiresAfter;
            }

            // Always assigned, so a new key without a lifetime replaces any earlier expiration
            // with null.
            this.FeedConfig.SigningKeyExpiration = signingKeyExpiration;
            // The signed public key is cached here, so GetPublicKey can return it without signing
            // again.
            this.FeedConfig.SignedPublicKey = this.BuildPublicKey(privateKey, userIdPacket, signingKeyExpiration).ToArray();
        }

        db ??= DB.Context.Default;
        // Both branches end here, so clearing and setting the key are each saved to the feed row.
        db.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(this.FeedConfig));
    }
    public ReadOnlyMemory<byte> GetPublicKey()
    {
        // Uses the cached signed key first; the fallback below signs again on every call, and that
        // self-signature carries no expiration.
        if (this.FeedConfig.SignedPublicKey?.Length > 0)
            return this.FeedConfig.SignedPublicKey;

        if (this.FeedConfig.TryGetPrivateKey(out var privateKey, out var userIdPacket))
            return this.BuildPublicKey(privateKey, userIdPacket);

        // Empty memory when the feed has no key at all.
        return default;
    }
    public ReadOnlyMemory<byte> BuildPublicKey(PgpRsaPrivateKeyPacket privateKey, PgpUserIdPacket? userIdPacket, DateTime? expirationDate = null)
    {
        if (userIdPacket == null)
        {
            string? userIdName = null;

            string baseUrl = ProGetConfig.Web.BaseUrl;
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                // Matches an http or https scheme and the host at the start of the base URL; other
                // URLs do not match, and the name without a host below is used.
                var host = DnsNameRegex().Match(baseUrl);
                if (host.Success)
                {
                    userIdName = $"{this.FeedName}@{host.ValueSpan} (ProGet)";
                }
            }

            if (string.IsNullOrEmpty(userIdName))
            {
                userIdName = this.FeedName + " (ProGet)";
            }

            userIdPacket = new PgpUserIdPacket()
            {
                UserId = userIdName
            };
        }

        // The self-signature binds the user ID to the key with a SHA-256 hash and carries the
        // expiration when one is given.
        var selfSig = PgpSignaturePacket.SelfSignPublicKey(privateKey, userIdPacket, PgpHashAlgorithm.SHA256, expirationDate);
        // The message holds the public key, the user ID and the self-signature, in that order.
        var messageContainer = PgpMessage.Create(privateKey.GetPublicKeyPacket(), userIdPacket, selfSig);
        return messageContainer.RawBytes;
    }

    public async Task WritePackageIndexAsync(Stream output, string distro, string component, string architecture)
    {
        // Builds the same qualifier text used when the packages were stored (arch, optional
        // component, distro), so the lookup finds exactly this distro, component and architecture.
        var qual = GetPUrl("a", "1", architecture, distro, component).Qualifier.ToString();
        var localPackages = DB.FeedPackageVersions_GetPackageVersionsByQualifier(this.FeedId, qual);
        // Holds the name and version pairs already written, compared without case, so connectors
        // cannot add a duplicate stanza.
        var included = new HashSet<NameVersionKey>();

        // One scratch buffer is reused for every value; a SHA-512 digest needs 128 hex bytes.
        var buffer = new byte[1000];
        bool any = false;

        foreach (var version in localPackages)
        {
            // Writes a blank line between stanzas but none before the first one, because `any`
            // turns true only after a stanza starts.
            if (any)
                output.WriteByte((byte)'\n');
            any = true;

            // write the control section
            output.Write(version.Manifest_Bytes.AsSpan().TrimEnd(TrimChars));
            // Trimming the stored control text and then adding one newline lets the extra fields
            // follow directly in the same stanza.
            output.WriteByte((byte)'\n');

            output.Write(FilenameField);
            // E.g. bookworm, main, amd64, package foo, version 1.0-1 gives
            // "pool/bookworm/main/amd64/foo/foo_1.0-1_amd64.deb".
            var directoryPath = GetRelativeDownloadUrl(distro, component, architecture, version.Package_Name, version.Package_Version);
            var n = PrivobexLib.UTF8Encoding.GetBytes(directoryPath, buffer);
            WriteLineThenEnd(output, buffer.AsSpan(0, n));

            output.Write(SizeField);
            // Writes the size as decimal ASCII digits.
            Utf8Formatter.TryFormat(version.Package_Size, buffer, out n);
            WriteLineThenEnd(output, buffer.AsSpan(0, n));

            output.Write(MD5sumField);
            // Each hash is written as lowercase hex, two characters for each byte.
            n = CreateHexString(version.Hash_MD5_Bytes, buffer);
            WriteLineThenEnd(output, buffer.AsSpan(0, n));

            output.Write(SHA1Field);
            n = CreateHexString(version.Hash_SHA1_Bytes, buffer);
            WriteLineThenEnd(output, buffer.AsSpan(0, n));

            output.Write(SHA256Field);
            n = CreateHexString(version.Hash_SHA256_Bytes, buffer);
            WriteLineThenEnd(output, buffer.AsSpan(0, n));

            output.Write(SHA512Field);
            n = CreateHexString(version.Hash_SHA512_Bytes, buffer);
            WriteLineThenEnd(output, buffer.AsSpan(0, n));

            included.Add(new NameVersionKey(version.Package_Name, version.Package_Version));
        }

        foreach (var c in this.Connectors)
        {
            // A connector is used only when its distro matches, ignoring case; a connector with no
            // components listed serves every component.
            if (!string.Equals(c.Distro, distro, StringComparison.OrdinalIgnoreCase))
                continue;

            if (c.Components.Length > 0 && !c.Components.Contains(component, StringComparer.OrdinalIgnoreCase))
                continue;

            await foreach (var indexedStanza in c.GetIndexAsync(component, architecture).ConfigureAwait(false))
            {
                // Add returns false for a pair that is already present, so local packages take
                // precedence over connectors, and an earlier connector takes precedence over a
                // later one.
                if (included.Add(new NameVersionKey(indexedStanza.Name, indexedStanza.Version)))
                {
                    if (any)
                        output.WriteByte((byte)'\n');
                    any = true;
                    // Connector stanzas get only a Filename line after their control text, which
                    // points to this feed's pool path.
                    output.Write(indexedStanza.Control.AsSpan().TrimEnd(TrimChars));
                    output.WriteByte((byte)'\n');

                    output.Write(FilenameField);
                    var directoryPath = GetRelativeDownloadUrl(distro, component, architecture, indexedStanza.Name, indexedStanza.Version);
                    var n = PrivobexLib.UTF8Encoding.GetBytes(directoryPath, buffer);
                    WriteLineThenEnd(output, buffer.AsSpan(0, n));
                }
            }
        }

        static void WriteLineThenEnd(Stream s, ReadOnlySpan<byte> buffer)
        {
            s.Write(buffer);
            s.WriteByte((byte)'\n');
        }

        static int CreateHexString(ReadOnlySpan<byte> source, Span<byte> buffer)
        {
            for (int i = 0; i < source.Length; i++)
            {
                // The high nibble comes first; e.g. byte 0xA3 gives 'a' then '3'.
                buffer[i * 2] = GetHexChar(source[i] >> 4);
                buffer[i * 2 + 1] = GetHexChar(source[i] & 0xF);
            }

            // The number of bytes written, which is twice the hash length.
            return source.Length * 2;
        }

        // Maps 0 to 9 to '0' to '9' and 10 to 15 to 'a' to 'f'.
        static byte GetHexChar(int n) => (byte)(n < 10 ? '0' + n : 'a' + n - 10);
    }

    /// <summary>
    /// Lazy iterator that yields each new pair as soon as it is found, local qualifiers first and
    /// connector indexes second.
    /// </summary>
    public IEnumerable<(string Component, string Architecture)> GetComponentsAndArchitectures(string distro)
    {
        // The tuple set uses default string equality, so pairs that differ only in case are both
        // yielded.
        var results = new HashSet<(string Component, string Architecture)>();

        var uniqueQualifiers = DB.FeedPackageVersions_GetUniqueQualifiers(this.FeedId);
        foreach (var q in uniqueQualifiers)
        {
            var pUrlQualifier = new PUrlQualifier(q.Qualifier_Text);
            // Qualifiers of other distros are skipped, ignoring case.
            if (!string.Equals(pUrlQualifier["distro"], distro, StringComparison.OrdinalIgnoreCase))
                continue;

            // A qualifier without a component counts as "main", in the same way GetPUrl leaves it
            // out.
            var item = (pUrlQualifier["component"].CoalesceString("main"), pUrlQualifier["arch"]);
            if (results.Add(item))
            {
                yield return item;
            }
        }

        foreach (var c in this.Connectors)
        {
            if (!string.Equals(c.Distro, distro, StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var item in c.GetIndexedComponentsAndArchitectures())
            {
                if (results.Add(item))
                {
                    yield return item;
                }
            }
        }
    }

    public IEnumerable<string> GetDistros()
    {
        // Distro names that differ only in case are returned once; the first spelling added is
        // kept.
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var uniqueQualifiers = DB.FeedPackageVersions_GetUniqueQualifiers(this.FeedId);
        foreach (var q in uniqueQualifiers)
        {
            var pUrlQualifier = new PUrlQualifier(q.Qualifier_Text);
            results.Add(pUrlQualifier["distro"]);
        }

        foreach (var c in this.Connectors)
        {
            results.Add(c.Distro);
        }

        return results;
    }

    /// <summary>
    /// Unlike GetStoragePath, the file name here ends with the architecture, e.g.
    /// foo_1.0-1_amd64.deb.
    /// </summary>
    internal static string GetRelativeDownloadUrl(string distro, string component, string architecture, string name, string version)
        => $"pool/{distro}/{component}/{architecture}/{name}/{name}_{version}_{architecture}.deb";

    [GeneratedRegex("\\Ahttps?://(?<1>[^/]+)", RegexOptions.ExplicitCapture)]
    private static partial Regex DnsNameRegex();

    /// <inheritdoc/>
    protected override string GetStoragePath(PackageVersionId purl)
        => $"{purl.Qualifier["distro"]}/{purl.Qualifier["component"].CoalesceString("main")}/{purl.Qualifier["arch"]}/{purl.Name.Name}/{purl.Name.Name}_{purl.Version}.deb";

    /// <inheritdoc/>
    protected override IDebian2Package GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row);

    /// <inheritdoc/>
    private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f)
    {
        // Makes sure the config is a DebianFeedConfig, which the FeedConfig property casts to.
        return base.CreateFeedConfig(f).EnsureType<DebianFeedConfig>();
    }
    /// <inheritdoc/>
    private protected override void InitializeAfterCreate(DB.Context db)
    {
        // Every newly created feed gets a new signing key, saved through the same database
        // context.
        this.GenerateNewSigningKey(db);
    }

    /// <summary>
    /// Key for deduplicating index stanzas; name and version are both compared without case.
    /// </summary>
    private readonly struct NameVersionKey : IEquatable<NameVersionKey>
    {
        public NameVersionKey(string name, string version)
        {
            this.Name = name;
            this.Version = version;
        }

        public string Name { get; }
        public string Version { get; }

        public bool Equals(NameVersionKey other)
        {
            return string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals([NotNullWhen(true)] object? obj) => obj is NameVersionKey key && this.Equals(key);
        /// <summary>
        /// Hashes with the same case-insensitive comparer that Equals uses, so keys that are equal
        /// get equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name), StringComparer.OrdinalIgnoreCase.GetHashCode(this.Version));
    }

    private sealed class LocalPackage : LocalPackageMetadata, IDebian2Package
    {
        public LocalPackage(FeedPackageVersions_Extended row)
            : base(row)
        {
        }

        /// <summary>
        /// Distro, component and architecture are read from the package URL qualifier that GetPUrl
        /// wrote.
        /// </summary>
        public string Component => this.PUrl.Qualifier["component"].CoalesceString("main");
        public string Architecture => this.PUrl.Qualifier["arch"];
        public string Distro => this.PUrl.Qualifier["distro"];

        public FormattedText Description => IDebian2Package.GetDescription(this.Manifest.Control);
        public override string Summary => IDebian2Package.GetSummary(this.Manifest.Control);
        /// <summary>
        /// Looks the field up in the package's control data and gives no value when the field is
        /// missing.
        /// </summary>
        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out string value) => this.Manifest.Control.TryGetValue(name, out value);
    }
}
