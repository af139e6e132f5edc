using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The Debian, RPM and APK feed endpoints behind the licence, with their signing keys: packages
/// built here in their formats' own layouts, sent and fetched with the requests apt, dnf and apk
/// send; the index signatures checked against the public key each feed serves.
/// </summary>
[Collection("shared configuration")]
public sealed class DebianRpmApkTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // ---- Debian

    [Fact]
    public async Task DebianFeedTakesADebAndServesSignedIndexesAndThePool()
    {
        // As the feed-create page and the management API do; a new Debian feed makes its own key.
        var feedId = Feed.CreateNewFeed("deb-feed", "Debian2", new DebianFeedConfig());
        FeedCache.Invalidate();
        using var http = AdminClient();

        var deb = Deb("hello-test", "1.0-1", "amd64");
        var upload = await http.PutAsync("debian/deb-feed/upload/stable/main", new ByteArrayContent(deb));
        Assert.True(upload.StatusCode == HttpStatusCode.Created, await upload.Content.ReadAsStringAsync());

        var key = await http.GetStringAsync("debian/deb-feed/keys/deb-feed.asc");
        Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----", key);

        var release = await GetBytesAsync(http, "debian/deb-feed/dists/stable/Release");
        var releaseText = Encoding.UTF8.GetString(release);
        Assert.Contains("Components: main", releaseText);
        Assert.Contains("Architectures: amd64", releaseText);

        var packages = await GetBytesAsync(http, "debian/deb-feed/dists/stable/main/binary-amd64/Packages");
        var packagesGz = await GetBytesAsync(http, "debian/deb-feed/dists/stable/main/binary-amd64/Packages.gz");
        Assert.Equal(packages, Gunzip(packagesGz));
        // The Release file names both index files with their sizes and SHA-256 digests.
        Assert.Matches($" {Convert.ToHexStringLower(SHA256.HashData(packages))} +{packages.Length} main/binary-amd64/Packages\n", releaseText);
        Assert.Matches($" {Convert.ToHexStringLower(SHA256.HashData(packagesGz))} +{packagesGz.Length} main/binary-amd64/Packages.gz\n", releaseText);

        var stanza = Encoding.UTF8.GetString(packages);
        Assert.Contains("Package: hello-test\nVersion: 1.0-1\nArchitecture: amd64\n", stanza);
        Assert.Contains($"SHA256: {Convert.ToHexStringLower(SHA256.HashData(deb))}\n", stanza);
        var fileName = Regex.Match(stanza, "^Filename: (.+)$", RegexOptions.Multiline).Groups[1].Value;
        Assert.Equal("pool/stable/main/amd64/hello-test/hello-test_1.0-1_amd64.deb", fileName);
        Assert.Equal(deb, await GetBytesAsync(http, "debian/deb-feed/" + fileName));

        // Release.gpg signs the Release bytes; InRelease holds them clear-signed.
        var publicKey = ReadPublicKey(key);
        var detached = ReadSignature(await GetBytesAsync(http, "debian/deb-feed/dists/stable/Release.gpg"));
        detached.InitVerify(publicKey);
        detached.Update(release);
        Assert.True(detached.Verify());

        var (clearText, inline) = ReadClearSigned(await http.GetStringAsync("debian/deb-feed/dists/stable/InRelease"));
        Assert.Equal(releaseText, clearText);
        // apt splits the message and gives gpgv the text with LF line endings: a text signature
        // (canonical CRLF hashing) verifies it.
        Assert.Equal(PgpSignature.CanonicalTextDocument, inline.SignatureType);
        inline.InitVerify(publicKey);
        inline.Update(Encoding.UTF8.GetBytes(clearText));
        Assert.True(inline.Verify());

        Assert.Single(DB.FeedPackageVersions_GetPackageVersionsByQualifier(feedId, "arch=amd64&distro=stable"));
    }

    [Fact]
    public async Task DebianKeyPagesDeleteGenerateAndSetTheKeyExpiration()
    {
        var feedId = Feed.CreateNewFeed("deb-keys", "Debian2", new DebianFeedConfig());
        FeedCache.Invalidate();
        using var http = await app.SignInAsync();
        using var api = AdminClient();
        var firstKey = ReadPublicKey(await api.GetStringAsync("debian/deb-keys/keys/deb-keys.asc"));
        Assert.Contains(Convert.ToHexString(firstKey.GetFingerprint()), await HomeAndAccountTests.GetPageAsync(http, $"debian2-feeds/configure-key?FeedId={feedId}"));

        var delete = await HomeAndAccountTests.GetPageAsync(http, $"debian2-feeds/delete-key?FeedId={feedId}");
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"debian2-feeds/delete-key?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(delete, "Yes, Delete Key"), "click"))).StatusCode);
        Assert.Null(Debian2Feed.GetDebianFeed(feedId)!.FeedConfig.FeedSigningKeyRing);
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("debian/deb-keys/keys/deb-keys.asc")).StatusCode);

        var configure = await HomeAndAccountTests.GetPageAsync(http, $"debian2-feeds/configure-key?FeedId={feedId}");
        Assert.Contains("Feed does not have a signing key", configure);
        var generate = await http.PostAsync($"debian2-feeds/configure-key?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(configure, "Generate Key"), "click"));
        Assert.Equal(HttpStatusCode.Found, generate.StatusCode);
        var secondKey = ReadPublicKey(await api.GetStringAsync("debian/deb-keys/keys/deb-keys.asc"));
        Assert.NotEqual(firstKey.GetFingerprint(), secondKey.GetFingerprint());
        Assert.Equal(4096, secondKey.BitStrength);
        Assert.Equal(0, secondKey.GetValidSeconds());

        // A date not after today is refused; a later one re-signs the served key with it.
        var expiration = await HomeAndAccountTests.GetPageAsync(http, $"debian2-feeds/set-key-expiration?FeedId={feedId}");
        var save = HomeAndAccountTests.ButtonId(expiration, "Save and Update Public Key");
        var dateField = HomeAndAccountTests.FieldNames(expiration).Single();
        var refused = await http.PostAsync($"debian2-feeds/set-key-expiration?FeedId={feedId}", LicensedWebApplication.PageForm(save, "click", (dateField, DateTime.UtcNow.ToString("yyyy-MM-dd"))));
        Assert.Contains("Invalid expiration date", await refused.Content.ReadAsStringAsync());
        var expires = DateTime.UtcNow.Date.AddDays(30);
        var saved = await http.PostAsync($"debian2-feeds/set-key-expiration?FeedId={feedId}", LicensedWebApplication.PageForm(save, "click", (dateField, expires.ToString("yyyy-MM-dd"))));
        Assert.Equal(HttpStatusCode.Found, saved.StatusCode);
        Assert.Equal(expires, Debian2Feed.GetDebianFeed(feedId)!.FeedConfig.SigningKeyExpiration);
        var renewed = ReadPublicKey(await api.GetStringAsync("debian/deb-keys/keys/deb-keys.asc"));
        Assert.Equal(secondKey.GetFingerprint(), renewed.GetFingerprint());
        Assert.Equal(expires, renewed.CreationTime.AddSeconds(renewed.GetValidSeconds()));
    }

    [Fact]
    public async Task DebianUploadNeedsDistroComponentAndAControlFileAndUnknownFilesAre404()
    {
        Feed.CreateNewFeed("deb-errors", "Debian2", new DebianFeedConfig());
        FeedCache.Invalidate();
        using var http = AdminClient();

        var noComponent = await http.PutAsync("debian/deb-errors/upload/stable", new ByteArrayContent(Deb("p", "1", "all")));
        Assert.Equal(HttpStatusCode.NotFound, noComponent.StatusCode);
        Assert.Contains("upload/<distro>/<component>", await noComponent.Content.ReadAsStringAsync());

        var notAr = await http.PutAsync("debian/deb-errors/upload/stable/main", new ByteArrayContent("PK\x03\x04 not a deb"u8.ToArray()));
        // The upload handler passes the reader's refusal on as a server error with its message.
        Assert.Equal(HttpStatusCode.InternalServerError, notAr.StatusCode);
        Assert.Contains("ar archive expected", await notAr.Content.ReadAsStringAsync());
        var noControl = await http.PutAsync("debian/deb-errors/upload/stable/main", new ByteArrayContent([.. "!<arch>\n"u8, .. Encoding.ASCII.GetBytes($"{"debian-binary",-16}{"0",-12}{"0",-6}{"0",-6}{"100644",-8}{4,-10}`\n2.0\n")]));
        Assert.Equal(HttpStatusCode.InternalServerError, noControl.StatusCode);
        Assert.Contains("no control archive", await noControl.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("debian/deb-errors/dists/stable/Release")).StatusCode);

        Assert.Equal(HttpStatusCode.Created, (await http.PostAsync("debian/deb-errors/upload/stable/main", new ByteArrayContent(Deb("p", "1", "all")))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("debian/deb-errors/pool/stable/main/all/p/p_1_all.deb")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("debian/deb-errors/pool/stable/main/all/p/p_2_all.deb")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("debian/deb-errors/dists/stable/main/binary-all/Packages.xz")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("debian/deb-errors/dists/stable/main/binary-amd64/Packages")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("debian/deb-errors/dists/testing/Release")).StatusCode);
        // Anonymous users have no view right on a new installation: apt is asked for credentials.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("debian/deb-errors/dists/stable/Release")).StatusCode);
    }

    // ---- helpers

    private HttpClient AdminClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        return http;
    }

    private static async Task<byte[]> GetBytesAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        var body = await response.Content.ReadAsByteArrayAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"GET {url}: {(int)response.StatusCode} {Encoding.UTF8.GetString(body)}");
        return body;
    }

    private static byte[] Gunzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            gz.CopyTo(output);
        return output.ToArray();
    }

    private static PgpPublicKey ReadPublicKey(string armored)
    {
        using var input = PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(armored)));
        return new PgpPublicKeyRingBundle(input).GetKeyRings().Single().GetPublicKey();
    }

    private static PgpSignature ReadSignature(byte[] armored)
    {
        using var input = PgpUtilities.GetDecoderStream(new MemoryStream(armored));
        return ((PgpSignatureList)new PgpObjectFactory(input).NextPgpObject())[0];
    }

    /// <summary>
    /// The signed text of a clear-signed message (dash-escaping undone, lines joined by '\n') and
    /// its signature.
    /// </summary>
    private static (string Text, PgpSignature Signature) ReadClearSigned(string message)
    {
        var match = Regex.Match(message, @"\A-----BEGIN PGP SIGNED MESSAGE-----\r?\nHash: SHA256\r?\n\r?\n(?<text>.*?)\r?\n(?<sig>-----BEGIN PGP SIGNATURE-----.*)\z", RegexOptions.Singleline);
        Assert.True(match.Success, message);
        var text = string.Join('\n', match.Groups["text"].Value.Split('\n').Select(l => l.TrimEnd('\r')).Select(l => l.StartsWith("- ") ? l[2..] : l));
        return (text, ReadSignature(Encoding.ASCII.GetBytes(match.Groups["sig"].Value)));
    }

    /// <summary>
    /// A .deb as dpkg-deb builds it: an ar archive of debian-binary, control.tar.gz (./control)
    /// and data.tar.gz.
    /// </summary>
    internal static byte[] Deb(string name, string version, string arch)
    {
        var control = $"Package: {name}\nVersion: {version}\nArchitecture: {arch}\nMaintainer: Test <test@example.com>\nInstalled-Size: 1\nSection: misc\nPriority: optional\nDescription: a package made by a test\n A longer description.\n";
        var controlTar = TarGz(("./", null), ("./control", control));
        var dataTar = TarGz(("./", null), ("./usr/", null), ("./usr/share/", null), ("./usr/share/doc/", null), ($"./usr/share/doc/{name}/", null), ($"./usr/share/doc/{name}/README", "made by a test\n"));

        using var ar = new MemoryStream();
        ar.Write("!<arch>\n"u8);
        foreach (var (member, data) in new[] { ("debian-binary", "2.0\n"u8.ToArray()), ("control.tar.gz", controlTar), ("data.tar.gz", dataTar) })
        {
            ar.Write(Encoding.ASCII.GetBytes($"{member,-16}{"0",-12}{"0",-6}{"0",-6}{"100644",-8}{data.Length,-10}`\n"));
            ar.Write(data);
            if (data.Length % 2 == 1)
                ar.WriteByte((byte)'\n');
        }
        return ar.ToArray();
    }

    /// <summary>
    /// A gzipped tar of the given entries: a null content makes a directory.
    /// </summary>
    private static byte[] TarGz(params (string Name, string? Content)[] entries)
    {
        using var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var tar = new TarWriter(gz, TarEntryFormat.Gnu))
        {
            foreach (var (entryName, content) in entries)
            {
                var entry = new GnuTarEntry(content == null ? TarEntryType.Directory : TarEntryType.RegularFile, entryName)
                {
                    Mode = content == null ? (UnixFileMode)0b111_101_101 : (UnixFileMode)0b110_100_100,
                    ModificationTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero)
                };
                if (content != null)
                    entry.DataStream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                tar.WriteEntry(entry);
            }
        }
        return output.ToArray();
    }
}
