using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The HTTP APIs behind the licence: feed management (/api/management), promotions, repackaging,
/// storage and the native API (/api/json), called with stored API keys of given rights or with
/// Admin's credentials.
/// </summary>
[Collection("shared configuration")]
public sealed class ApiTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    [Fact]
    public async Task ManagementApiCreatesListsGetsUpdatesAndDeletesAFeed()
    {
        using var http = AdminClient();
        var create = await http.PostAsync("api/management/feeds/create", Json(new { name = "mgmt-feed", feedType = "universal", description = "made by the API" }));
        Assert.True(create.StatusCode == HttpStatusCode.Created, await create.Content.ReadAsStringAsync());
        Assert.Equal("made by the API", (string?)JObject.Parse(await create.Content.ReadAsStringAsync())["description"]);

        Assert.Equal("Universal", DB.Feeds_GetFeed(null, "mgmt-feed")?.FeedType_Name);

        var list = JArray.Parse(await http.GetStringAsync("api/management/feeds/list"));
        Assert.Contains(list, f => (string?)f["name"] == "mgmt-feed" && (string?)f["feedType"] == "universal");

        var update = await http.PostAsync("api/management/feeds/update/mgmt-feed", Json(new { description = "changed", active = false }));
        Assert.True(update.StatusCode == HttpStatusCode.Created, await update.Content.ReadAsStringAsync());
        var got = JObject.Parse(await http.GetStringAsync("api/management/feeds/get/mgmt-feed"));
        Assert.Equal("changed", (string?)got["description"]);
        Assert.False((bool?)got["active"]);

        var delete = await http.PostAsync("api/management/feeds/delete/mgmt-feed", null);
        Assert.True(delete.StatusCode == HttpStatusCode.OK, await delete.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/management/feeds/get/mgmt-feed")).StatusCode);
    }

    [Fact]
    public async Task ManagementApiKeepsFeedConnectorsWhenAnUpdateNamesAnUnknownConnector()
    {
        var feedId = DB.Feeds_CreateFeed("conn-feed", "Universal", null);
        DB.Feeds_AddFeedConnector(feedId, DB.Connectors_CreateOrUpdateConnector("Universal", "conn-kept", "https://example.org/upack/kept", new ConnectorConfig().ToXml()));

        using var http = AdminClient();
        var update = await http.PostAsync("api/management/feeds/update/conn-feed", Json(new { connectors = new[] { "no-such-connector" } }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, update.StatusCode);
        Assert.Equal(["conn-kept"], DB.Feeds_GetFeedConnectors(feedId).Select(c => c.Connector_Name));
    }

    [Fact]
    public async Task ManagementApiRefusesKeyWithoutManagementRightAndUnknownFeedType()
    {
        using var promoter = KeyClient(CreateKey(promotion: true));
        var refused = await promoter.PostAsync("api/management/feeds/create", Json(new { name = "refused-feed", feedType = "nuget" }));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Null(DB.Feeds_GetFeed(null, "refused-feed"));

        using var manager = KeyClient(CreateKey(feedManagement: true));
        var badType = await manager.PostAsync("api/management/feeds/create", Json(new { name = "bad-type", feedType = "nosuch" }));
        Assert.Equal(HttpStatusCode.BadRequest, badType.StatusCode);
        Assert.Contains("A valid feed type is required", await badType.Content.ReadAsStringAsync());

        var made = await manager.PostAsync("api/management/feeds/create", Json(new { name = "key-feed", feedType = "npm" }));
        Assert.Equal(HttpStatusCode.Created, made.StatusCode);
        Assert.Equal("npm", DB.Feeds_GetFeed(null, "key-feed")?.FeedType_Name);
    }

    [Fact]
    public async Task NativeApiCallsAProcedureWithAFullControlKeyOnly()
    {
        DB.Feeds_CreateFeed("native-feed", "NuGet", null);

        using var native = KeyClient(CreateKey(native: true));
        var feeds = await native.GetAsync("api/json/Feeds_GetFeeds");
        Assert.True(feeds.StatusCode == HttpStatusCode.OK, await feeds.Content.ReadAsStringAsync());
        Assert.Contains(JArray.Parse(await feeds.Content.ReadAsStringAsync()), f => (string?)f["Feed_Name"] == "native-feed");
        Assert.Equal(HttpStatusCode.NotFound, (await native.GetAsync("api/json/NoSuch_Procedure")).StatusCode);

        using var manager = KeyClient(CreateKey(feedManagement: true));
        var refused = await manager.GetAsync("api/json/Feeds_GetFeeds");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("does not permit access to the native API", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PromotionApiPromotesAPackageAndListsThePromotion()
    {
        await AddUniversalPackageAsync(await CreateFeedAsync("promote-from"), "tool", "1.0.0");
        await CreateFeedAsync("promote-to");

        using var promoter = KeyClient(CreateKey(promotion: true));
        var promote = await promoter.PostAsync("api/promotions/promote", Json(new { fromFeed = "promote-from", toFeed = "promote-to", group = "acme", name = "tool", version = "1.0.0", comments = "ready" }));
        Assert.True(promote.IsSuccessStatusCode, await promote.Content.ReadAsStringAsync());
        Assert.Equal("1.0.0", Assert.Single(PackageVersions("promote-to", "tool")).Package_Version);

        var list = JArray.Parse(await promoter.GetStringAsync("api/promotions/list?fromFeed=promote-from"));
        var entry = Assert.Single(list);
        Assert.Equal("tool", (string?)entry["packageName"]);
        Assert.Equal("universal", (string?)entry["packageType"]);
        var promotion = Assert.Single((JArray)entry["promotions"]!);
        Assert.Equal("promote-to", (string?)promotion["toFeed"]);
        Assert.Equal("ready", (string?)promotion["comments"]);
    }

    [Fact]
    public async Task PromotionAndRepackagingApisRefuseKeysWithoutTheirRightAndMismatchedFeeds()
    {
        await AddUniversalPackageAsync(await CreateFeedAsync("rules-from"), "app", "1.0.0");
        await CreateFeedAsync("rules-npm", "npm");

        using var repackager = KeyClient(CreateKey(repackaging: true));
        using var promoter = KeyClient(CreateKey(promotion: true));
        var promotion = new { fromFeed = "rules-from", toFeed = "rules-npm", group = "acme", name = "app", version = "1.0.0" };
        await AssertAnswerAsync(HttpStatusCode.Forbidden, "does not permit access to promote", repackager.PostAsync("api/promotions/promote", Json(promotion)));
        await AssertAnswerAsync(HttpStatusCode.BadRequest, "must have matching feed types (Universal != npm)", promoter.PostAsync("api/promotions/promote", Json(promotion)));
        await AssertAnswerAsync(HttpStatusCode.NotFound, "Package not found", promoter.PostAsync("api/promotions/promote", Json(promotion with { toFeed = "rules-from", version = "9.9.9" })));

        var repackaging = new { feed = "rules-from", group = "acme", name = "app", version = "1.0.0", newVersion = "1.0.1", toFeed = (string?)null };
        await AssertAnswerAsync(HttpStatusCode.Forbidden, "does not permit access to the Repackaging API", promoter.PostAsync("api/repackaging/repackage", Json(repackaging)));
        // Repackaging into another feed promotes too, which needs the promotion right.
        await AssertAnswerAsync(HttpStatusCode.Forbidden, "does not permit access to promote", repackager.PostAsync("api/repackaging/repackage", Json(repackaging with { toFeed = "rules-from" })));
        Assert.Equal(["1.0.0"], PackageVersions("rules-from", "app").Select(v => v.Package_Version));
    }

    [Fact]
    public async Task RepackagingApiMakesTheNewVersion()
    {
        await AddUniversalPackageAsync(await CreateFeedAsync("repack"), "lib", "2.0.0-rc.1");

        using var repackager = KeyClient(CreateKey(repackaging: true));
        var repackage = await repackager.PostAsync("api/repackaging/repackage", Json(new { feed = "repack", group = "acme", name = "lib", version = "2.0.0-rc.1", newVersion = "2.0.0", comments = "released" }));
        Assert.True(repackage.IsSuccessStatusCode, await repackage.Content.ReadAsStringAsync());

        Assert.Equal(["2.0.0", "2.0.0-rc.1"], PackageVersions("repack", "lib").Select(v => v.Package_Version).Order());
    }

    [Fact]
    public async Task StorageApiDescribesTheStorageTypesAndAFeedsStorage()
    {
        await CreateFeedAsync("stored");
        using var http = AdminClient();

        var types = JArray.Parse(await http.GetStringAsync("api/storage"));
        Assert.Equal("disk", (string?)types[0]["id"]);
        var feed = JObject.Parse(await http.GetStringAsync("api/storage?feed=stored"));
        Assert.Equal("disk", (string?)feed["id"]);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/storage?feed=nosuch")).StatusCode);
        var post = await http.PostAsync("api/storage", Json(new { id = "disk" }));
        Assert.Equal(HttpStatusCode.BadRequest, post.StatusCode);
        Assert.Contains("Missing required query argument: feed", await post.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StorageApiKeepsTheSecretWhenTheMaskedSettingsArePostedBack()
    {
        await CreateFeedAsync("secret-store");
        using var http = AdminClient();
        var set = await http.PostAsync("api/storage?feed=secret-store", Json(new { id = "keyed", properties = new { Bucket = "pkgs", SecretKey = "s3cret" } }));
        Assert.True(set.IsSuccessStatusCode, await set.Content.ReadAsStringAsync());

        var got = await http.GetStringAsync("api/storage?feed=secret-store");
        Assert.Equal("*****", (string?)JObject.Parse(got)["properties"]!["SecretKey"]);
        var back = await http.PostAsync("api/storage?feed=secret-store", new StringContent(got, Encoding.UTF8, "application/json"));
        Assert.True(back.IsSuccessStatusCode, await back.Content.ReadAsStringAsync());

        var store = Assert.IsType<KeyedFileSystem>(Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml(DB.Feeds_GetFeed(null, "secret-store")!.PackageStoreConfiguration_Xml));
        Assert.Equal(("pkgs", "s3cret"), (store.Bucket, store.SecretKey));
    }

    private static async Task AssertAnswerAsync(HttpStatusCode status, string message, Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == status, $"{(int)response.StatusCode} {body}");
        Assert.Contains(message, body);
    }

    private static IList<Privobex.ProGet.Data.Tables.UniversalFeedPackageVersions_Extended> PackageVersions(string feedName, string name)
        => DB.Context.Default.Universal_GetPackageVersions(DB.Feeds_GetFeed(null, feedName)!.Feed_Id, "acme", name).ToList();

    private async Task<string> CreateFeedAsync(string name, string feedType = "universal")
    {
        using var http = AdminClient();
        Assert.Equal(HttpStatusCode.Created, (await http.PostAsync("api/management/feeds/create", Json(new { name, feedType }))).StatusCode);
        return name;
    }

    /// <summary>
    /// Adds a Universal package (upack.json and one file) through the feed's own add path.
    /// </summary>
    private static async Task AddUniversalPackageAsync(string feedName, string name, string version)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var manifest = new StreamWriter(archive.CreateEntry("upack.json").Open()))
                manifest.Write(Newtonsoft.Json.JsonConvert.SerializeObject(new { group = "acme", name, version }));
            using (var file = new StreamWriter(archive.CreateEntry("package/readme.txt").Open()))
                file.Write("hello");
        }
        zip.Position = 0;
        using var feed = (UPackFeed)Feed.GetFeed(DB.Feeds_GetFeed(null, feedName)!);
        await feed.AddPackageAsync(zip);
    }

    /// <summary>
    /// A key made as the API key pages make one, with the given rights and no user.
    /// </summary>
    private static string CreateKey(bool native = false, bool feedManagement = false, bool promotion = false, bool repackaging = false)
    {
        var key = ProGetApiKey.GenerateKey();
        ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "test key", null, null, new OtherApiKeyOptions(null, native, feedManagement, promotion, repackaging, false, false), null);
        return key;
    }

    private HttpClient KeyClient(string key)
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", key);
        return http;
    }

    /// <summary>
    /// Admin's user name and password given as the key (a pseudo-key), which these API handlers
    /// accept in place of a stored key.
    /// </summary>
    private HttpClient AdminClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        return http;
    }

    private static StringContent Json(object body) => new(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// A package store with a plain and an encrypted setting, as the storage API lists it ("keyed").
    /// </summary>
    public sealed class KeyedFileSystem : Privobex.Extensibility.FileSystems.FileSystem
    {
        [Privobex.Serialization.Persistent] public string? Bucket { get; set; }
        [Privobex.Serialization.Persistent(Encrypted = true)] public string? SecretKey { get; set; }

        public override bool CaseSensitive => true;
        public override Task<Stream?> OpenReadAsync(string fileName, Privobex.Extensibility.FileSystems.FileAccessHints hints = default, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task<Stream> CreateFileAsync(string fileName, Privobex.Extensibility.FileSystems.FileAccessHints hints = default, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task DeleteFileAsync(string fileName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task CreateDirectoryAsync(string directoryName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task DeleteDirectoryAsync(string directoryName, bool recursive, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task<Privobex.Extensibility.FileSystems.FileSystemItem?> GetInfoAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override IAsyncEnumerable<Privobex.Extensibility.FileSystems.FileSystemItem> ListContentsAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
