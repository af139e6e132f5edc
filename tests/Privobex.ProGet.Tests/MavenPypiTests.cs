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
        await CreateFeedAsync("maven-rel", "maven");
        using var mvn = BasicClient();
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
        await CreateFeedAsync("maven-snap", "maven");
        using var mvn = BasicClient();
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

    private static async Task PutAsync(HttpClient http, string url, byte[] body)
    {
        var response = await http.PutAsync(url, new ByteArrayContent(body));
        Assert.True(response.StatusCode == HttpStatusCode.Created, $"PUT {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    private static async Task<string> GetOkAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"GET {url}: {(int)response.StatusCode} {body}");
        return body;
    }

    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

    private async Task CreateFeedAsync(string name, string feedType)
    {
        using var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        var create = await http.PostAsync("api/management/feeds/create", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { name, feedType }), Encoding.UTF8, "application/json"));
        Assert.True(create.StatusCode == HttpStatusCode.Created, await create.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A client sending Basic credentials, as mvn (settings.xml server) and twine do.
    /// </summary>
    private HttpClient BasicClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("Admin:Admin")));
        return http;
    }
}
