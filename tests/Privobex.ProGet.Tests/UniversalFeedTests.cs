using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Universal packages: the /upack/{feed} endpoint (upload, list, download, delete), the add/create/push
/// pages, the hub's feed client against the running server, and /api/packages on a universal feed.
/// </summary>
[Collection("shared configuration")]
public sealed class UniversalFeedTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    private static readonly AuthenticationHeaderValue AdminBasic = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));

    private static byte[] Upack(string group, string name, string version, string? manifest = null)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            if (manifest != "")
            {
                using var w = new StreamWriter(zip.CreateEntry("upack.json").Open());
                w.Write(manifest ?? JsonSerializer.Serialize(new { group, name, version, title = name + " title" }));
            }
            using var f = new StreamWriter(zip.CreateEntry("package/readme.txt").Open());
            f.Write("hello from " + name + " " + version);
        }
        return ms.ToArray();
    }

    private HttpClient Client(AuthenticationHeaderValue? auth = null)
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = auth;
        return http;
    }

    private static Task<HttpResponseMessage> PutAsync(HttpClient http, string feed, byte[] upack)
    {
        var content = new ByteArrayContent(upack);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return http.PutAsync($"upack/{feed}/upload", content);
    }

    [Fact]
    public async Task UploadListDownloadDelete()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        using var http = this.Client(AdminBasic);
        var package = Upack("tools/cli", "hammer", "1.2.0");

        var put = await PutAsync(http, feed, package);
        Assert.True(put.StatusCode == HttpStatusCode.Created, await put.Content.ReadAsStringAsync());

        var packages = await http.GetAsync($"upack/{feed}/packages");
        var packagesText = await packages.Content.ReadAsStringAsync();
        Assert.True(packages.IsSuccessStatusCode, packagesText);
        var listed = Assert.Single(JsonDocument.Parse(packagesText).RootElement.EnumerateArray());
        Assert.Equal("hammer", listed.GetProperty("name").GetString());
        Assert.Equal("tools/cli", listed.GetProperty("group").GetString());

        var versions = await http.GetAsync($"upack/{feed}/versions?group=tools/cli&name=hammer");
        var versionsText = await versions.Content.ReadAsStringAsync();
        Assert.True(versions.IsSuccessStatusCode, versionsText);
        Assert.Equal("1.2.0", Assert.Single(JsonDocument.Parse(versionsText).RootElement.EnumerateArray()).GetProperty("version").GetString());

        var search = await http.GetAsync($"upack/{feed}/search?term=hamm");
        var searchText = await search.Content.ReadAsStringAsync();
        Assert.True(search.IsSuccessStatusCode, searchText);
        Assert.Single(JsonDocument.Parse(searchText).RootElement.EnumerateArray());

        var download = await http.GetAsync($"upack/{feed}/download/tools/cli/hammer/1.2.0");
        Assert.True(download.IsSuccessStatusCode, await download.Content.ReadAsStringAsync());
        Assert.Equal(package, await download.Content.ReadAsByteArrayAsync());
        Assert.Equal(package, await http.GetByteArrayAsync($"upack/{feed}/download/tools/cli/hammer?latest"));
        var stored = Assert.Single(await DB.Universal_GetPackageVersionsAsync(feedId, "tools/cli", "hammer"));
        Assert.Equal(SHA1.HashData(package), stored.Hash_SHA1_Bytes);
        Assert.Equal(SHA256.HashData(package), stored.Hash_SHA256_Bytes);
        Assert.Equal(package.Length, stored.Package_Size);

        var file = await http.GetAsync($"upack/{feed}/download-file/tools/cli/hammer/1.2.0?path=package/readme.txt");
        Assert.Equal("hello from hammer 1.2.0", await file.Content.ReadAsStringAsync());

        var delete = await http.PostAsync($"upack/{feed}/delete/tools/cli/hammer/1.2.0", null);
        Assert.True(delete.IsSuccessStatusCode, await delete.Content.ReadAsStringAsync());
        Assert.Equal("[]", await (await http.GetAsync($"upack/{feed}/packages")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"upack/{feed}/download/tools/cli/hammer/1.2.0")).StatusCode);
    }

    [Fact]
    public async Task SecondUploadOfAVersionOverwritesOnlyWithTheOverwriteTask()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        DB.Users_CreateOrUpdateUser("pusher", "pusher", null, "<groups></groups>");
        BuiltInUserDirectory.SetPassword("pusher", "pusher");
        var roleId = DB.Security_CreateOrUpdateRole(roleId: null, name: "Push " + feed, description: null, taskIds: "1,2,4");
        DB.Security_AddPrivilege(null, "pusher", "U", roleId, feedId, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();

        // The API key the code accepts in X-ApiKey: a user:password pseudo key.
        using var admin = this.Client();
        admin.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        using var pusher = this.Client(new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("pusher:pusher"))));

        var first = await PutAsync(pusher, feed, Upack("", "anvil", "2.0.0"));
        Assert.True(HttpStatusCode.Created == first.StatusCode, await first.Content.ReadAsStringAsync());
        var refused = await PutAsync(pusher, feed, Upack("", "anvil", "2.0.0", """{"name":"anvil","version":"2.0.0","title":"second"}"""));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("task is required to perform this action", await refused.Content.ReadAsStringAsync());

        var second = Upack("", "anvil", "2.0.0", """{"name":"anvil","version":"2.0.0","title":"third"}""");
        Assert.Equal(HttpStatusCode.Created, (await PutAsync(admin, feed, second)).StatusCode);
        Assert.Equal(second, await admin.GetByteArrayAsync($"upack/{feed}/download/anvil/2.0.0"));
        Assert.Equal("third", Assert.Single(await DB.Universal_GetPackageVersionsAsync(feedId, null, "anvil")).Manifest_Bytes is { } m ? JsonDocument.Parse(m).RootElement.GetProperty("title").GetString() : null);
    }

    [Fact]
    public async Task UploadWithoutManifestNeedsNameAndVersion()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        using var http = this.Client(AdminBasic);
        var zip = Upack("", "plain", "1.0.0", manifest: "");

        var refused = await PutAsync(http, feed, zip);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("\"name\" and \"version\" arguments must be specified", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await PutAsync(http, feed, Encoding.UTF8.GetBytes("not a zip"))).StatusCode);
        Assert.Empty(await DB.Universal_GetPackageVersionsAsync(feedId, null, null));

        // With name and version given, the zip's files become the package's content.
        var content = new ByteArrayContent(zip);
        Assert.Equal(HttpStatusCode.Created, (await http.PutAsync($"upack/{feed}/upload?group=zips&name=plain&version=1.0.0", content)).StatusCode);
        Assert.Equal("hello from plain 1.0.0", await http.GetStringAsync($"upack/{feed}/download-file/zips/plain/1.0.0?path=package/package/readme.txt"));
        // A comma-separated tags argument becomes the manifest's tag list.
        Assert.Equal(HttpStatusCode.Created, (await http.PutAsync($"upack/{feed}/upload?group=zips&name=tagged&version=1.0.0&tags=cli,net.core", new ByteArrayContent(zip))).StatusCode);
        var tags = JsonDocument.Parse(Assert.Single(await DB.Universal_GetPackageVersionsAsync(feedId, "zips", "tagged")).Manifest_Bytes!).RootElement.GetProperty("tags");
        Assert.Equal(["cli", "net.core"], tags.EnumerateArray().Select(t => t.GetString()).ToArray());
    }

    [Fact]
    public async Task AnonymousUploadIsRefused()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        using var anonymous = this.Client();

        var put = await PutAsync(anonymous, feed, Upack("", "saw", "0.1.0"));
        Assert.Equal(HttpStatusCode.Unauthorized, put.StatusCode);
        Assert.Contains("Basic", put.Headers.WwwAuthenticate.ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"upack/{feed}/packages")).StatusCode);
        using var wrong = this.Client(new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:wrong"))));
        Assert.NotEqual(HttpStatusCode.Created, (await PutAsync(wrong, feed, Upack("", "saw", "0.1.0"))).StatusCode);
        Assert.Empty(await DB.Universal_GetPackageVersionsAsync(feedId, null, null));
    }

    [Fact]
    public async Task ImportTakesAFileOnlyFromTheFeedsDropPath()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var drop = Directory.CreateTempSubdirectory("upack-drop").FullName;
        await DB.Feeds_SetFeedPropertyAsync(feedId, dropPath: drop);
        using var http = this.Client(AdminBasic);
        Task<HttpResponseMessage> ImportAsync(string from) => http.PostAsync($"upack/{feed}/import", new StringContent(JsonSerializer.Serialize(new { from }), Encoding.UTF8, "application/json"));

        var outside = Path.Combine(Directory.CreateTempSubdirectory("upack-elsewhere").FullName, "nail-1.0.0.upack");
        await File.WriteAllBytesAsync(outside, Upack("", "nail", "1.0.0"));
        Assert.Equal(HttpStatusCode.BadRequest, (await ImportAsync(outside)).StatusCode);
        Assert.True(File.Exists(outside));
        Assert.Empty(await DB.Universal_GetPackageVersionsAsync(feedId, null, null));

        var inside = Path.Combine(drop, "nail-1.0.0.upack");
        await File.WriteAllBytesAsync(inside, Upack("", "nail", "1.0.0"));
        var imported = await ImportAsync(inside);
        Assert.True(imported.IsSuccessStatusCode, await imported.Content.ReadAsStringAsync());
        Assert.False(File.Exists(inside));
        Assert.Single(await DB.Universal_GetPackageVersionsAsync(feedId, null, "nail"));
    }

    [Fact]
    public async Task CreatePackagePageAndUploaderBuildAPackage()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        using var http = await app.SignInAsync();

        var add = await http.GetStringAsync($"universal-packages/add-package?FeedId={feedId}");
        Assert.Contains($"/universal-packages/create-package?FeedId={feedId}", add);
        Assert.Contains($"upack.exe push {app.BaseAddress}upack/{feed} ", await http.GetStringAsync($"universal-packages/push?FeedId={feedId}"));

        var create = await http.PostAsync($"universal-packages/create-package?FeedId={feedId}", LicensedWebApplication.PageForm("ah5", "click", ("ah1", "tools"), ("ah2", "chisel"), ("ah3", "3.1.0"), ("ah4", "A *sharp* tool")));
        Assert.True(HttpStatusCode.Found == create.StatusCode, await create.Content.ReadAsStringAsync());
        var filesPage = create.Headers.Location!.OriginalString;
        Assert.StartsWith("/universal-packages/create-package/upload-files?", filesPage);
        var uploadPageResponse = await http.GetAsync(filesPage);
        var uploadPage = await uploadPageResponse.Content.ReadAsStringAsync();
        Assert.True(uploadPageResponse.IsSuccessStatusCode, filesPage + System.Text.RegularExpressions.Regex.Match(uploadPage, "error-message-container.*?</div></div>").Value);
        Assert.Contains("/universal-packages/create-package/upload-files/upload", uploadPage);

        // The uploader sends each file as its own request, then one that marks the upload complete.
        var purl = System.Web.HttpUtility.ParseQueryString(filesPage[filesPage.IndexOf('?')..])["PUrl"]!;
        Assert.NotNull(Assert.Single(await DB.TemporaryFiles_GetFilesAsync(purl)).Content_Bytes);
        var uploader = $"universal-packages/create-package/upload-files/upload?FeedId={feedId}&PUrl={Uri.EscapeDataString(purl)}";
        Assert.Contains("\"success\":true", await (await http.PostAsync(uploader + "&UploadComplete=false&qqfilename=a.txt&qqpath=docs", new StringContent("file a"))).Content.ReadAsStringAsync());
        Assert.Contains("\"success\":true", await (await http.PostAsync(uploader + "&UploadComplete=false&qqfilename=b.txt", new StringContent("file b"))).Content.ReadAsStringAsync());
        Assert.Contains("\"success\":true", await (await http.PostAsync(uploader + "&UploadComplete=true", null)).Content.ReadAsStringAsync());

        var version = Assert.Single(await DB.Universal_GetPackageVersionsAsync(feedId, "tools", "chisel"));
        Assert.Equal("3.1.0", version.Package_Version);
        using var zip = new ZipArchive(new MemoryStream(await http.GetByteArrayAsync($"upack/{feed}/download/tools/chisel/3.1.0")));
        Assert.Equal(["package/b.txt", "package/docs/a.txt", "upack.json"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Equal("file a", new StreamReader(zip.GetEntry("package/docs/a.txt")!.Open()).ReadToEnd());
        Assert.Equal("A *sharp* tool", JsonDocument.Parse(zip.GetEntry("upack.json")!.Open()).RootElement.GetProperty("description").GetString());
        Assert.Empty(await DB.TemporaryFiles_GetFilesAsync(purl));
    }

    [Fact]
    public async Task CreatePackagePageRefusesAVersionThatIsNotSemantic()
    {
        var (_, feedId) = LicensedWebApplication.CreateFeed();
        using var http = await app.SignInAsync();

        var create = await http.PostAsync($"universal-packages/create-package?FeedId={feedId}", LicensedWebApplication.PageForm("ah5", "click", ("ah1", ""), ("ah2", "chisel"), ("ah3", "3.1"), ("ah4", "")));
        Assert.Equal(HttpStatusCode.OK, create.StatusCode);
        Assert.Contains("3.1 is not a valid semantic version.", await create.Content.ReadAsStringAsync());
        Assert.DoesNotContain(await DB.TemporaryFiles_GetFilesAsync(null), f => f.File_Name.Contains("chisel@3.1"));
    }

    [Fact]
    public async Task VirtualPackageSettingReachesTheCachedFeed()
    {
        var (_, feedId) = LicensedWebApplication.CreateFeed();
        using var http = await app.SignInAsync();

        var url = $"administration/feeds/upack/set-vpack-build-mode?FeedId={feedId}";
        var form = await http.GetStringAsync(url);
        var checkbox = System.Text.RegularExpressions.Regex.Match(form, "<input[^>]*type=\"checkbox\"[^>]*name=\"([^\"]+)\"").Groups[1].Value;
        var save = System.Text.RegularExpressions.Regex.Match(form, "<a id=\"(ah\\d+)\"[^>]*>Save</a>").Groups[1].Value;
        await http.PostAsync(url, LicensedWebApplication.PageForm(save, "click", (checkbox, "on")));

        // Pages and endpoints that read the feed from the cache see the saved setting.
        Assert.True((FeedCache.GetFeed(feedId)!.FeedConfiguration as Feeds.Universal.UniversalFeedConfig)?.CacheConstructedVirtualPackages);
    }

    [Fact]
    public async Task HubListsTheProductsOfTheFeed()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        using var admin = this.Client(AdminBasic);
        foreach (var (group, name, version) in new[] { ("PrivobexReleases", "ProGet", "24.0.9"), ("PrivobexReleases", "ProGet", "24.0.10"), ("PrivobexReleases", "ProGet", "25.0.0-rc.1"), ("PrivobexReleases", "BuildMaster", "2.0.0-rc.1"), ("other", "Otter", "1.0.0") })
            Assert.Equal(HttpStatusCode.Created, (await PutAsync(admin, feed, Upack(group, name, version))).StatusCode);

        // The hub sends no credentials: the feed is opened to everyone for viewing and downloading.
        var roleId = DB.Security_CreateOrUpdateRole(roleId: null, name: "View " + feed, description: null, taskIds: "1,2");
        DB.Security_AddPrivilege(null, "Everyone", "G", roleId, feedId, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();

        // The hub reads DesktopHub.config beside itself, once per process.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "DesktopHub.config"), $"<DesktopHubConfig><PackageSource>{app.BaseAddress}upack/{feed}</PackageSource></DesktopHubConfig>");
        var (stdout, output) = (Console.Out, new StringWriter());
        Console.SetOut(output);
        int code;
        try
        {
            code = await TordeLin.CLI.Program.Main(["list"]);
        }
        finally
        {
            Console.SetOut(stdout);
        }

        Assert.True(code == 0, output.ToString());
        var available = output.ToString()[output.ToString().IndexOf("Available:")..];
        Assert.Contains("  ProGet 24.0.10", available);
        Assert.Contains("  BuildMaster 2.0.0-rc.1", available);
        Assert.DoesNotContain("Otter", available);
    }

    [Fact]
    public async Task PackagesApiListsDownloadsAndDeletesUniversalPackages()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        using var http = this.Client();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        var older = Upack("tools", "drill", "1.0.0");
        var newer = Upack("tools", "drill", "1.1.0-beta");
        Assert.Equal(HttpStatusCode.Created, (await PutAsync(http, feed, older)).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await PutAsync(http, feed, newer)).StatusCode);

        var info = await http.GetAsync($"api/packages/{feed}");
        Assert.True(info.IsSuccessStatusCode, await info.Content.ReadAsStringAsync());

        var latest = JsonDocument.Parse(await http.GetStringAsync($"api/packages/{feed}/latest")).RootElement;
        var drill = Assert.Single(latest.EnumerateArray());
        Assert.Equal("1.1.0-beta", drill.GetProperty("version").GetString());
        Assert.Equal(["1.1.0-beta", "1.0.0"], drill.GetProperty("versions").EnumerateArray().Select(v => v.GetString()));
        Assert.Equal("1.0.0", Assert.Single(JsonDocument.Parse(await http.GetStringAsync($"api/packages/{feed}/latest?stableOnly=true")).RootElement.EnumerateArray()).GetProperty("version").GetString());

        var versions = JsonDocument.Parse(await http.GetStringAsync($"api/packages/{feed}/versions?group=tools&name=drill")).RootElement;
        Assert.Equal(2, versions.GetArrayLength());
        var v100 = versions.EnumerateArray().Single(v => v.GetProperty("version").GetString() == "1.0.0");
        Assert.Equal(Convert.ToHexString(SHA1.HashData(older)), v100.GetProperty("sha1").GetString(), ignoreCase: true);

        Assert.Equal(older, await http.GetByteArrayAsync($"api/packages/{feed}/download?group=tools&name=drill&version=1.0.0"));
        // Each download through the feed's endpoint is counted; those made while an earlier count is
        // being written wait for the next write, which the last download (after a pause) starts.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => http.GetByteArrayAsync($"upack/{feed}/download/tools/drill/1.0.0")));
        await Task.Delay(1000);
        await http.GetByteArrayAsync($"upack/{feed}/download/tools/drill/1.0.0");
        long downloads() => DB.Universal_GetPackageVersions(feedId, "tools", "drill").Single(v => v.Package_Version == "1.0.0").Download_Count;
        for (var deadline = DateTime.UtcNow.AddSeconds(10); downloads() < 5 && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        Assert.Equal(5, downloads());

        var delete = await http.PostAsync($"api/packages/{feed}/delete?purl={Uri.EscapeDataString(v100.GetProperty("purl").GetString()!)}", null);
        Assert.True(delete.IsSuccessStatusCode, await delete.Content.ReadAsStringAsync());
        Assert.Equal("1.1.0-beta", Assert.Single(await DB.Universal_GetPackageVersionsAsync(feedId, "tools", "drill")).Package_Version);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"api/packages/{feed}/download?group=tools&name=drill&version=1.0.0")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"api/packages/{feed}/download?group=tools&name=drill")).StatusCode);
    }
}
