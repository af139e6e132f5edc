using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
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

    // ---- RPM

    [Fact]
    public async Task RpmFeedTakesAnRpmAndServesRepodataAndThePackage()
    {
        var feedId = Feed.CreateNewFeed("rpm-feed", "RPM", new FeedConfig());
        FeedCache.Invalidate();
        using var http = AdminClient();

        var rpm = Rpm("hello-rpm", "1.2", "3", "x86_64");
        var upload = await http.PutAsync("rpm/rpm-feed/", new ByteArrayContent(rpm));
        Assert.True(upload.IsSuccessStatusCode, await upload.Content.ReadAsStringAsync());

        var repomd = XDocument.Parse(await http.GetStringAsync("rpm/rpm-feed/repodata/repomd.xml"));
        XNamespace repo = "http://linux.duke.edu/metadata/repo";
        var data = repomd.Root!.Elements(repo + "data").ToDictionary(d => (string)d.Attribute("type")!);
        Assert.Equal(["filelists", "other", "primary"], data.Keys.Order());
        var files = new Dictionary<string, XDocument>();
        foreach (var (type, entry) in data)
        {
            // Each file is fetched where repomd.xml points, and its digests and sizes are the
            // ones repomd.xml gives.
            var gz = await GetBytesAsync(http, "rpm/rpm-feed/" + (string)entry.Element(repo + "location")!.Attribute("href")!);
            var xml = Gunzip(gz);
            Assert.Equal((string)entry.Element(repo + "checksum")!, Convert.ToHexStringLower(SHA256.HashData(gz)));
            Assert.Equal((string)entry.Element(repo + "open-checksum")!, Convert.ToHexStringLower(SHA256.HashData(xml)));
            Assert.Equal((long)entry.Element(repo + "size")!, gz.Length);
            Assert.Equal((long)entry.Element(repo + "open-size")!, xml.Length);
            files[type] = XDocument.Load(new MemoryStream(xml));
        }

        XNamespace common = "http://linux.duke.edu/metadata/common", rpmNs = "http://linux.duke.edu/metadata/rpm";
        var package = files["primary"].Root!.Element(common + "package")!;
        Assert.Equal("hello-rpm", (string)package.Element(common + "name")!);
        Assert.Equal(("1.2", "3"), ((string)package.Element(common + "version")!.Attribute("ver")!, (string)package.Element(common + "version")!.Attribute("rel")!));
        Assert.Equal("a package made by a test", (string)package.Element(common + "summary")!);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(rpm)), (string)package.Element(common + "checksum")!);
        Assert.Equal("/usr/bin/hello-rpm", (string)package.Element(common + "format")!.Element(common + "file")!);
        Assert.Equal("MIT", (string)package.Element(common + "format")!.Element(rpmNs + "license")!);
        Assert.Contains("/usr/bin/hello-rpm", files["filelists"].ToString());

        var href = (string)package.Element(common + "location")!.Attribute("href")!;
        Assert.Equal("packages/x86_64/hello-rpm/hello-rpm-1.2-3.x86_64.rpm", href);
        Assert.Equal(rpm, await GetBytesAsync(http, "rpm/rpm-feed/" + href));
        Assert.Equal(rpm, await GetBytesAsync(http, "rpm/rpm-feed/packages/hello-rpm-1.2-3.x86_64.rpm"));
        Assert.Single(DB.FeedPackageVersions_GetPackageVersionsByQualifier(feedId, "arch=x86_64"));
    }

    [Fact]
    public async Task RpmFeedRefusesAnInvalidRpmKeepsAFreshIndexAndHasNoSignature()
    {
        Feed.CreateNewFeed("rpm-rules", "RPM", new FeedConfig());
        FeedCache.Invalidate();
        using var http = AdminClient();

        var invalid = await http.PostAsync("rpm/rpm-rules/", new ByteArrayContent(Deb("not-rpm", "1", "all")));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Contains("invalid RPM file", await invalid.Content.ReadAsStringAsync());

        Assert.True((await http.PutAsync("rpm/rpm-rules/", new ByteArrayContent(Rpm("first", "1.0", "1", "noarch")))).IsSuccessStatusCode);
        var repomd = await http.GetStringAsync("rpm/rpm-rules/repodata/repomd.xml");
        // Uploads mark the index dirty; it is rebuilt once it has been dirty for 30 seconds, so
        // a burst of uploads shares one rebuild and the index read meanwhile is the last one built.
        Assert.True((await http.PutAsync("rpm/rpm-rules/", new ByteArrayContent(Rpm("second", "1.0", "1", "noarch")))).IsSuccessStatusCode);
        Assert.Equal(repomd, await http.GetStringAsync("rpm/rpm-rules/repodata/repomd.xml"));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("rpm/rpm-rules/packages/noarch/second/second-1.0-1.noarch.rpm")).StatusCode);

        // The feed signs nothing: neither repomd.xml.asc nor a public key is served.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("rpm/rpm-rules/repodata/repomd.xml.asc")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("rpm/rpm-rules/repodata/repo.pub")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("rpm/rpm-rules/repodata/..%2F..%2Fpackages%2Ffirst-1.0-1.noarch.rpm")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("rpm/rpm-rules/packages/noarch/first/first-2.0-1.noarch.rpm")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("rpm/rpm-rules/repodata/repomd.xml")).StatusCode);
    }

    // ---- APK

    [Fact]
    public async Task ApkFeedKeyPageUploadAndSignedIndex()
    {
        // A feed row with no key yet: its index goes out unsigned until the key page makes one.
        var feedId = DB.Feeds_CreateFeed("apk-feed", "APK", null)!.Value;
        FeedCache.Invalidate();
        using var api = AdminClient();
        var apk = Apk("hello-apk", "1.0-r0", "x86_64");
        var upload = await api.PutAsync("apk/apk-feed/", new ByteArrayContent(apk));
        Assert.True(upload.StatusCode == HttpStatusCode.Created, await upload.Content.ReadAsStringAsync());
        Assert.Null(ReadApkIndex(await GetBytesAsync(api, "apk/apk-feed/x86_64/APKINDEX.tar.gz")).Signature);
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("apk/apk-feed/keys/apk-feed@proget.rsa.pub")).StatusCode);

        using var http = await app.SignInAsync();
        var page = await HomeAndAccountTests.GetPageAsync(http, $"apk-feeds/configure-key?FeedId={feedId}");
        Assert.Contains("Feed does not have a signing key", page);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"apk-feeds/configure-key?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(page, "Generate Key"), "click"))).StatusCode);
        page = await HomeAndAccountTests.GetPageAsync(http, $"apk-feeds/configure-key?FeedId={feedId}");
        Assert.Contains("keys/apk-feed%40proget.rsa.pub", page);
        var saved = await http.PostAsync($"apk-feeds/configure-key?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(page, "Save"), "click", (HomeAndAccountTests.FieldNames(page).Single(), "builder@example.org")));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        // The index is signed (RSA, SHA-1 of its data member) with the key served under the name
        // the signature entry gives.
        var index = ReadApkIndex(await GetBytesAsync(api, "apk/apk-feed/x86_64/APKINDEX.tar.gz"));
        Assert.Equal(".SIGN.RSA.builder@example.org.rsa.pub", index.Signature!.Value.Name);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(await api.GetStringAsync("apk/apk-feed/keys/builder@example.org.rsa.pub"));
        Assert.True(rsa.VerifyData(index.Data, index.Signature.Value.Value, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

        Assert.Equal("apk-feed", index.Files["DESCRIPTION"]);
        var entry = index.Files["APKINDEX"];
        Assert.Contains($"C:Q1{Convert.ToBase64String(SHA1.HashData(apk.AsSpan(0, ControlLength(apk))))}\n", entry);
        Assert.Contains($"P:hello-apk\nV:1.0-r0\nA:x86_64\nS:{apk.Length}\nI:15\nT:a package made by a test\n", entry);
        Assert.Contains("D:musl so:libc.musl-x86_64.so.1\n", entry);

        Assert.Equal(apk, await GetBytesAsync(api, "apk/apk-feed/x86_64/hello-apk-1.0-r0.apk"));
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("apk/apk-feed/aarch64/hello-apk-1.0-r0.apk")).StatusCode);
        Assert.DoesNotContain("hello-apk", ReadApkIndex(await GetBytesAsync(api, "apk/apk-feed/aarch64/APKINDEX.tar.gz")).Files["APKINDEX"]);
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

    /// <summary>
    /// An .rpm as rpmbuild lays it out: the 96-byte lead, the signature header padded to 8 bytes,
    /// the header of the package's tags and a gzipped cpio payload with one file.
    /// </summary>
    internal static byte[] Rpm(string name, string version, string release, string arch)
    {
        var content = "#!/bin/sh\necho hello\n"u8.ToArray();
        var payload = Gzip(Cpio(($"./usr/bin/{name}", content, 0x81ED), ("TRAILER!!!", [], 0)));
        var header = RpmHeader(
            (1000, 6, name), (1001, 6, version), (1002, 6, release), (1004, 9, "a package made by a test"),
            (1005, 9, "A longer description."), (1006, 4, new[] { 1704067200 }), (1009, 4, new[] { content.Length }),
            (1014, 6, "MIT"), (1016, 9, "Applications/System"), (1021, 6, "linux"), (1022, 6, arch),
            (1028, 4, new[] { content.Length }), (1030, 3, new short[] { unchecked((short)0x81ED) }), (1037, 4, new[] { 0 }),
            (1044, 6, $"{name}-{version}-{release}.src.rpm"), (1047, 8, new[] { name }), (1112, 4, new[] { 8 }), (1113, 8, new[] { $"{version}-{release}" }),
            (1116, 4, new[] { 0 }), (1117, 8, new[] { name }), (1118, 8, new[] { "/usr/bin/" }),
            (1124, 6, "cpio"), (1125, 6, "gzip"));
        var signature = RpmHeader((1000, 4, new[] { header.Length + payload.Length }), (273, 6, Convert.ToHexStringLower(SHA256.HashData(header))));

        using var rpm = new MemoryStream();
        var lead = new byte[96];
        (lead[0], lead[1], lead[2], lead[3], lead[4], lead[5], lead[9], lead[77], lead[79]) = (0xED, 0xAB, 0xEE, 0xDB, 3, 0, 1, 1, 5);
        Encoding.ASCII.GetBytes($"{name}-{version}-{release}").CopyTo(lead, 10);
        rpm.Write(lead);
        rpm.Write(signature);
        rpm.Write(new byte[(8 - rpm.Length % 8) % 8]);
        rpm.Write(header);
        rpm.Write(payload);
        return rpm.ToArray();
    }

    /// <summary>
    /// An rpm header: magic, index entries (tag, type, offset, count) and the store, each value
    /// aligned to its type's size.
    /// </summary>
    private static byte[] RpmHeader(params (int Tag, int Type, object Value)[] tags)
    {
        var index = new MemoryStream();
        var store = new MemoryStream();
        foreach (var (tag, type, value) in tags.OrderBy(t => t.Tag))
        {
            var align = type switch { 3 => 2, 4 => 4, _ => 1 };
            store.Write(new byte[(align - store.Length % align) % align]);
            var (count, bytes) = value switch
            {
                string text => (1, Encoding.UTF8.GetBytes(text + "\0")),
                string[] texts => (texts.Length, Encoding.UTF8.GetBytes(string.Concat(texts.Select(t => t + "\0")))),
                int[] numbers => (numbers.Length, numbers.SelectMany(n => BigEndian(n, 4)).ToArray()),
                short[] numbers => (numbers.Length, numbers.SelectMany(n => BigEndian(n, 2)).ToArray()),
                _ => throw new ArgumentException(null, nameof(tags))
            };
            foreach (var field in new[] { tag, type, (int)store.Length, count })
                index.Write(BigEndian(field, 4));
            store.Write(bytes);
        }

        var output = new MemoryStream();
        output.Write([0x8E, 0xAD, 0xE8, 0x01, 0, 0, 0, 0]);
        output.Write(BigEndian(tags.Length, 4));
        output.Write(BigEndian((int)store.Length, 4));
        output.Write(index.ToArray());
        output.Write(store.ToArray());
        return output.ToArray();

        static byte[] BigEndian(int value, int size) => BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value))[(4 - size)..];
    }

    /// <summary>
    /// A cpio archive in the "newc" format rpm payloads use.
    /// </summary>
    private static byte[] Cpio(params (string Name, byte[] Content, int Mode)[] entries)
    {
        var output = new MemoryStream();
        var ino = 1;
        foreach (var (entryName, content, mode) in entries)
        {
            var fields = new[] { ino++, mode, 0, 0, 1, 1704067200, content.Length, 0, 0, 0, 0, Encoding.UTF8.GetByteCount(entryName) + 1, 0 };
            output.Write(Encoding.ASCII.GetBytes("070701" + string.Concat(fields.Select(f => f.ToString("X8")))));
            output.Write(Encoding.UTF8.GetBytes(entryName + "\0"));
            output.Write(new byte[(4 - output.Length % 4) % 4]);
            output.Write(content);
            output.Write(new byte[(4 - output.Length % 4) % 4]);
        }
        return output.ToArray();
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// An .apk as abuild makes it: gzip streams of the control tar (.PKGINFO) and the data tar.
    /// </summary>
    internal static byte[] Apk(string name, string version, string arch)
    {
        var pkgInfo = $"# Generated by a test\npkgname = {name}\npkgver = {version}\npkgdesc = a package made by a test\nurl = https://example.org/\nbuilddate = 1704067200\nsize = 15\narch = {arch}\nlicense = MIT\ndepend = musl\ndepend = so:libc.musl-{arch}.so.1\n";
        return [.. TarGz((".PKGINFO", pkgInfo)), .. TarGz(("usr/", null), ("usr/bin/", null), ($"usr/bin/{name}", "#!/bin/sh\necho hi\n"))];
    }

    /// <summary>
    /// The length of the first gzip stream of an .apk (its control segment).
    /// </summary>
    private static int ControlLength(byte[] apk)
    {
        var inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater(noHeader: true);
        inflater.SetInput(apk, 10, apk.Length - 10);
        var buffer = new byte[4096];
        while (!inflater.IsFinished)
            inflater.Inflate(buffer);
        return apk.Length - inflater.RemainingInput + 8;
    }

    /// <summary>
    /// An APKINDEX.tar.gz: its optional signature member (entry name and bytes), the compressed
    /// bytes of its data member and the files that member holds.
    /// </summary>
    private static ((string Name, byte[] Value)? Signature, byte[] Data, Dictionary<string, string> Files) ReadApkIndex(byte[] index)
    {
        var first = ControlLength(index);
        var members = new List<byte[]> { index[..first] };
        if (first < index.Length)
            members.Add(index[first..]);

        (string, byte[])? signature = null;
        var files = new Dictionary<string, string>();
        foreach (var member in members)
        {
            using var tar = new MemoryStream(Gunzip(member));
            using var reader = new TarReader(tar);
            try
            {
                while (reader.GetNextEntry() is { } entry)
                {
                    using var content = new MemoryStream();
                    entry.DataStream?.CopyTo(content);
                    if (entry.Name.StartsWith(".SIGN."))
                        signature = (entry.Name, content.ToArray());
                    else
                        files[entry.Name] = Encoding.UTF8.GetString(content.ToArray());
                }
            }
            catch (EndOfStreamException)
            {
                // the signature tar has no end-of-archive blocks
            }
        }
        return (signature, members[^1], files);
    }
}
