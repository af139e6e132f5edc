using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using static Privobex.ProGet.Tests.FeedRequests;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The npm and Bower feed endpoints, tried with the requests npm and bower send, behind the licence.
/// </summary>
[Collection("shared configuration")]
public sealed class NpmBowerFeedTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // ---- npm ----

    [Fact]
    public async Task NpmPublishThenMetadataAndTarball()
    {
        CreateFeed("npm-publish", FeedTypes.Npm);
        using var http = app.BasicClient();

        var tgz = Tarball("left-pad", "1.0.0");
        await AssertStatusAsync(HttpStatusCode.Created, await http.PutAsync("npm/npm-publish/left-pad", PublishDocument("left-pad", "1.0.0", tgz)));

        var document = await GetJsonAsync(http, "npm/npm-publish/left-pad");
        Assert.Equal("left-pad", document.GetProperty("name").GetString());
        Assert.Equal("1.0.0", document.GetProperty("dist-tags").GetProperty("latest").GetString());
        var tarballUrl = document.GetProperty("versions").GetProperty("1.0.0").GetProperty("dist").GetProperty("tarball").GetString()!;
        Assert.Equal(app.BaseAddress + "npm/npm-publish/left-pad/-/left-pad-1.0.0.tgz", tarballUrl);
        // The abbreviated document npm install asks for.
        using var abbreviated = new HttpRequestMessage(HttpMethod.Get, "npm/npm-publish/left-pad") { Headers = { Accept = { new("application/vnd.npm.install-v1+json") } } };
        var install = await http.SendAsync(abbreviated);
        await AssertStatusAsync(HttpStatusCode.OK, install);
        Assert.Contains("\"1.0.0\"", await install.Content.ReadAsStringAsync());

        Assert.Equal(tgz, await http.GetByteArrayAsync(tarballUrl));
        Assert.Equal("1.0.0", (await GetJsonAsync(http, "npm/npm-publish/left-pad/1.0.0")).GetProperty("version").GetString());
    }

    [Fact]
    public async Task NpmScopedPackageWithLoginDistTagsDeprecateSearchAndUnpublish()
    {
        var feedId = CreateFeed("npm-scoped", FeedTypes.Npm);
        using var http = app.CreateClient();

        // npm login (legacy): the token it answers goes in the .npmrc and comes back as a bearer token.
        var login = await http.PutAsync("npm/npm-scoped/-/user/org.couchdb.user:Admin", new StringContent("""{"_id":"org.couchdb.user:Admin","name":"Admin","password":"Admin","type":"user","roles":[]}""", Encoding.UTF8, "application/json"));
        await AssertStatusAsync(HttpStatusCode.Created, login);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString());
        await AssertStatusAsync(HttpStatusCode.OK, await http.GetAsync("npm/npm-scoped/-/ping?write=true"));

        var tgz = Tarball("@acme/widget", "1.0.0");
        await AssertStatusAsync(HttpStatusCode.Created, await http.PutAsync("npm/npm-scoped/@acme%2fwidget", PublishDocument("@acme/widget", "1.0.0", tgz)));
        await AssertStatusAsync(HttpStatusCode.Created, await http.PutAsync("npm/npm-scoped/@acme%2fwidget", PublishDocument("@acme/widget", "2.0.0-beta.1", Tarball("@acme/widget", "2.0.0-beta.1"), "beta")));
        Assert.Equal(tgz, await http.GetByteArrayAsync("npm/npm-scoped/@acme/widget/-/widget-1.0.0.tgz"));

        var tags = await GetJsonAsync(http, "npm/npm-scoped/-/package/@acme%2fwidget/dist-tags");
        Assert.Equal("1.0.0", tags.GetProperty("latest").GetString());
        Assert.Equal("2.0.0-beta.1", tags.GetProperty("beta").GetString());
        await AssertStatusAsync(HttpStatusCode.OK, await http.PutAsync("npm/npm-scoped/-/package/@acme%2fwidget/dist-tags/stable", new StringContent("\"1.0.0\"", Encoding.UTF8, "application/json")));
        await AssertStatusAsync(HttpStatusCode.OK, await http.DeleteAsync("npm/npm-scoped/-/package/@acme%2fwidget/dist-tags/beta"));
        tags = await GetJsonAsync(http, "npm/npm-scoped/-/package/@acme%2fwidget/dist-tags");
        Assert.Equal(["latest", "stable"], tags.EnumerateObject().Select(t => t.Name).Order());

        // npm deprecate PUTs the package document with the message on the version.
        using var deprecate = new HttpRequestMessage(HttpMethod.Put, "npm/npm-scoped/@acme%2fwidget")
        {
            Headers = { { "npm-command", "deprecate" } },
            Content = new StringContent("""{"name":"@acme/widget","versions":{"1.0.0":{"name":"@acme/widget","version":"1.0.0","deprecated":"use 2.x"}}}""", Encoding.UTF8, "application/json"),
        };
        await AssertStatusAsync(HttpStatusCode.OK, await http.SendAsync(deprecate));
        var deprecated = Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId, null, "npm"), v => v.Package_Version == "1.0.0");
        Assert.Equal("use 2.x", deprecated.DeprecationReason_Text);

        var search = await GetJsonAsync(http, "npm/npm-scoped/-/v1/search?text=widget&size=20");
        Assert.Equal("@acme/widget", search.GetProperty("objects")[0].GetProperty("package").GetProperty("name").GetString());

        // npm unpublish @acme/widget@2.0.0-beta.1 PUTs the document without that version to its -rev URL.
        var unpublish = await http.PutAsync("npm/npm-scoped/@acme%2fwidget/-rev/1", new StringContent("""{"_id":"@acme/widget","name":"@acme/widget","versions":{"1.0.0":{}}}""", Encoding.UTF8, "application/json"));
        await AssertStatusAsync(HttpStatusCode.OK, unpublish);
        var document = await GetJsonAsync(http, "npm/npm-scoped/@acme%2fwidget");
        Assert.Equal(["1.0.0"], document.GetProperty("versions").EnumerateObject().Select(v => v.Name));
    }

    [Fact]
    public async Task NpmAuditAnswersNoAdvisoriesForAPackageWithNoKnownVulnerabilities()
    {
        CreateFeed("npm-audit", FeedTypes.Npm, vulnerabilityScanning: true);
        CreateFeed("npm-noaudit", FeedTypes.Npm);
        using var http = app.BasicClient();
        var request = """{"left-pad":["1.0.0","1.1.0"]}""";

        // npm audit posts the installed versions to the bulk advisory endpoint.
        var audit = await http.PostAsync("npm/npm-audit/-/npm/v1/security/advisories/bulk", new StringContent(request, Encoding.UTF8, "application/json"));
        await AssertStatusAsync(HttpStatusCode.OK, audit);
        Assert.Equal("""{"left-pad":[]}""", await audit.Content.ReadAsStringAsync());

        var refused = await http.PostAsync("npm/npm-noaudit/-/npm/v1/security/advisories/bulk", new StringContent(request, Encoding.UTF8, "application/json"));
        await AssertStatusAsync(HttpStatusCode.NotImplemented, refused);
        Assert.Equal("ENOAUDIT", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task NpmEditPackagePageSetsTheVersionsTags()
    {
        CreateFeed("npm-edit", FeedTypes.Npm);
        using var npm = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await npm.PutAsync("npm/npm-edit/tagged", PublishDocument("tagged", "1.0.0", Tarball("tagged", "1.0.0"))));
        await AssertStatusAsync(HttpStatusCode.Created, await npm.PutAsync("npm/npm-edit/tagged", PublishDocument("tagged", "2.0.0", Tarball("tagged", "2.0.0"))));
        using var http = await app.SignInAsync();
        var url = $"npm-packages/edit-package?FeedId={Feed.GetFeed("npm-edit").FeedId}&PackageName=tagged&PackageVersion=1.0.0";
        var form = await GetTextAsync(http, url);

        // The tags box posts every chosen tag under its name.
        var tags = FieldNames(form, "select")[0];
        await http.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(form, "Save"), "click", (tags, "lts"), (tags, "stable")));

        var distTags = await GetJsonAsync(npm, "npm/npm-edit/-/package/tagged/dist-tags");
        Assert.Equal(["latest=2.0.0", "lts=1.0.0", "stable=1.0.0"], distTags.EnumerateObject().Select(t => t.Name + "=" + t.Value.GetString()).Order());
    }

    [Fact]
    public async Task BowerPackagePagesCreateEditAndDelete()
    {
        var feedId = CreateFeed("bower-edit", FeedTypes.Bower);
        using var http = await app.SignInAsync();
        var create = "bower-packages/add-packages/edit?FeedId=" + feedId;
        var form = await GetTextAsync(http, create);
        var (name, url) = (FieldNames(form, "text")[0], FieldNames(form, "text")[1]);

        await http.PostAsync(create, LicensedWebApplication.PageForm(ButtonId(form, "Save"), "click", (name, "underscore-lite"), (url, "git://git.example/u.git")));
        Assert.Equal("git://git.example/u.git", DB.BowerPackages_GetPackage(feedId, "underscore-lite").Repository_Url);
        // The same name again is refused on the create page.
        var again = await http.PostAsync(create, LicensedWebApplication.PageForm(ButtonId(form, "Save"), "click", (name, "underscore-lite"), (url, "git://git.example/other.git")));
        Assert.Contains("is already in this feed", await again.Content.ReadAsStringAsync());

        var edit = $"bower-packages/add-packages/edit?FeedId={feedId}&PackageName=underscore-lite";
        var editForm = await GetTextAsync(http, edit);
        await http.PostAsync(edit, LicensedWebApplication.PageForm(ButtonId(editForm, "Save"), "click", (url, "https://git.example/u.git")));
        Assert.Equal("https://git.example/u.git", DB.BowerPackages_GetPackage(feedId, "underscore-lite").Repository_Url);

        var delete = $"bower-packages/delete-package?FeedId={feedId}&PackageName=underscore-lite";
        await http.PostAsync(delete, LicensedWebApplication.PageForm(ButtonId(await GetTextAsync(http, delete), "Yes, Delete underscore-lite"), "click"));
        Assert.Null(DB.BowerPackages_GetPackage(feedId, "underscore-lite"));
    }

    [Fact]
    public async Task NpmAndBowerPagesRender()
    {
        var npmFeedId = CreateFeed("npm-pages", FeedTypes.Npm);
        var bowerFeedId = CreateFeed("bower-pages", FeedTypes.Bower);
        using var http = await app.SignInAsync();

        foreach (var page in new[] { "packages/add-npm-package", "npm-packages/add-package/publish", "npm-packages/add-package/upload", "administration/feeds/npm/set-audit-settings" })
            await AssertStatusAsync(HttpStatusCode.OK, await http.GetAsync(page + "?FeedId=" + npmFeedId));
        foreach (var page in new[] { "packages/add-bower-package", "bower-packages/add-package/register", "bower-packages/add-packages/edit" })
            await AssertStatusAsync(HttpStatusCode.OK, await http.GetAsync(page + "?FeedId=" + bowerFeedId));
    }

    [Fact]
    public async Task NpmUploadPageAppliesTheTagsEntered()
    {
        var feedId = CreateFeed("npm-upload-tags", FeedTypes.Npm);
        using var http = await app.SignInAsync();
        var url = "npm-packages/add-package/upload?FeedId=" + feedId;
        await AssertStatusAsync(HttpStatusCode.OK, await http.PostAsync(url, UploadForm(await GetTextAsync(http, url), "latest, next", Tarball("tag-me", "1.0.0"))));

        using var npm = app.BasicClient();
        var distTags = await GetJsonAsync(npm, "npm/npm-upload-tags/-/package/tag-me/dist-tags");
        Assert.Equal(["latest=1.0.0", "next=1.0.0"], distTags.EnumerateObject().Select(t => t.Name + "=" + t.Value.GetString()).Order());
    }

    [Fact]
    public async Task NpmUploadPageTakesAUserWhoMayPush()
    {
        var feedId = CreateFeed("npm-upload-pusher", FeedTypes.Npm);
        DB.Users_CreateOrUpdateUser("npm-pusher", "npm-pusher", null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword("npm-pusher", "pw");
        DB.Security_AddPrivilege(null, "npm-pusher", "U", DB.Security_CreateOrUpdateRole(null, "Push npm-upload-pusher", null, "1,2,4"), feedId, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();
        using var pusher = await app.SignInAsync("npm-pusher", "pw");

        // The add dialog offers browser upload to a user who may push, so the upload page takes the file.
        Assert.Contains("npm-packages/add-package/upload", await GetTextAsync(pusher, "packages/add-npm-package?FeedId=" + feedId));
        var url = "npm-packages/add-package/upload?FeedId=" + feedId;
        await AssertStatusAsync(HttpStatusCode.OK, await pusher.PostAsync(url, UploadForm(await GetTextAsync(pusher, url), "latest", Tarball("pushed", "1.0.0"))));
        Assert.Equal("pushed", Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Name);
        // Pushing is not replacing: the same version again is refused, as npm publish refuses it.
        Assert.Contains("not a valid npm package", await (await pusher.PostAsync(url, UploadForm(await GetTextAsync(pusher, url), "latest", Tarball("pushed", "1.0.0")))).Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The npm upload page's postback with the Tags box and the tarball, as a browser sends it.
    /// </summary>
    private static MultipartFormDataContent UploadForm(string form, string tags, byte[] tgz) => new()
    {
        { new StringContent(ButtonId(form, "Upload File")), "__AhEventTarget" },
        { new StringContent("click"), "__AhEventName" },
        { new StringContent(tags), FieldNames(form, "text")[0] },
        { new ByteArrayContent(tgz), FieldNames(form, "file")[0], "package.tgz" },
    };

    internal static StringContent PublishDocument(string name, string version, byte[] tgz, string tag = "latest")
    {
        // As npm publish sends it: the package document with the tarball attached in base64.
        var fileName = name.Split('/')[^1] + "-" + version + ".tgz";
        var body = new Dictionary<string, object>
        {
            ["_id"] = name,
            ["name"] = name,
            ["description"] = "A test package.",
            ["dist-tags"] = new Dictionary<string, string> { [tag] = version },
            ["versions"] = new Dictionary<string, object> { [version] = new Dictionary<string, object> { ["name"] = name, ["version"] = version, ["_id"] = name + "@" + version, ["dist"] = new { tarball = "http://localhost/" + fileName } } },
            ["access"] = null!,
            ["_attachments"] = new Dictionary<string, object> { [fileName] = new { content_type = "application/octet-stream", data = Convert.ToBase64String(tgz), length = tgz.Length } },
        };
        return new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    }

    internal static byte[] Tarball(string name, string version)
    {
        var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
        using (var tar = new TarWriter(gzip))
        {
            var json = JsonSerializer.Serialize(new { name, version, description = "A test package.", main = "index.js", license = "MIT" });
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "package/package.json") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(json)) });
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "package/index.js") { DataStream = new MemoryStream("module.exports = 1;\n"u8.ToArray()) });
        }
        return output.ToArray();
    }

    // ---- Bower ----

    [Fact]
    public async Task BowerRegisterListSearchAndLookup()
    {
        var feedId = CreateFeed("bower-feed", FeedTypes.Bower);
        using var http = app.BasicClient();

        // As bower register sends it.
        var register = await http.PostAsync("bower/bower-feed/packages", new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "jquery-lite", ["url"] = "git://git.example/jquery-lite.git" }));
        await AssertStatusAsync(HttpStatusCode.Created, register);
        await AssertStatusAsync(HttpStatusCode.Created, await http.PostAsync("bower/bower-feed/packages", new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "moment-lite", ["url"] = "https://git.example/moment-lite.git" })));
        Assert.Equal("git://git.example/jquery-lite.git", DB.BowerPackages_GetPackage(feedId, "jquery-lite").Repository_Url);

        var list = await GetJsonAsync(http, "bower/bower-feed/packages");
        Assert.Equal(["jquery-lite", "moment-lite"], list.EnumerateArray().Select(p => p.GetProperty("name").GetString()).Order());
        var search = await GetJsonAsync(http, "bower/bower-feed/packages/search/jquery");
        Assert.Equal(["jquery-lite"], search.EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        // bower install asks for the package by name and clones the URL it gets.
        var lookup = await GetJsonAsync(http, "bower/bower-feed/packages/moment-lite");
        Assert.Equal("https://git.example/moment-lite.git", lookup.GetProperty("url").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("bower/bower-feed/packages/unknown")).StatusCode);

        var missing = await http.PostAsync("bower/bower-feed/packages", new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "no-url" }));
        await AssertStatusAsync(HttpStatusCode.BadRequest, missing);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("bower/bower-feed/packages")).StatusCode);
    }
}
