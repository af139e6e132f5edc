using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The Maven (/maven2/{feed}/) and PyPI (/pypi/{feed}/) feed endpoints behind the licence, spoken to
/// with the requests mvn and pip/twine send (Basic credentials Admin:Admin).
/// </summary>
[Collection("shared configuration")]
public sealed class MavenPypiTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    private const string Pom = """
        <?xml version="1.0" encoding="UTF-8"?>
        <project xmlns="http://maven.apache.org/POM/4.0.0">
          <modelVersion>4.0.0</modelVersion>
          <groupId>com.acme</groupId>
          <artifactId>widget</artifactId>
          <version>{0}</version>
          <packaging>jar</packaging>
          <name>Acme widget</name>
          <description>A widget.</description>
        </project>
        """;

    // ---- Maven: deploy as mvn deploy does, then resolve as mvn dependency:get does

    [Fact]
    public async Task MavenDeployThenResolveAReleaseAsMvnDoes()
    {
        await CreateFeedAsync(app, "maven-rel", "maven");
        using var mvn = BasicClient(app);
        var dir = "maven2/maven-rel/com/acme/widget/";
        var pom = Encoding.UTF8.GetBytes(string.Format(Pom, "1.0.0"));
        var jar = Encoding.UTF8.GetBytes("PK fake jar bytes");

        // mvn deploy: artifact-level metadata is looked up first (no versions yet), then files and checksums
        Assert.Null(XDocument.Parse(await GetOkAsync(mvn, dir + "maven-metadata.xml")).Root!.Element("versioning"));
        await PutAsync(mvn, dir + "1.0.0/widget-1.0.0.jar", jar);
        await PutAsync(mvn, dir + "1.0.0/widget-1.0.0.jar.sha1", Encoding.ASCII.GetBytes(Hex(SHA1.HashData(jar))));
        await PutAsync(mvn, dir + "1.0.0/widget-1.0.0.jar.md5", Encoding.ASCII.GetBytes(Hex(MD5.HashData(jar))));
        await PutAsync(mvn, dir + "1.0.0/widget-1.0.0.pom", pom);
        await PutAsync(mvn, dir + "1.0.0/widget-1.0.0.pom.sha1", Encoding.ASCII.GetBytes(Hex(SHA1.HashData(pom))));
        var metadata = Encoding.UTF8.GetBytes("<metadata><groupId>com.acme</groupId><artifactId>widget</artifactId><versioning><latest>1.0.0</latest><release>1.0.0</release><versions><version>1.0.0</version></versions></versioning></metadata>");
        await PutAsync(mvn, dir + "maven-metadata.xml", metadata);
        await PutAsync(mvn, dir + "maven-metadata.xml.sha1", Encoding.ASCII.GetBytes(Hex(SHA1.HashData(metadata))));

        // mvn dependency:get: metadata, pom, jar and their checksums
        var xml = XDocument.Parse(await GetOkAsync(mvn, dir + "maven-metadata.xml"));
        Assert.Equal("1.0.0", xml.Root!.Element("versioning")!.Element("release")!.Value);
        Assert.Equal(["1.0.0"], xml.Root.Element("versioning")!.Element("versions")!.Elements("version").Select(v => v.Value));
        Assert.Equal(jar, await mvn.GetByteArrayAsync(dir + "1.0.0/widget-1.0.0.jar"));
        Assert.Equal(pom, await mvn.GetByteArrayAsync(dir + "1.0.0/widget-1.0.0.pom"));
        Assert.Equal(Hex(SHA1.HashData(jar)), await GetOkAsync(mvn, dir + "1.0.0/widget-1.0.0.jar.sha1"));
        Assert.Equal(Hex(MD5.HashData(pom)), await GetOkAsync(mvn, dir + "1.0.0/widget-1.0.0.pom.md5"));
        var metadataText = await mvn.GetByteArrayAsync(dir + "maven-metadata.xml");
        Assert.Equal(Hex(SHA1.HashData(metadataText)), await GetOkAsync(mvn, dir + "maven-metadata.xml.sha1"));

        // directory listing of the version
        var listing = await GetOkAsync(mvn, dir + "1.0.0/");
        Assert.Contains("widget-1.0.0.jar", listing);
        Assert.Contains("widget-1.0.0.pom", listing);

        Assert.Contains("1.0.0/", await GetOkAsync(mvn, dir));
        Assert.Contains("\"acme/\"", await GetOkAsync(mvn, "maven2/maven-rel/com/"));

        var feedId = DB.Feeds_GetFeed(null, "maven-rel")!.Feed_Id;
        Assert.Equal(2, Privobex.ProGet.Data.Tables.MavenFeedPackageVersions_Extended.EnumerateRows(feedId).Count());
    }

    [Fact]
    public async Task MavenDeployASnapshotWithTimestampedFilesAndResolveItThroughVersionMetadata()
    {
        await CreateFeedAsync(app, "maven-snap", "maven");
        using var mvn = BasicClient(app);
        var dir = "maven2/maven-snap/com/acme/widget/2.0-SNAPSHOT/";
        var pom = Encoding.UTF8.GetBytes(string.Format(Pom, "2.0-SNAPSHOT"));
        var jar = Encoding.UTF8.GetBytes("PK snapshot jar");

        Assert.Equal(HttpStatusCode.NotFound, (await mvn.GetAsync(dir + "maven-metadata.xml")).StatusCode);
        await PutAsync(mvn, dir + "widget-2.0-20240501.101010-1.jar", jar);
        await PutAsync(mvn, dir + "widget-2.0-20240501.101010-1.jar.sha1", Encoding.ASCII.GetBytes(Hex(SHA1.HashData(jar))));
        await PutAsync(mvn, dir + "widget-2.0-20240501.101010-1.pom", pom);
        await PutAsync(mvn, dir + "maven-metadata.xml", Encoding.UTF8.GetBytes("<metadata><version>2.0-SNAPSHOT</version></metadata>"));
        await PutAsync(mvn, "maven2/maven-snap/com/acme/widget/maven-metadata.xml", Encoding.UTF8.GetBytes("<metadata/>"));

        var snapshot = XDocument.Parse(await GetOkAsync(mvn, dir + "maven-metadata.xml")).Root!;
        Assert.Equal("2.0-SNAPSHOT", snapshot.Element("version")!.Value);
        var versioning = snapshot.Element("versioning")!;
        Assert.Equal("20240501.101010", versioning.Element("snapshot")!.Element("timestamp")!.Value);
        Assert.Equal("1", versioning.Element("snapshot")!.Element("buildNumber")!.Value);
        Assert.Equal(["jar:2.0-20240501.101010-1", "pom:2.0-20240501.101010-1"],
            versioning.Element("snapshotVersions")!.Elements().Select(v => v.Element("extension")!.Value + ":" + v.Element("value")!.Value).Order());

        var artifact = XDocument.Parse(await GetOkAsync(mvn, "maven2/maven-snap/com/acme/widget/maven-metadata.xml")).Root!.Element("versioning")!;
        Assert.Equal("2.0-SNAPSHOT", artifact.Element("latest")!.Value);
        Assert.Null(artifact.Element("release"));
        Assert.Equal(jar, await mvn.GetByteArrayAsync(dir + "widget-2.0-20240501.101010-1.jar"));
        Assert.Contains("widget-2.0-20240501.101010-1.pom", await GetOkAsync(mvn, dir));
    }

    [Fact]
    public async Task MavenRefusesAnonymousDeployAndInvalidVersionsUntilTheSettingsPageAllowsThem()
    {
        await CreateFeedAsync(app, "maven-rules", "maven");
        var dir = "maven2/maven-rules/com/acme/widget/1.0.RELEASE/";
        var pom = Encoding.UTF8.GetBytes(string.Format(Pom, "1.0.RELEASE"));

        using var anonymous = app.CreateClient();
        var challenge = await anonymous.PutAsync(dir + "widget-1.0.RELEASE.pom", new ByteArrayContent(pom));
        Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
        Assert.Equal("Basic", challenge.Headers.WwwAuthenticate.Single().Scheme);

        using var mvn = BasicClient(app);
        var refused = await mvn.PutAsync(dir + "widget-1.0.RELEASE.pom", new ByteArrayContent(pom));
        Assert.False(refused.IsSuccessStatusCode);
        Assert.Contains("An invalid Version was specified: 1.0.RELEASE", await refused.Content.ReadAsStringAsync());

        var feedId = DB.Feeds_GetFeed(null, "maven-rules")!.Feed_Id;
        await SetFeedPropertyAsync($"administration/feeds/maven2/set-invalid-versions?FeedId={feedId}");
        Assert.Contains("<AllowInvalidVersions>True</AllowInvalidVersions>", DB.Feeds_GetFeed(feedId)!.FeedConfiguration_Xml, StringComparison.OrdinalIgnoreCase);
        await PutAsync(mvn, dir + "widget-1.0.RELEASE.pom", pom);
        Assert.Equal(pom, await mvn.GetByteArrayAsync(dir + "widget-1.0.RELEASE.pom"));
    }

    [Fact]
    public async Task MavenReleaseVersionIsTheLatestReleaseUnlessTheClientManagesIt()
    {
        await CreateFeedAsync(app, "maven-release", "maven");
        using var mvn = BasicClient(app);
        var dir = "maven2/maven-release/com/acme/widget/";
        foreach (var version in new[] { "1.0.0", "2.0.0" })
            await PutAsync(mvn, $"{dir}{version}/widget-{version}.pom", Encoding.UTF8.GetBytes(string.Format(Pom, version)));
        var metadata = Encoding.UTF8.GetBytes("<metadata><versioning><release>1.0.0</release></versioning></metadata>");

        await PutAsync(mvn, dir + "maven-metadata.xml", metadata);
        Assert.Equal("2.0.0", XDocument.Parse(await GetOkAsync(mvn, dir + "maven-metadata.xml")).Root!.Element("versioning")!.Element("release")!.Value);

        await SetFeedPropertyAsync($"administration/feeds/maven2/set-client-managed-versions?FeedId={DB.Feeds_GetFeed(null, "maven-release")!.Feed_Id}");
        await PutAsync(mvn, dir + "maven-metadata.xml", metadata);
        Assert.Equal("1.0.0", XDocument.Parse(await GetOkAsync(mvn, dir + "maven-metadata.xml")).Root!.Element("versioning")!.Element("release")!.Value);

        // a pre-release sorts below its release
        Assert.True(PackageVersion<Feeds.Maven2.Maven2Version>.Parse("2.0.0-SNAPSHOT") < PackageVersion<Feeds.Maven2.Maven2Version>.Parse("2.0.0"));
    }

    // ---- the legacy Maven artifacts a migrated feed keeps: the revert page sees them, the delete page removes them

    [Fact]
    public async Task LegacyMavenArtifactsAreDeletedByVersionThenAllAndTheRevertPageSeesThem()
    {
        var feedId = await CreateFeedAsync(app, "maven-legacy", "maven");
        using var http = await app.SignInAsync();
        Assert.Contains("there are no legacy artifacts", await GetOkAsync(http, $"feed/manage/migrate-maven-legacy?FeedId={feedId}"));

        await ExecuteSqlAsync("""
                WITH A AS (INSERT INTO "MavenArtifacts" ("ArtifactId_Text", "Feed_Id", "GroupId_Text", "LatestVersion_Text") VALUES ('widget', $1, 'com.acme', '2.0') RETURNING "MavenArtifact_Id")
                INSERT INTO "MavenArtifactFiles" ("Cached_Indicator", "Download_Count", "File_MD5_Bytes", "File_SHA1_Bytes", "File_Size", "File_Type", "MavenArtifact_Id", "Updated_Date", "Version_Text")
                SELECT false, 0, '\x00', '\x00', 1, T, A."MavenArtifact_Id", now(), V FROM A, (VALUES ('1.0', 'jar'), ('1.0', 'pom'), ('2.0', 'jar')) F(V, T)
                """, feedId);
        var migrate = await GetOkAsync(http, $"feed/manage/migrate-maven-legacy?FeedId={feedId}");
        Assert.Contains("Are you sure you want to revert to a Maven (Legacy) Feed?", migrate);
        var revert = System.Text.RegularExpressions.Regex.Match(migrate, "<a id=\"(ah\\d+)\"[^>]*>Revert to Maven \\(Legacy\\) Feed</a>").Groups[1].Value;
        var reverted = await http.PostAsync($"feed/manage/migrate-maven-legacy?FeedId={feedId}", LicensedWebApplication.PageForm(revert, "click"));
        Assert.True(reverted.IsSuccessStatusCode, await reverted.Content.ReadAsStringAsync());
        Assert.Equal("Maven", DB.Feeds_GetFeed(feedId)!.FeedType_Name);
        Assert.Contains("Migrate to Maven Feed", await GetOkAsync(http, $"feed/manage/migrate-maven-legacy?FeedId={feedId}"));

        var url = $"legacy-maven-artifacts/delete?FeedId={feedId}&GroupId=com.acme&ArtifactId=widget";
        foreach (var (choice, left, latest) in new[] { ("2.0", new[] { "1.0" }, "1.0"), ("(all versions)", [], null) })
        {
            var page = await GetOkAsync(http, url);
            Assert.Contains($"<option value=\"{choice}\">", page);
            var select = System.Text.RegularExpressions.Regex.Match(page, "<select[^>]*name=\"([^\"]+)\"").Groups[1].Value;
            var delete = System.Text.RegularExpressions.Regex.Match(page, "<a id=\"(ah\\d+)\"[^>]*>Delete Artifact</a>").Groups[1].Value;
            var deleted = await http.PostAsync(url, LicensedWebApplication.PageForm(delete, "click", (select, choice)));
            Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
            Assert.Equal(left, DB.MavenArtifacts_GetArtifactVersions(feedId, "com.acme", "widget").Select(v => v.Version_Text));
            Assert.Equal(latest, DB.MavenArtifacts_GetArtifacts(feedId).SingleOrDefault()?.LatestVersion_Text);
        }
    }

    [Fact]
    public async Task PurlLinkFindsTheArtifactInAFeedAfterALegacyOne()
    {
        // The legacy feed's name sorts first among the Maven feeds.
        Feeds.Feed.CreateNewFeed("maven-a-legacy", "Maven", new Feeds.FeedConfig());
        await CreateFeedAsync(app, "maven-purl", "maven");
        using var mvn = BasicClient(app);
        await PutAsync(mvn, "maven2/maven-purl/com/acme/widget/4.2.0/widget-4.2.0.pom", Encoding.UTF8.GetBytes(string.Format(Pom, "4.2.0")));
        using var http = await app.SignInAsync();

        var found = await http.GetAsync("packages/from-purl?PUrl=" + Uri.EscapeDataString("pkg:maven/com.acme/widget@4.2.0"));
        Assert.Equal(HttpStatusCode.Found, found.StatusCode);
    }

    /// <summary>
    /// Ticks the one checkbox of a feed property page and saves, as an administrator does.
    /// </summary>
    private async Task SetFeedPropertyAsync(string url)
    {
        using var http = await app.SignInAsync();
        var form = await GetOkAsync(http, url);
        var checkbox = System.Text.RegularExpressions.Regex.Match(form, "<input[^>]*type=\"checkbox\"[^>]*").Value;
        var checkboxName = System.Text.RegularExpressions.Regex.Match(checkbox, "name=\"([^\"]+)\"").Groups[1].Value;
        var save = System.Text.RegularExpressions.Regex.Match(form, "<a id=\"(ah\\d+)\"[^>]*>Save</a>").Groups[1].Value;
        var saved = await http.PostAsync(url, LicensedWebApplication.PageForm(save, "click", (checkboxName, "on")));
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
    }

    // ---- the add-package pages of Maven and PyPI feeds open signed in

    [Fact]
    public async Task MavenAndPypiAddPackagePagesOpenSignedIn()
    {
        var maven = await CreateFeedAsync(app, "maven-pages", "maven");
        var pypi = await CreateFeedAsync(app, "pypi-pages", "pypi");
        using var http = await app.SignInAsync();
        foreach (var url in new[] { $"maven2-artifacts/add?FeedId={maven}", $"maven2-artifacts/upload?FeedId={maven}", $"maven2-artifacts/upload-package?FeedId={maven}&GroupId=com.acme&ArtifactId=widget&Version=1.0.0",
            $"pypi-packages/add-package?FeedId={pypi}", $"pypi-packages/add-package/push?FeedId={pypi}", $"pypi-packages/add-package/pgutil?FeedId={pypi}", $"pypi-packages/add-package/upload?FeedId={pypi}" })
            await GetOkAsync(http, url);

        await UploadOnPageAsync(http, $"maven2-artifacts/upload?FeedId={maven}", "pom.xml", Encoding.UTF8.GetBytes(string.Format(Pom, "3.0.0")));
        Assert.Equal(Encoding.UTF8.GetBytes(string.Format(Pom, "3.0.0")), await BasicClient(app).GetByteArrayAsync("maven2/maven-pages/com/acme/widget/3.0.0/widget-3.0.0.pom"));
        await UploadOnPageAsync(http, $"pypi-packages/add-package/upload?FeedId={pypi}", "acme_tool-1.3.0-py3-none-any.whl", Wheel("Acme_Tool", "1.3.0"));
        Assert.Equal("1.3.0", Assert.Single(Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended.EnumerateRows(pypi, "pypi")).Package_Version);
    }

    /// <summary>
    /// Posts a file through an upload page as a browser does: its file input and its Upload File button.
    /// </summary>
    internal static async Task UploadOnPageAsync(HttpClient http, string url, string fileName, byte[] file)
    {
        var page = await GetOkAsync(http, url);
        var form = new MultipartFormDataContent
        {
            { new StringContent(System.Text.RegularExpressions.Regex.Match(page, "<a id=\"(ah\\d+)\"[^>]*>Upload File</a>").Groups[1].Value), "__AhEventTarget" },
            { new StringContent("click"), "__AhEventName" },
        };
        form.Add(new ByteArrayContent(file), System.Text.RegularExpressions.Regex.Match(page, "type=\"file\" name=\"([^\"]+)\"").Groups[1].Value, fileName);
        var posted = await http.PostAsync(url, form);
        Assert.True(posted.IsSuccessStatusCode, await posted.Content.ReadAsStringAsync());
    }

    // ---- PyPI: upload as twine does, install as pip does

    [Fact]
    public async Task PypiTwineUploadThenPipFindsAndDownloadsWheelAndSdist()
    {
        await CreateFeedAsync(app, "pypi-feed", "pypi");
        using var twine = BasicClient(app);
        var wheel = Wheel("Acme_Tool", "1.2.0");
        var sdist = Sdist("Acme_Tool", "1.2.0");
        await TwineUploadAsync(twine, "pypi/pypi-feed/legacy/", "acme_tool-1.2.0-py3-none-any.whl", wheel, "bdist_wheel");
        await TwineUploadAsync(twine, "pypi/pypi-feed/legacy/", "acme_tool-1.2.0.tar.gz", sdist, "sdist");

        // pip: the project list and the project page (PEP 503: normalized name, links with #sha256)
        using var pip = app.CreateClient();
        pip.DefaultRequestHeaders.Authorization = twine.DefaultRequestHeaders.Authorization;
        Assert.Contains("/pypi/pypi-feed/simple/acme-tool/", await GetOkAsync(pip, "pypi/pypi-feed/simple/"));
        var page = await GetOkAsync(pip, "pypi/pypi-feed/simple/acme-tool/");
        var links = System.Text.RegularExpressions.Regex.Matches(page, "href=\"([^\"]+)\"").Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        Assert.Equal(2, links.Count);
        foreach (var (file, bytes) in new[] { ("acme_tool-1.2.0-py3-none-any.whl", wheel), ("acme_tool-1.2.0.tar.gz", sdist) })
        {
            var link = Assert.Single(links, l => l.Contains("/" + file + "#"));
            Assert.EndsWith("#sha256=" + Hex(SHA256.HashData(bytes)), link);
            Assert.Equal(bytes, await pip.GetByteArrayAsync(new Uri(link).PathAndQuery.TrimStart('/')));
        }

        // the JSON API, project and release, and the JSON simple index
        var json = Newtonsoft.Json.Linq.JObject.Parse(await GetOkAsync(pip, "pypi/pypi-feed/pypi/acme-tool/json"));
        Assert.Equal("1.2.0", (string?)json["info"]!["version"]);
        Assert.Equal(2, json["releases"]!["1.2.0"]!.Count());
        Assert.Equal(2, Newtonsoft.Json.Linq.JObject.Parse(await GetOkAsync(pip, "pypi/pypi-feed/pypi/acme-tool/1.2.0/json"))["urls"]!.Count());
        var simpleJson = new HttpRequestMessage(HttpMethod.Get, "pypi/pypi-feed/simple/acme-tool/");
        simpleJson.Headers.Accept.ParseAdd("application/vnd.pypi.simple.v1+json");
        var files = Newtonsoft.Json.Linq.JObject.Parse(await (await pip.SendAsync(simpleJson)).Content.ReadAsStringAsync())["files"]!;
        Assert.Equal(Hex(SHA256.HashData(wheel)), (string?)files.Single(f => ((string?)f["filename"])!.EndsWith(".whl"))["hashes"]!["sha256"]);

        Assert.Contains("<title>acme-tool 1.2.0</title>", await GetOkAsync(pip, "pypi/pypi-feed/rss/updates.xml"));
        var feedId = DB.Feeds_GetFeed(null, "pypi-feed")!.Feed_Id;
        Assert.Equal(2, Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended.EnumerateRows(feedId, "pypi").Count());
    }

    [Fact]
    public async Task PypiUploadsAskAnonymousCallersToLogInAndRefuseFilesThatAreNotPackages()
    {
        await CreateFeedAsync(app, "pypi-rules", "pypi");
        var wheel = Wheel("acme-lib", "2.0.0");

        using var anonymous = app.CreateClient();
        var challenge = await anonymous.PutAsync("pypi/pypi-rules/upload/acme_lib-2.0.0-py3-none-any.whl", new ByteArrayContent(wheel));
        Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
        Assert.Contains("anonymously. Please log in.", await challenge.Content.ReadAsStringAsync());

        using var client = BasicClient(app);
        var noFile = await client.PostAsync("pypi/pypi-rules/legacy/", new MultipartFormDataContent { { new StringContent("file_upload"), ":action" } });
        Assert.Equal(HttpStatusCode.BadRequest, noFile.StatusCode);
        Assert.Contains("Missing package file.", await noFile.Content.ReadAsStringAsync());
        var notAPackage = await client.PutAsync("pypi/pypi-rules/upload/acme_lib-2.0.0.exe", new ByteArrayContent(wheel));
        Assert.Equal(HttpStatusCode.BadRequest, notAPackage.StatusCode);
        Assert.Contains("only supports wheels and source distribution packages", await notAPackage.Content.ReadAsStringAsync());

        // the simple upload: the body is the file
        var put = await client.PutAsync("pypi/pypi-rules/upload/acme_lib-2.0.0-py3-none-any.whl", new ByteArrayContent(wheel));
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
        Assert.Contains("acme_lib-2.0.0-py3-none-any.whl", await GetOkAsync(client, "pypi/pypi-rules/simple/acme-lib/"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("pypi/pypi-rules/simple/nosuch/")).StatusCode);
    }

    internal static async Task TwineUploadAsync(HttpClient http, string url, string fileName, byte[] file, string fileType)
    {
        // the fields twine's legacy upload posts, then the file as "content"
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in new[] { (":action", "file_upload"), ("protocol_version", "1"), ("metadata_version", "2.1"), ("name", "Acme_Tool"), ("version", "1.2.0"), ("filetype", fileType), ("pyversion", fileType == "sdist" ? "source" : "py3"), ("sha256_digest", Hex(SHA256.HashData(file))) })
            form.Add(new StringContent(value), name);
        form.Add(new ByteArrayContent(file), "content", fileName);
        var response = await http.PostAsync(url, form);
        Assert.True(response.IsSuccessStatusCode, $"POST {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    private static string PkgInfo(string name, string version) => $"Metadata-Version: 2.1\nName: {name}\nVersion: {version}\nSummary: An acme tool\nRequires-Python: >=3.8\n\nLong description.\n";

    /// <summary>
    /// A wheel as bdist_wheel makes it: the module and the .dist-info folder.
    /// </summary>
    internal static byte[] Wheel(string name, string version)
    {
        var zip = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            var distInfo = $"{name.ToLowerInvariant().Replace('-', '_')}-{version}.dist-info/";
            foreach (var (entry, text) in new[] { ("acme_tool/__init__.py", "x = 1\n"), (distInfo + "METADATA", PkgInfo(name, version)), (distInfo + "WHEEL", "Wheel-Version: 1.0\nRoot-Is-Purelib: true\nTag: py3-none-any\n"), (distInfo + "RECORD", "") })
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                writer.Write(text);
            }
        }
        return zip.ToArray();
    }

    /// <summary>
    /// A source distribution as sdist makes it: a .tar.gz with {name}-{version}/PKG-INFO.
    /// </summary>
    private static byte[] Sdist(string name, string version)
    {
        var gz = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionLevel.Optimal, true))
        using (var tar = new System.Formats.Tar.TarWriter(gzip))
        {
            foreach (var (entry, text) in new[] { ($"acme_tool-{version}/PKG-INFO", PkgInfo(name, version)), ($"acme_tool-{version}/setup.py", "from setuptools import setup\nsetup()\n") })
                tar.WriteEntry(new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, entry) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        return gz.ToArray();
    }

    private static async Task PutAsync(HttpClient http, string url, byte[] body)
    {
        var response = await http.PutAsync(url, new ByteArrayContent(body));
        Assert.True(response.StatusCode == HttpStatusCode.Created, $"PUT {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    internal static async Task<string> GetOkAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"GET {url}: {(int)response.StatusCode} {body}");
        return body;
    }

    /// <summary>
    /// Runs SQL against the application's database, for rows no page or endpoint of these tests writes.
    /// </summary>
    internal static async Task ExecuteSqlAsync(string sql, params object[] args)
    {
        await using var connection = new Npgsql.NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await connection.OpenAsync();
        await using var command = new Npgsql.NpgsqlCommand(sql, connection);
        foreach (var arg in args)
            command.Parameters.Add(new() { Value = arg });
        await command.ExecuteNonQueryAsync();
    }

    internal static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

    internal static async Task<int> CreateFeedAsync(LicensedWebApplication app, string name, string feedType)
    {
        using var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        var create = await http.PostAsync("api/management/feeds/create", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { name, feedType }), Encoding.UTF8, "application/json"));
        Assert.True(create.StatusCode == HttpStatusCode.Created, await create.Content.ReadAsStringAsync());
        return DB.Feeds_GetFeed(null, name)!.Feed_Id;
    }

    /// <summary>
    /// A client sending Basic credentials, as mvn (settings.xml server), twine and curl -u do.
    /// </summary>
    internal static HttpClient BasicClient(LicensedWebApplication app)
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("Admin:Admin")));
        return http;
    }
}
