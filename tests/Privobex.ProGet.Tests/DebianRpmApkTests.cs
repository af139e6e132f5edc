using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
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
public sealed partial class DebianRpmApkTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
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

        await VerifyReleaseSignaturesAsync(http, "debian/deb-feed/dists/stable/", release, ReadPublicKey(key));

        Assert.Single(DB.FeedPackageVersions_GetPackageVersionsByQualifier(feedId, "arch=amd64&distro=stable"));

        // A later version uploaded to the served distribution is in its Release and Packages next.
        Assert.Equal(HttpStatusCode.Created, (await http.PutAsync("debian/deb-feed/upload/stable/main", new ByteArrayContent(Deb("hello-test", "1.1-1", "amd64")))).StatusCode);
        releaseText = Encoding.UTF8.GetString(await GetBytesAsync(http, "debian/deb-feed/dists/stable/Release"));
        packages = await GetBytesAsync(http, "debian/deb-feed/dists/stable/main/binary-amd64/Packages");
        Assert.Contains("Package: hello-test\nVersion: 1.1-1\n", Encoding.UTF8.GetString(packages));
        Assert.Matches($" {Convert.ToHexStringLower(SHA256.HashData(packages))} +{packages.Length} main/binary-amd64/Packages\n", releaseText);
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

    [Fact]
    public async Task DebianHeadersPageAddsReleaseHeadersAndBackgroundModeServesTheBuiltIndex()
    {
        var feedId = Feed.CreateNewFeed("deb-modes", "Debian2", new DebianFeedConfig());
        FeedCache.Invalidate();
        using var http = await app.SignInAsync();
        using var api = AdminClient();
        Assert.Equal(HttpStatusCode.Created, (await api.PutAsync("debian/deb-modes/upload/stable/main", new ByteArrayContent(Deb("moded", "1", "all")))).StatusCode);

        // Not Automatic checked, and one header of the free text box.
        var headers = await HomeAndAccountTests.GetPageAsync(http, $"debian2-feeds/configure-headers?FeedId={feedId}");
        var headerFields = HomeAndAccountTests.FieldNames(headers);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"debian2-feeds/configure-headers?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(headers, "Save"), "click", (headerFields[0], "true"), (headerFields[2], "Origin: Acme Repo\r\n\r\n")))).StatusCode);
        Assert.Equal(new Dictionary<string, string> { ["NotAutomatic"] = "yes", ["Origin"] = "Acme Repo" }, Debian2Feed.GetDebianFeed(feedId)!.FeedConfig.AdditionalHeaders);

        // In background mode a request finds only what the background build made.
        var mode = await HomeAndAccountTests.GetPageAsync(http, $"administration/feeds/debian2/set-index-build-mode?FeedId={feedId}");
        var modeFields = HomeAndAccountTests.FieldNames(mode);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"administration/feeds/debian2/set-index-build-mode?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(mode, "Save"), "click", (modeFields[0], "true"), (modeFields[1], "")))).StatusCode);
        Assert.Equal(5, Debian2Feed.GetDebianFeed(feedId)!.FeedConfig.IndexPollRate);
        var missing = await api.GetAsync("debian/deb-modes/dists/stable/Release");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("Distro stable not found.", await missing.Content.ReadAsStringAsync());

        // What the index file update task runner does for a feed whose poll time has come.
        await DebianIndexMan.UpdateAsync(feedId, Privobex.Diagnostics.LogSink.Null);
        var release = Encoding.UTF8.GetString(await GetBytesAsync(api, "debian/deb-modes/dists/stable/Release"));
        Assert.Contains("NotAutomatic: yes\n", release);
        Assert.Contains("Origin: Acme Repo\n", release);
        var packages = await GetBytesAsync(api, "debian/deb-modes/dists/stable/main/binary-all/Packages");
        Assert.Matches($" {Convert.ToHexStringLower(SHA256.HashData(packages))} +{packages.Length} main/binary-all/Packages\n", release);
        Assert.True(DebianIndexMan.GetLastUpdateCheck(feedId) > DateTime.UtcNow.AddMinutes(-5));
        // Once the requests' handles are closed, a rebuild frees the replaced index's streams.
        var held = DebianIndexMan.GetRelease(feedId, "stable", out _)!;
        held.Dispose();
        Assert.True(held.ReleaseFile.TryGetPackageIndex("main", "all", out var oldIndex));
        Assert.Equal(HttpStatusCode.Created, (await api.PutAsync("debian/deb-modes/upload/stable/main", new ByteArrayContent(Deb("moded", "2", "all")))).StatusCode);
        await DebianIndexMan.UpdateAsync(feedId, Privobex.Diagnostics.LogSink.Null);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => oldIndex.WriteAsync(Stream.Null, default));

        // Unchecked, the box's number is not kept: indexes are built on request again.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"administration/feeds/debian2/set-index-build-mode?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(mode, "Save"), "click", (modeFields[1], "15")))).StatusCode);
        Assert.Equal(0, Debian2Feed.GetDebianFeed(feedId)!.FeedConfig.IndexPollRate);
    }

    // ---- Debian (legacy): /debian-feeds/, /debian-packages/, /dists/

    [Fact]
    public async Task LegacyDebianFeedKeyPagesUploadSignedDistsAndPool()
    {
        using var http = await app.SignInAsync();
        using var api = BasicClient();
        // The create page makes a Debian (Legacy) feed when its URL names that type.
        var create = await FeedsTests.GetFormAsync(http, "feed/new/create?Type=Debian&Usage=PrivateOnly");
        Assert.True((await create.PostAsync(http, create.Buttons.Keys.First(), (create.IdAfter("<input"), "deb-legacy"))).IsSuccessStatusCode);
        var feedId = DB.Feeds_GetFeed(null, "deb-legacy")!.Feed_Id;
        Assert.Equal("Debian", DB.Feeds_GetFeed(feedId)!.FeedType_Name);
        Assert.Contains("This feed does not have a signing key.", await HomeAndAccountTests.GetPageAsync(http, $"debian-feeds/configure?FeedId={feedId}"));
        var generate = await HomeAndAccountTests.GetPageAsync(http, $"debian-feeds/generate-signing-key?FeedId={feedId}");
        var generated = await http.PostAsync($"debian-feeds/generate-signing-key?FeedId={feedId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(generate, "Generate Key"), "click"));
        Assert.Equal(HttpStatusCode.Found, generated.StatusCode);
        Assert.Contains("This feed has a signing key.", await HomeAndAccountTests.GetPageAsync(http, $"debian-feeds/configure?FeedId={feedId}"));

        var deb = Deb("hello-legacy", "1.0-1", "amd64");
        var upload = await api.PutAsync("debian-packages/upload/deb-legacy/main/hello-legacy_1.0-1_amd64.deb", new ByteArrayContent(deb));
        Assert.True(upload.StatusCode == HttpStatusCode.Created, await upload.Content.ReadAsStringAsync());

        var release = await GetBytesAsync(api, "dists/deb-legacy/Release");
        var releaseText = Encoding.UTF8.GetString(release);
        Assert.Contains("Components: main\nArchitectures: amd64\nSuite: stable\nCodename: deb-legacy\n", releaseText);
        var packages = await GetBytesAsync(api, "dists/deb-legacy/main/binary-amd64/Packages");
        Assert.Matches($" {Convert.ToHexStringLower(SHA256.HashData(packages))} {packages.Length} main/binary-amd64/Packages\n", releaseText);
        var stanza = Encoding.UTF8.GetString(packages);
        Assert.Contains("Package: hello-legacy\nVersion: 1.0-1\nArchitecture: amd64\n", stanza);
        Assert.Contains($"Size: {deb.Length}\nMD5sum: {Convert.ToHexStringLower(MD5.HashData(deb))}\nSHA1: {Convert.ToHexStringLower(SHA1.HashData(deb))}\nSHA256: {Convert.ToHexStringLower(SHA256.HashData(deb))}\n", stanza);
        var fileName = Regex.Match(stanza, "^Filename: (.+)$", RegexOptions.Multiline).Groups[1].Value;
        Assert.Equal("debian-feeds/deb-legacy/main/hello-legacy/amd64/hello-legacy_amd64_1.0-1.deb", fileName);
        Assert.Equal(deb, await GetBytesAsync(api, fileName));

        // Both signatures verify against the key the feed serves (binary, with its user id).
        await VerifyReleaseSignaturesAsync(api, "dists/deb-legacy/", release, new PgpPublicKeyRing(await GetBytesAsync(api, "debian-feeds/deb-legacy.pub")).GetPublicKey());

        Assert.Single(DB.FeedPackageVersions_GetPackageVersionsByQualifier(feedId, "arch=amd64"));
    }

    [Fact]
    public async Task LegacyDebianUploadPageAddsAPackageAndMigrationCopiesItToADebianFeed()
    {
        var legacyId = Feed.CreateNewFeed("deb-old", "Debian", new Feeds.Debian.DebianFeedConfig());
        var newId = Feed.CreateNewFeed("deb-new", "Debian2", new DebianFeedConfig());
        FeedCache.Invalidate();
        using var http = await app.SignInAsync();
        using var api = BasicClient();
        await HomeAndAccountTests.GetPageAsync(http, $"debian-packages/add-package?FeedId={legacyId}");

        var deb = Deb("moved", "2.0", "all");
        var form = await HomeAndAccountTests.GetPageAsync(http, $"debian-packages/add-package/upload?FeedId={legacyId}");
        var names = HomeAndAccountTests.FieldNames(form);
        var content = new MultipartFormDataContent { { new StringContent(HomeAndAccountTests.ButtonId(form, "Upload File")), "__AhEventTarget" }, { new StringContent("click"), "__AhEventName" }, { new StringContent("contrib"), names[0] }, { new ByteArrayContent(deb), names[^1], "moved.deb" } };
        var uploaded = await http.PostAsync($"debian-packages/add-package/upload?FeedId={legacyId}", content);
        var body = await uploaded.Content.ReadAsStringAsync();
        Assert.True(uploaded.IsSuccessStatusCode && !body.Contains("not a valid"), body);
        Assert.Equal(deb, await GetBytesAsync(api, "debian-feeds/deb-old/contrib/moved/all/moved_all_2.0.deb"));

        // The migration page queues the execution the service runs: each source feed's name
        // becomes the distribution of its packages in the Debian feed.
        var migrate = await HomeAndAccountTests.GetPageAsync(http, $"feed/manage/migrate-debian-legacy?FeedId={legacyId}");
        var fields = HomeAndAccountTests.FieldNames(migrate);
        var queued = await http.PostAsync($"feed/manage/migrate-debian-legacy?FeedId={legacyId}", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(migrate, "Save"), "click", (fields[0], "deb-old"), (fields[1], newId.ToString())));
        var executionId = int.Parse(Regex.Match(await queued.Content.ReadAsStringAsync(), @"ExecutionId=(\d+)").Groups[1].Value);
        await DB.Executions_BeginExecutionAsync(executionId);
        using (var active = await Service.Executions.ActiveExecution.CreateAsync(DB.Executions_GetExecution(executionId)))
            await active.ExecuteAsync();
        var log = string.Join("\n", DB.Context.Default.Executions_GetPartialExecutionLog(executionId).Select(e => Encoding.UTF8.GetString(e.LogEntry_Text)));
        Assert.True(DB.Executions_GetExecution(executionId).ExecutionStatus_Code == "S", log);
        Assert.Contains("Import completed (1 packages imported).", log);

        Assert.Single(DB.FeedPackageVersions_GetPackageVersionsByQualifier(newId, "arch=all&component=contrib&distro=deb-old"));
        Assert.Equal(deb, await GetBytesAsync(AdminClient(), "debian/deb-new/pool/deb-old/contrib/all/moved/moved_2.0_all.deb"));
        Assert.Single(DB.FeedPackageVersions_GetPackageVersionsByQualifier(legacyId, "arch=all"));
    }

    [Fact]
    public async Task LegacyDebianEndpointsRefuseBadPackagesOtherFeedsUnknownVersionsAndUnsignedFeeds()
    {
        Feed.CreateNewFeed("deb-legacy-rules", "Debian", new Feeds.Debian.DebianFeedConfig());
        Feed.CreateNewFeed("deb-current-rules", "Debian2", new DebianFeedConfig());
        FeedCache.Invalidate();
        using var api = BasicClient();

        var invalid = await api.PutAsync("debian-packages/upload/deb-legacy-rules/main/x.deb", new ByteArrayContent("not a deb"u8.ToArray()));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Contains("Invalid Debian package.", await invalid.Content.ReadAsStringAsync());
        var current = await api.PostAsync("debian-packages/upload/deb-current-rules/main/x.deb", new ByteArrayContent(Deb("x", "1", "all")));
        Assert.Equal(HttpStatusCode.NotFound, current.StatusCode);
        Assert.Contains("is not a Debian feed", await current.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.Created, (await api.PutAsync("debian-packages/upload/deb-legacy-rules/main/x.deb", new ByteArrayContent(Deb("x", "1", "all")))).StatusCode);
        // An administrator may replace a version: the second upload overwrites the first.
        Assert.Equal(HttpStatusCode.Created, (await api.PutAsync("debian-packages/upload/deb-legacy-rules/main/x.deb", new ByteArrayContent(Deb("x", "1", "all")))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("debian-feeds/deb-legacy-rules/main/x/all/x_all_2.deb")).StatusCode);
        // A package sent as the one file of a multipart form is read from the form.
        Assert.Equal(HttpStatusCode.Created, (await api.PostAsync("debian-packages/upload/deb-legacy-rules/main/y.deb", new MultipartFormDataContent { { new ByteArrayContent(Deb("y", "1", "all")), "file", "y_1_all.deb" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.GetAsync("debian-feeds/deb-legacy-rules/main/x/all/x_all_a:b:c.deb")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("dists/deb-legacy-rules/Release")).StatusCode);
        // With no key the signed forms and the public key are refused.
        foreach (var url in new[] { "dists/deb-legacy-rules/InRelease", "dists/deb-legacy-rules/Release.gpg", "debian-feeds/deb-legacy-rules.pub" })
            Assert.Equal(HttpStatusCode.BadRequest, (await api.GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("dists/deb-legacy-rules/main/binary-all/Packages")).StatusCode);
    }

    [Fact]
    public async Task RetriedFeedDataMigrationImportsLegacyDebianAndRpmRows()
    {
        var debId = Feed.CreateNewFeed("deb-2022", "Debian", new Feeds.Debian.DebianFeedConfig());
        var rpmId = Feed.CreateNewFeed("rpm-2022", "RPM", new FeedConfig());
        var nugetId = Feed.CreateNewFeed("nuget-2022", "NuGet", new FeedConfig());
        FeedCache.Invalidate();
        // Rows as a 2022 installation left them in the legacy tables.
        await MavenPypiTests.ExecuteSqlAsync("""
            INSERT INTO "DebianPackages" ("Architecture_Name", "Cached_Indicator", "Component_Name", "Download_Count", "Feed_Id", "Package_Name", "Package_Size", "PackageMetadata_Bytes", "Published_Date", "Version_Text")
            VALUES ('amd64', false, 'main', 3, $1, 'old-deb', 10, $2, now(), '1.0'), ('amd64', false, 'main', 4, $1, 'old-deb', 10, $3, now(), '1.1')
            """, debId, Encoding.UTF8.GetBytes("Package: old-deb\nVersion: 1.0\nArchitecture: amd64\n"), Encoding.UTF8.GetBytes("Package: old-deb\nVersion: 1.1\nArchitecture: amd64\n"));
        await MavenPypiTests.ExecuteSqlAsync("""
            WITH P AS (INSERT INTO "RpmPackages" ("Architecture_Name", "Feed_Id", "Package_Name") VALUES ('x86_64', $1, 'old-rpm') RETURNING "RpmPackage_Id")
            INSERT INTO "RpmPackageVersions" ("Download_Count", "Local_FileName_Text", "Metadata_Bytes", "Package_Size", "Published_Date", "RpmPackage_Id", "SHA1_Bytes", "SHA256_Bytes", "UniqueVersion_Text")
            SELECT 2, 'old-rpm-2.0-1.x86_64.rpm', '\x00', 20, now(), P."RpmPackage_Id", '\x00', '\x00', '2.0-1' FROM P
            """, rpmId);
        await MavenPypiTests.ExecuteSqlAsync("""
            WITH P AS (INSERT INTO "NuGetPackagesV2" ("Feed_Id", "Package_Id") VALUES ($1, 'Old.NuGet') RETURNING "NuGetPackageV2_Id"),
            V AS (INSERT INTO "NuGetPackageVersionsV2" ("Cached_Indicator", "Download_Count", "FullVersion_Text", "Listed_Indicator", "NuGetPackageV2_Id", "Nuspec_Bytes", "Package_Size",
                                                      "PackageHash_SHA1_Bytes", "PackageHash_SHA512_Bytes", "Published_Date", "Source_Indicator", "Symbols_Indicator", "Version_Text")
                  SELECT false, 5, '3.0.0', true, P."NuGetPackageV2_Id", $2, 30, '\x00', '\x00', now(), false, true, '3.0.0' FROM P)
            INSERT INTO "NuGetSymbolPackages" ("NuGetPackageV2_Id", "Package_Size", "Published_Date", "Version_Text") SELECT P."NuGetPackageV2_Id", 7, now(), '3.0.0' FROM P
            """, nugetId, Encoding.UTF8.GetBytes("<package><metadata><id>Old.NuGet</id><version>3.0.0</version><authors>a</authors><description>d</description></metadata></package>"));

        using var http = await app.SignInAsync();
        var page = await HomeAndAccountTests.GetPageAsync(http, "retry-migration");
        var fields = HomeAndAccountTests.FieldNames(page);
        var queued = await http.PostAsync("retry-migration", LicensedWebApplication.PageForm(HomeAndAccountTests.ButtonId(page, "Migrate Package Data"), "click", (fields[^1], "deb-2022"), (fields[^1], "rpm-2022"), (fields[^1], "nuget-2022")));
        var executionId = int.Parse(Regex.Match(await queued.Content.ReadAsStringAsync(), @"ExecutionId=(\d+)").Groups[1].Value);
        await DB.Executions_BeginExecutionAsync(executionId);
        using (var active = await Service.Executions.ActiveExecution.CreateAsync(DB.Executions_GetExecution(executionId)))
            await active.ExecuteAsync();
        var log = string.Join("\n", DB.Context.Default.Executions_GetPartialExecutionLog(executionId).Select(e => Encoding.UTF8.GetString(e.LogEntry_Text)));
        Assert.True(log.Contains("Import complete for deb-2022 feed."), log);
        Assert.Contains("Import complete for rpm-2022 feed.", log);
        Assert.Contains("Import complete for nuget-2022 feed.", log);

        var debs = await DB.FeedPackageVersions_GetPackageVersionsAsync(debId);
        Assert.Equal(["1.0", "1.1"], debs.Select(v => v.Package_Version).Order());
        Assert.Equal(7, debs.Sum(v => v.Download_Count));
        Assert.Equal("1.1", Assert.Single(Data.Tables.FeedPackageVersions_Extended.EnumerateLatestVersionRows(debId)).Package_Version);
        Assert.Contains("Package: old-deb\nVersion: 1.1\n", Encoding.UTF8.GetString(await GetBytesAsync(BasicClient(), "dists/deb-2022/main/binary-amd64/Packages")));
        var rpm = Assert.Single(await DB.FeedPackageVersions_GetPackageVersionsAsync(rpmId));
        Assert.Equal(("old-rpm", "2.0-1", "arch=x86_64", "old-rpm-2.0-1.x86_64.rpm"), (rpm.Package_Name, rpm.Package_Version, rpm.Qualifier_Text, rpm.FileName_Text));
        var nuget = Assert.Single(await DB.FeedPackageVersions_GetPackageVersionsAsync(nugetId));
        Assert.Equal(("Old.NuGet", "3.0.0", 5L), (nuget.Package_Name, nuget.Package_Version, nuget.Download_Count));
        // The legacy .snupkg row is moved onto the imported version.
        var snupkg = Assert.Single(await DB.NuGet_GetSymbolPackageVersionsAsync(nugetId));
        Assert.Equal((nuget.PackageVersion_Id, 7L), (snupkg.PackageVersion_Id, snupkg.Package_Size));
        Assert.True(DB.Feeds_GetFeed(debId)!.Active_Indicator);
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
        // filelists.xml and other.xml give the package the epoch, ver and rel primary.xml gives.
        string[] VersionIn(string type) => files[type].Descendants().First(e => e.Name.LocalName == "version").Attributes().Select(a => a.ToString()).ToArray();
        Assert.Equal(VersionIn("primary"), VersionIn("filelists"));
        Assert.Equal(VersionIn("primary"), VersionIn("other"));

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

        // A release candidate comes before its release.
        Assert.True(Feeds.Apk.ApkVersion.Parse("1.0_rc1-r0") < Feeds.Apk.ApkVersion.Parse("1.0-r0"));
    }

    [Fact]
    public async Task ApkLatestVersionFollowsTheSuffixOrderAndNumbers()
    {
        DB.Feeds_CreateFeed("apk-order", "APK", null);
        FeedCache.Invalidate();
        using var api = AdminClient();
        foreach (var version in new[] { "1.0_rc9-r0", "1.0_p1-r0", "1.0-r0", "1.0_rc10-r0" })
            Assert.Equal(HttpStatusCode.Created, (await api.PutAsync("apk/apk-order/", new ByteArrayContent(Apk("ordered", version, "x86_64")))).StatusCode);

        // apk's order: rc before the release, the release before a patch; suffix numbers by value.
        var latest = Assert.Single(JsonDocument.Parse(await api.GetStringAsync("api/packages/apk-order/latest?name=ordered")).RootElement.EnumerateArray());
        Assert.Equal(["1.0_p1-r0", "1.0-r0", "1.0_rc10-r0", "1.0_rc9-r0"], latest.GetProperty("versions").EnumerateArray().Select(v => v.GetString()));
    }

    // ---- package pages

    [Fact]
    public async Task PackagePagesOpenSignedInAndUploadPagesAddThePackage()
    {
        var debId = Feed.CreateNewFeed("deb-pages", "Debian2", new DebianFeedConfig());
        var rpmId = Feed.CreateNewFeed("rpm-pages", "RPM", new FeedConfig());
        var apkId = DB.Feeds_CreateFeed("apk-pages", "APK", null)!.Value;
        var legacyId = DB.Feeds_CreateFeed("deb-legacy-pages", "Debian", null)!.Value;
        FeedCache.Invalidate();
        using var http = await app.SignInAsync();

        foreach (var page in new[] { $"debian2-packages/add-package?FeedId={debId}", $"debian2-packages/push-curl?FeedId={debId}", $"rpm-packages/add-package?FeedId={rpmId}", $"rpm-packages/push-curl?FeedId={rpmId}", $"rpm-packages/repo-import?FeedId={rpmId}", $"apk-packages/add-package?FeedId={apkId}", $"apk-packages/push-curl?FeedId={apkId}", $"packages/debian/delete?FeedId={legacyId}&PackageComponent=main&PackageName=p&PackageVersion=1&PackageArchitecture=amd64" })
            await HomeAndAccountTests.GetPageAsync(http, page);
        Assert.Contains("/debian/deb-pages/upload/&lt;distribution&gt;/&lt;component&gt;", await HomeAndAccountTests.GetPageAsync(http, $"debian2-packages/push-curl?FeedId={debId}"));

        // Each upload page posts the chosen file with the page's other fields, as a browser does.
        async Task UploadAsync(string url, string fileName, byte[] file, params (string Name, string Value)[] fields)
        {
            var form = await HomeAndAccountTests.GetPageAsync(http, url);
            var content = new MultipartFormDataContent { { new StringContent(HomeAndAccountTests.ButtonId(form, "Upload File")), "__AhEventTarget" }, { new StringContent("click"), "__AhEventName" } };
            var names = HomeAndAccountTests.FieldNames(form);
            foreach (var (name, value) in fields)
                content.Add(new StringContent(value), names[int.Parse(name)]);
            content.Add(new ByteArrayContent(file), names[^1], fileName);
            var response = await http.PostAsync(url, content);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode && !body.Contains("not a valid"), body);
        }
        await UploadAsync($"debian2-packages/add-package/upload?FeedId={debId}", "paged.deb", Deb("paged", "2.0", "all"), ("0", "stable"), ("1", "main"));
        await UploadAsync($"rpm-packages/add-package/upload?FeedId={rpmId}", "paged.rpm", Rpm("paged", "2.0", "1", "noarch"));
        await UploadAsync($"apk-packages/add-package/upload?FeedId={apkId}", "paged.apk", Apk("paged", "2.0-r0", "x86_64"));
        Assert.Single(DB.FeedPackageVersions_GetPackageVersionsByQualifier(debId, "arch=all&distro=stable"));
        foreach (var feedId in new[] { rpmId, apkId })
            Assert.Single(await DB.FeedPackageVersions_GetPackageVersionsAsync(feedId, null, null, null, "paged"));

        // The APK upload page asks for the task its add dialog asks for: a user who may only add
        // packages to the feed is refused it, and nothing is added.
        DB.Users_CreateOrUpdateUser("apk-adder", "apk-adder", null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword("apk-adder", "pw");
        DB.Security_AddPrivilege(null, "apk-adder", "U", DB.Security_CreateOrUpdateRole(roleId: null, name: "Add apk-pages", description: null, taskIds: "1,2,4"), apkId, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();
        using var adder = await app.SignInAsync("apk-adder", "pw");
        var uploadForm = await HomeAndAccountTests.GetPageAsync(http, $"apk-packages/add-package/upload?FeedId={apkId}");
        var refused = await adder.PostAsync($"apk-packages/add-package/upload?FeedId={apkId}", new MultipartFormDataContent { { new StringContent(HomeAndAccountTests.ButtonId(uploadForm, "Upload File")), "__AhEventTarget" }, { new StringContent("click"), "__AhEventName" }, { new ByteArrayContent(Apk("refused", "1.0-r0", "x86_64")), HomeAndAccountTests.FieldNames(uploadForm)[^1], "refused.apk" } });
        Assert.NotEqual(HttpStatusCode.OK, refused.StatusCode);
        Assert.Empty(await DB.FeedPackageVersions_GetPackageVersionsAsync(apkId, null, null, null, "refused"));
    }

    // ---- helpers

    private HttpClient AdminClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        return http;
    }

    /// <summary>
    /// A client that signs in as apt and curl do, with basic credentials: the legacy Debian
    /// endpoints read only those.
    /// </summary>
    private HttpClient BasicClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("Admin:Admin"u8));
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

    /// <summary>
    /// Release.gpg signs the Release bytes; InRelease holds them clear-signed.
    /// </summary>
    private static async Task VerifyReleaseSignaturesAsync(HttpClient http, string dist, byte[] release, PgpPublicKey publicKey)
    {
        var detached = ReadSignature(await GetBytesAsync(http, dist + "Release.gpg"));
        detached.InitVerify(publicKey);
        detached.Update(release);
        Assert.True(detached.Verify());

        var (clearText, inline) = ReadClearSigned(await http.GetStringAsync(dist + "InRelease"));
        Assert.Equal(Encoding.UTF8.GetString(release), clearText);
        // apt splits the message and gives gpgv the text with LF line endings: a text signature
        // (canonical CRLF hashing) verifies it.
        Assert.Equal(PgpSignature.CanonicalTextDocument, inline.SignatureType);
        inline.InitVerify(publicKey);
        inline.Update(Encoding.UTF8.GetBytes(clearText));
        Assert.True(inline.Verify());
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
}
