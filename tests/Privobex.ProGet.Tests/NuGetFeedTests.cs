using System.Collections.Immutable;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection.Metadata;
using System.Runtime.Caching;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using static Privobex.ProGet.Tests.FeedRequests;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The NuGet feed endpoints (v2, v3, push and delete, symbol and source servers; also Chocolatey and
/// PowerShell feeds), tried with the requests the NuGet client, a debugger and choco send, behind the licence.
/// </summary>
[Collection("shared configuration")]
public sealed class NuGetFeedTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // ---- NuGet: push ----

    [Fact]
    public async Task NuGetPushStoresThePackage()
    {
        var feedId = CreateFeed("nuget-push", FeedTypes.NuGet);
        using var http = app.CreateClient();

        var push = await PushAsync(http, "nuget-push/", Nupkg("Push.Me", "1.0.0"), FeedKey(feedId, overwriteAndDelete: false));

        await AssertStatusAsync(HttpStatusCode.Created, push);
        var feed = (NuGetFeed)Feed.GetFeed("nuget-push");
        Assert.Equal(["1.0.0"], (await feed.GetPackageVersionsAsync("Push.Me")).Select(v => v.ToString()));
    }

    [Fact]
    public async Task NuGetSecondPushOfAVersionNeedsTheOverwriteTask()
    {
        var feedId = CreateFeed("nuget-overwrite", FeedTypes.NuGet);
        using var http = app.CreateClient();
        var addOnly = FeedKey(feedId, overwriteAndDelete: false);
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-overwrite/", Nupkg("Twice", "1.0.0"), addOnly));

        var again = await PushAsync(http, "nuget-overwrite/", Nupkg("Twice", "1.0.0", "changed"), addOnly);
        await AssertStatusAsync(HttpStatusCode.Conflict, again);
        Assert.Contains("The package Twice.1.0.0 already exists and the user", await again.Content.ReadAsStringAsync());

        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-overwrite/", Nupkg("Twice", "1.0.0", "changed"), FeedKey(feedId, overwriteAndDelete: true)));
        var anonymous = await PushAsync(http, "nuget-overwrite/", Nupkg("Twice", "2.0.0"), "");
        await AssertStatusAsync(HttpStatusCode.Unauthorized, anonymous);
        Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
    }

    [Fact]
    public async Task NuGetDeleteRemovesAVersion()
    {
        var feedId = CreateFeed("nuget-delete", FeedTypes.NuGet);
        using var http = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-delete/", Nupkg("Gone", "1.0.0"), "Admin:Admin"));
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-delete/", Nupkg("Gone", "1.1.0"), "Admin:Admin"));

        // As dotnet nuget delete sends it: DELETE {PackagePublish}/{id}/{version} with the key.
        using var refused = new HttpRequestMessage(HttpMethod.Delete, "nuget/nuget-delete/package/Gone/1.0.0") { Headers = { { "X-NuGet-ApiKey", FeedKey(feedId, overwriteAndDelete: false) } } };
        await AssertStatusAsync(HttpStatusCode.Forbidden, await app.CreateClient().SendAsync(refused));
        using var delete = new HttpRequestMessage(HttpMethod.Delete, "nuget/nuget-delete/package/Gone/1.0.0") { Headers = { { "X-NuGet-ApiKey", FeedKey(feedId, overwriteAndDelete: true) } } };
        await AssertStatusAsync(HttpStatusCode.OK, await app.CreateClient().SendAsync(delete));

        var versions = await GetJsonAsync(http, "nuget/nuget-delete/v3/flatcontainer/gone/index.json");
        Assert.Equal(["1.1.0"], versions.GetProperty("versions").EnumerateArray().Select(v => v.GetString()));
    }

    [Fact]
    public async Task NuGetFeedAnswers503WithoutAValidLicence()
    {
        CreateFeed("nuget-unlicensed", FeedTypes.NuGet);
        using var http = app.BasicClient();
        MemoryCache.Default.Remove("ProGetLicenseKeyInfo");
        try
        {
            // The client gets the feed's own refusal, not the licensing page a browser is sent to.
            var push = await PushAsync(http, "nuget-unlicensed/", Nupkg("Refused", "1.0.0"), "Admin:Admin");
            await AssertStatusAsync(HttpStatusCode.ServiceUnavailable, push);
            Assert.Equal("The license key is invalid.", await push.Content.ReadAsStringAsync());
            await AssertStatusAsync(HttpStatusCode.ServiceUnavailable, await http.GetAsync("nuget/nuget-unlicensed/v3/index.json"));
        }
        finally
        {
            LicensedWebApplication.SetValidLicence();
        }
        Assert.Empty(await ((NuGetFeed)Feed.GetFeed("nuget-unlicensed")).GetPackageVersionsAsync("Refused"));
    }

    // ---- NuGet: v3 ----

    [Fact]
    public async Task NuGetV3ServesIndexRegistrationsFlatContainerAndSearch()
    {
        CreateFeed("nuget-v3", FeedTypes.NuGet);
        using var http = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-v3/", Nupkg("Restore.Me", "1.0.0"), "Admin:Admin"));
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-v3/package", Nupkg("Restore.Me", "1.1.0-beta"), "Admin:Admin"));

        var index = await GetJsonAsync(http, "nuget/nuget-v3/v3/index.json");
        var types = index.GetProperty("resources").EnumerateArray().ToDictionary(r => r.GetProperty("@type").GetString()!, r => r.GetProperty("@id").GetString()!);
        Assert.Equal(app.BaseAddress + "nuget/nuget-v3/v3/flatcontainer", types["PackageBaseAddress/3.0.0"]);
        Assert.Equal(app.BaseAddress + "nuget/nuget-v3/package", types["PackagePublish/2.0.0"]);

        var versions = await GetJsonAsync(http, "nuget/nuget-v3/v3/flatcontainer/restore.me/index.json");
        Assert.Equal(["1.0.0", "1.1.0-beta"], versions.GetProperty("versions").EnumerateArray().Select(v => v.GetString()));
        var nupkg = await http.GetAsync("nuget/nuget-v3/v3/flatcontainer/restore.me/1.0.0/restore.me.1.0.0.nupkg");
        await AssertStatusAsync(HttpStatusCode.OK, nupkg);
        using (var zip = new ZipArchive(await nupkg.Content.ReadAsStreamAsync()))
            Assert.NotNull(zip.GetEntry("Restore.Me.nuspec"));
        Assert.Contains("<id>Restore.Me</id>", await http.GetStringAsync("nuget/nuget-v3/v3/flatcontainer/restore.me/1.0.0/restore.me.nuspec"));

        var registration = await GetJsonAsync(http, "nuget/nuget-v3/v3/registrations/restore.me/index.json");
        var leaves = registration.GetProperty("items")[0].GetProperty("items").EnumerateArray().Select(i => i.GetProperty("catalogEntry").GetProperty("version").GetString());
        Assert.Equal(["1.0.0", "1.1.0-beta"], leaves);

        var search = await GetJsonAsync(http, "nuget/nuget-v3/v3/search?q=restore&prerelease=true&semVerLevel=2.0.0");
        Assert.Equal("Restore.Me", search.GetProperty("data")[0].GetProperty("id").GetString());
        Assert.Equal("1.1.0-beta", search.GetProperty("data")[0].GetProperty("version").GetString());
        var autocomplete = await GetJsonAsync(http, "nuget/nuget-v3/v3/autocomplete?q=rest");
        Assert.Equal(["Restore.Me"], autocomplete.GetProperty("data").EnumerateArray().Select(v => v.GetString()));
    }

    [Fact]
    public async Task NuGetV3ServesTheVulnerabilityIndexOfAScannedFeed()
    {
        CreateFeed("nuget-v3-vulns", FeedTypes.NuGet, vulnerabilityScanning: true);
        using var http = app.BasicClient();
        var url = (await GetJsonAsync(http, "nuget/nuget-v3-vulns/v3/vulnerabilities/index.json"))[0].GetProperty("@id").GetString()!;

        // The index is served as stored to a client that accepts Brotli: a complete stream.
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.AcceptEncoding.ParseAdd("br");
        var br = await http.SendAsync(request);
        await AssertStatusAsync(HttpStatusCode.OK, br);
        var json = new byte[1 << 20];
        Assert.True(BrotliDecoder.TryDecompress(await br.Content.ReadAsByteArrayAsync(), json, out var length));
        Assert.Equal(JsonValueKind.Object, JsonDocument.Parse(json.AsMemory(0, length)).RootElement.ValueKind);

        // A client that accepts gzip but not Brotli gets the whole index gzipped, and one that
        // accepts neither gets it as plain JSON.
        var gzipRequest = new HttpRequestMessage(HttpMethod.Get, url);
        gzipRequest.Headers.AcceptEncoding.ParseAdd("gzip");
        var gzip = await http.SendAsync(gzipRequest);
        await AssertStatusAsync(HttpStatusCode.OK, gzip);
        using var gunzip = new GZipStream(await gzip.Content.ReadAsStreamAsync(), CompressionMode.Decompress);
        Assert.Equal(JsonValueKind.Object, JsonDocument.Parse(gunzip).RootElement.ValueKind);
        Assert.Equal(JsonValueKind.Object, JsonDocument.Parse(await GetTextAsync(http, url)).RootElement.ValueKind);
    }

    [Fact]
    public async Task NuGetV3RegistrationKeepsAnExclusiveMinimumDependencyRange()
    {
        CreateFeed("nuget-ranges", FeedTypes.NuGet);
        using var http = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-ranges/", Nupkg("Needs.Newer", "1.0.0", dependencies: """<dependency id="Restore.Me" version="(1.0.0,)" />"""), "Admin:Admin"));

        var registration = await GetJsonAsync(http, "nuget/nuget-ranges/v3/registrations/needs.newer/index.json");
        var entry = registration.GetProperty("items")[0].GetProperty("items")[0].GetProperty("catalogEntry");
        Assert.Equal("(1.0.0,)", entry.GetProperty("dependencyGroups")[0].GetProperty("dependencies")[0].GetProperty("range").GetString());
    }

    // ---- NuGet: v2 OData ----

    [Fact]
    public async Task NuGetV2ServesODataQueriesAndDownload()
    {
        CreateFeed("nuget-v2", FeedTypes.NuGet);
        using var http = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-v2/", Nupkg("Old.Client", "1.0.0"), "Admin:Admin"));
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-v2/", Nupkg("Old.Client", "2.0.0"), "Admin:Admin"));

        Assert.Contains("<collection href=\"Packages\"", await GetTextAsync(http, "nuget/nuget-v2/"));
        Assert.Contains("EntitySet=\"Packages\"", await GetTextAsync(http, "nuget/nuget-v2/$metadata"));
        Assert.Contains("<d:Version>2.0.0</d:Version>", await GetTextAsync(http, "nuget/nuget-v2/Packages(Id='Old.Client',Version='2.0.0')"));
        var all = await GetTextAsync(http, "nuget/nuget-v2/Packages()?$filter=IsLatestVersion&$top=30");
        Assert.Contains("<d:Version>2.0.0</d:Version>", all);
        Assert.DoesNotContain("<d:Version>1.0.0</d:Version>", all);
        // Comparisons bind tighter than "and", and "and" tighter than "or".
        var one = await GetTextAsync(http, "nuget/nuget-v2/Packages()?$filter=" + Uri.EscapeDataString("Id eq 'Old.Client' and Version eq '1.0.0'"));
        Assert.Contains("<d:Version>1.0.0</d:Version>", one);
        Assert.DoesNotContain("<d:Version>2.0.0</d:Version>", one);
        var either = await GetTextAsync(http, "nuget/nuget-v2/Packages()?$filter=" + Uri.EscapeDataString("Version eq '1.0.0' or Version eq '2.0.0' and IsLatestVersion"));
        Assert.Contains("<d:Version>1.0.0</d:Version>", either);
        Assert.Contains("<d:Version>2.0.0</d:Version>", either);
        var byId = await GetTextAsync(http, "nuget/nuget-v2/FindPackagesById()?id='Old.Client'&semVerLevel=2.0.0");
        Assert.Contains("<d:Version>1.0.0</d:Version>", byId);
        Assert.Contains("<d:Version>2.0.0</d:Version>", byId);
        Assert.Contains("Old.Client", await GetTextAsync(http, "nuget/nuget-v2/Search()?$filter=IsLatestVersion&searchTerm='old'&targetFramework=''&includePrerelease=false&$skip=0&$top=30"));
        Assert.Contains("<d:Version>2.0.0</d:Version>", await GetTextAsync(http, "nuget/nuget-v2/GetUpdates()?packageIds='Old.Client'&versions='1.0.0'&includePrerelease=false&includeAllVersions=false&targetFrameworks=''&versionConstraints=''"));

        // Without a version, a package the feed does not hold is not found.
        await AssertStatusAsync(HttpStatusCode.NotFound, await http.GetAsync("nuget/nuget-v2/package/No.Such.Client"));

        // A $batch part answers its own query, and the signed-in answer is not shared-cacheable.
        var batch = new StringContent("--b1\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\nGET Packages(Id='Old.Client',Version='1.0.0') HTTP/1.1\r\n\r\n--b1--\r\n");
        batch.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/mixed; boundary=b1");
        var batched = await http.PostAsync("nuget/nuget-v2/$batch", batch);
        await AssertStatusAsync(HttpStatusCode.OK, batched);
        Assert.Contains("<d:Version>1.0.0</d:Version>", await batched.Content.ReadAsStringAsync());
        Assert.True(batched.Headers.CacheControl?.Private);

        var download = await http.GetAsync("nuget/nuget-v2/package/Old.Client/1.0.0");
        await AssertStatusAsync(HttpStatusCode.OK, download);
        using var zip = new ZipArchive(await download.Content.ReadAsStreamAsync());
        Assert.Contains("<version>1.0.0</version>", new StreamReader(zip.GetEntry("Old.Client.nuspec")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task NuGetV2FilterReadsADecimalTheSameForAUserWithACommaLocale()
    {
        var feedId = CreateFeed("nuget-v2-locale", FeedTypes.NuGet);
        using (var admin = app.BasicClient())
            await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(admin, "nuget-v2-locale/", Nupkg("Half.Size", "1.0.0"), "Admin:Admin"));
        // A reader whose locale (Preferences) writes 0,5 for a half.
        DB.Users_CreateOrUpdateUser("de-reader", "de-reader", null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword("de-reader", "pw");
        DB.Security_AddPrivilege(null, "de-reader", "U", DB.Security_CreateOrUpdateRole(null, "View nuget-v2-locale", null, "1"), feedId, null, "G");
        DB.UserConfiguration_SetValue("de-reader", "ThreadCulture", "de-DE");
        WebApplication.Security.WebUserContext.ClearCache();
        using var http = await app.SignInAsync("de-reader", "pw");

        var half = await GetTextAsync(http, "nuget/nuget-v2-locale/Packages()?$filter=" + Uri.EscapeDataString("PackageSize mul 0.5 lt PackageSize"));
        Assert.Contains("<d:Version>1.0.0</d:Version>", half);
    }

    // ---- NuGet: symbol server ----

    [Fact]
    public async Task NuGetSymbolPackageServesItsPdb()
    {
        var feedId = CreateFeed("nuget-symbols", FeedTypes.NuGet);
        using (var admin = await app.SignInAsync())
        {
            // The symbol server is turned on as the feed's settings page does it.
            var url = "administration/feeds/nuget/configure-symbol-server?FeedId=" + feedId;
            var form = await GetTextAsync(admin, url);
            await admin.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(form, "Save"), "click", (FieldNames(form, "select")[0], "Snupkg")));
        }
        Assert.Equal(SymbolServerSupport.Snupkg, ((NuGetFeed)Feed.GetFeed(feedId)).SymbolServerSupport);
        using var http = app.BasicClient();
        var index = await GetJsonAsync(http, "nuget/nuget-symbols/v3/index.json");
        Assert.Contains(index.GetProperty("resources").EnumerateArray(), r => r.GetProperty("@type").GetString() == "SymbolPackagePublish/4.9.0" && r.GetProperty("@id").GetString() == app.BaseAddress + "nuget/nuget-symbols/symbolpackage");

        // A portable PDB: this test assembly's own.
        var pdb = await File.ReadAllBytesAsync(Path.ChangeExtension(typeof(NuGetFeedTests).Assembly.Location, ".pdb"));
        using var provider = MetadataReaderProvider.FromPortablePdbImage(ImmutableArray.Create(pdb));
        var guid = new Guid(provider.GetMetadataReader().DebugMetadataHeader!.Id.AsSpan(0, 16)).ToString("N");

        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-symbols/", Nupkg("Sym.Lib", "1.0.0"), "Admin:Admin"));
        var symbols = Nupkg("Sym.Lib", "1.0.0", packageType: "SymbolsPackage", files: [("lib/net8.0/Sym.Lib.pdb", pdb)]);
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-symbols/symbolpackage", symbols, "Admin:Admin"));

        // As a debugger asks a symbol server: {file}/{GUID}{age}/{file}, age FFFFFFFF for a portable PDB.
        var served = await http.GetAsync($"symbols/nuget-symbols/Sym.Lib.pdb/{guid}FFFFFFFF/Sym.Lib.pdb");
        await AssertStatusAsync(HttpStatusCode.OK, served);
        Assert.Equal(pdb, await served.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"symbols/nuget-symbols/Sym.Lib.pdb/{Guid.NewGuid():N}FFFFFFFF/Sym.Lib.pdb")).StatusCode);
    }

    [Fact]
    public async Task NuGetLegacySymbolsServeThePdbAndItsSourceFiles()
    {
        CreateFeed("nuget-legacy-symbols", FeedTypes.NuGet, SymbolServerSupport.Legacy);
        using var http = app.BasicClient();
        var pdb = await File.ReadAllBytesAsync(Path.ChangeExtension(typeof(NuGetFeedTests).Assembly.Location, ".pdb"));
        using var provider = MetadataReaderProvider.FromPortablePdbImage(ImmutableArray.Create(pdb));
        var guid = new Guid(provider.GetMetadataReader().DebugMetadataHeader!.Id.AsSpan(0, 16)).ToString("N");

        // A .symbols.nupkg: the PDB beside the library and the sources under src/.
        var package = Nupkg("Src.Lib", "2.0.0", files: [("lib/net8.0/Src.Lib.pdb", pdb), ("src/Lib/Class1.cs", "class Class1 { }"u8.ToArray())]);
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-legacy-symbols/", package, "Admin:Admin"));

        var served = await http.GetAsync($"symbols/nuget-legacy-symbols/Src.Lib.pdb/{guid}FFFFFFFF/Src.Lib.pdb");
        await AssertStatusAsync(HttpStatusCode.OK, served);
        Assert.Equal(pdb, await served.Content.ReadAsByteArrayAsync());

        // The source server answers the path the srcsrv stream names: {feed}/{id}/{version}/{path under src/}.
        using var signedIn = await app.SignInAsync();
        Assert.Equal("class Class1 { }", await GetTextAsync(signedIn, "source-files/nuget-legacy-symbols/Src.Lib/2.0.0/Lib/Class1.cs"));
        Assert.Equal(HttpStatusCode.NotFound, (await signedIn.GetAsync("source-files/nuget-legacy-symbols/Src.Lib/2.0.0/Lib/Missing.cs")).StatusCode);
    }

    [Fact]
    public async Task NuGetSymbolFileServedToAFeedReader()
    {
        var feedId = CreateFeed("nuget-reader-symbols", FeedTypes.NuGet, SymbolServerSupport.Legacy);
        var pdb = await File.ReadAllBytesAsync(Path.ChangeExtension(typeof(NuGetFeedTests).Assembly.Location, ".pdb"));
        using var provider = MetadataReaderProvider.FromPortablePdbImage(ImmutableArray.Create(pdb));
        var guid = new Guid(provider.GetMetadataReader().DebugMetadataHeader!.Id.AsSpan(0, 16)).ToString("N");
        using var admin = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(admin, "nuget-reader-symbols/", Nupkg("Read.Lib", "1.0.0", files: [("lib/net8.0/Read.Lib.pdb", pdb)]), "Admin:Admin"));

        // A user who may view the feed and download its packages, but not manage them.
        DB.Users_CreateOrUpdateUser("symbol-reader", "symbol-reader", null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword("symbol-reader", "pw");
        DB.Security_AddPrivilege(null, "symbol-reader", "U", DB.Security_CreateOrUpdateRole(null, "View nuget-reader-symbols", null, "1,2"), feedId, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();

        using var reader = app.BasicClient("symbol-reader", "pw");
        var served = await reader.GetAsync($"symbols/nuget-reader-symbols/Read.Lib.pdb/{guid}FFFFFFFF/Read.Lib.pdb");
        await AssertStatusAsync(HttpStatusCode.OK, served);
        Assert.Equal(pdb, await served.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task NuGetSymbolPackageRefusedWithoutTheSymbolServer()
    {
        CreateFeed("nuget-nosymbols", FeedTypes.NuGet);
        using var http = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, "nuget-nosymbols/", Nupkg("NoSym", "1.0.0"), "Admin:Admin"));

        var push = await PushAsync(http, "nuget-nosymbols/symbolpackage", Nupkg("NoSym", "1.0.0", packageType: "SymbolsPackage"), "Admin:Admin");

        await AssertStatusAsync(HttpStatusCode.BadRequest, push);
        Assert.Contains("cannot be uploaded unless this feed's Symbol Server", await push.Content.ReadAsStringAsync());
    }

    // ---- NuGet pages ----

    [Fact]
    public async Task NuGetAddPackageAndSettingsPagesRender()
    {
        var feedId = CreateFeed("nuget-pages", FeedTypes.NuGet);
        using var http = await app.SignInAsync();

        foreach (var page in new[] { "packages/nuget/add-package", "packages/add-package/push", "packages/add-package/upload", "administration/feeds/nuget/configure-symbol-server", "administration/feeds/nuget/set-delisted", "administration/feeds/nuget/set-feed-type", "administration/feeds/nuget/set-invalid-api-keys", "administration/feeds/nuget/set-proxy", "administration/feeds/nuget/set-api-support", "administration/feeds/nuget/set-path" })
            await AssertStatusAsync(HttpStatusCode.OK, await http.GetAsync(page + "?FeedId=" + feedId));
    }

    [Fact]
    public async Task NuGetUploadPageAddsThePackage()
    {
        var feedId = CreateFeed("nuget-upload", FeedTypes.NuGet);
        using var http = await app.SignInAsync();
        var url = "packages/add-package/upload?FeedId=" + feedId;
        var form = await GetTextAsync(http, url);

        // The browser posts the page's form with the chosen file.
        Task<HttpResponseMessage> UploadAsync(byte[] file, string fileName) => http.PostAsync(url, new MultipartFormDataContent
        {
            { new StringContent(ButtonId(form, "Upload")), "__AhEventTarget" },
            { new StringContent("click"), "__AhEventName" },
            { new ByteArrayContent(file), FieldNames(form, "file")[0], fileName },
        });
        await AssertStatusAsync(HttpStatusCode.OK, await UploadAsync(Nupkg("Uploaded.Lib", "3.0.0"), "Uploaded.Lib.3.0.0.nupkg"));

        Assert.Equal(["3.0.0"], (await ((NuGetFeed)Feed.GetFeed(feedId)).GetPackageVersionsAsync("Uploaded.Lib")).Select(v => v.ToString()));
        var notAPackage = await UploadAsync(Encoding.UTF8.GetBytes("This text file was picked by mistake instead of a package."), "notes.nupkg");
        Assert.Contains("The file you uploaded is not a valid NuGet package.", await notAPackage.Content.ReadAsStringAsync());
    }

    // ---- Chocolatey and PowerShell feeds ----

    [Theory]
    [InlineData(FeedTypes.Chocolatey, "choco-feed")]
    [InlineData(FeedTypes.PowerShell, "psgallery-feed")]
    public async Task ChocolateyAndPowerShellFeedsServeTheNuGetProtocol(string feedType, string feedName)
    {
        CreateFeed(feedName, feedType);
        using var http = app.BasicClient();
        await AssertStatusAsync(HttpStatusCode.Created, await PushAsync(http, feedName + "/", Nupkg("Some.Module", "1.2.0"), "Admin:Admin"));

        // choco list and Find-Module ask the v2 API.
        Assert.Contains("<d:Version>1.2.0</d:Version>", await GetTextAsync(http, $"nuget/{feedName}/FindPackagesById()?id='Some.Module'"));
        Assert.Contains("Some.Module", await GetTextAsync(http, $"nuget/{feedName}/Search()?$filter=IsLatestVersion&searchTerm='module'&includePrerelease=false"));
    }

    /// <summary>
    /// A feed API key that views, downloads and adds, and overwrites and deletes when asked.
    /// </summary>
    private static string FeedKey(int feedId, bool overwriteAndDelete)
    {
        var key = ProGetApiKey.GenerateKey();
        ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "feed key", null, null, new FeedApiKeyOptions([feedId], [], true, true, false, overwriteAndDelete), null);
        return key;
    }

    internal static async Task<HttpResponseMessage> PushAsync(HttpClient http, string url, byte[] nupkg, string apiKey)
    {
        // As the NuGet client sends it: a multipart form with the package file, the key in X-NuGet-ApiKey.
        var form = new MultipartFormDataContent { { new ByteArrayContent(nupkg) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } }, "package", "package.nupkg" } };
        using var request = new HttpRequestMessage(HttpMethod.Put, "nuget/" + url) { Content = form };
        request.Headers.Add("X-NuGet-ApiKey", apiKey);
        return await http.SendAsync(request);
    }

    internal static byte[] Nupkg(string id, string version, string description = "A test package.", string? packageType = null, (string Name, byte[] Data)[]? files = null, string dependencies = "")
    {
        var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
            Add(id + ".nuspec", $"""
                <?xml version="1.0" encoding="utf-8"?>
                <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
                  <metadata>
                    <id>{id}</id>
                    <version>{version}</version>
                    <authors>Tester</authors>
                    <description>{description}</description>
                    {(packageType is null ? "" : $"<packageTypes><packageType name=\"{packageType}\" /></packageTypes>")}
                    <dependencies><group targetFramework="net8.0">{dependencies}</group></dependencies>
                  </metadata>
                </package>
                """);
            Add("lib/net8.0/_._", "");
            foreach (var (name, data) in files ?? [])
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(data);
            }
            Add("[Content_Types].xml", """<?xml version="1.0" encoding="utf-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="nuspec" ContentType="application/octet" /></Types>""");
        }
        return output.ToArray();
    }
}

/// <summary>
/// What the feed endpoint tests share: a feed made as the create-feed page makes it, a client with
/// credentials, and answers read with the request named when they fail.
/// </summary>
internal static class FeedRequests
{
    /// <summary>
    /// A private feed with the settings the create-feed page gives its type.
    /// </summary>
    public static int CreateFeed(string name, string feedType, SymbolServerSupport symbolServer = SymbolServerSupport.Disabled, bool vulnerabilityScanning = false)
    {
        FeedConfig config = feedType switch
        {
            FeedTypes.NuGet or FeedTypes.Chocolatey => new NuGetFeedConfig { UseApiV3 = true, SymbolServerSupport = symbolServer },
            FeedTypes.PowerShell => new NuGetFeedConfig(),
            FeedTypes.Npm => new NpmFeedConfig(),
            _ => new FeedConfig()
        };
        config.FeedUsage = FeedUsage.PrivateOnly;
        config.FeedFeatures = vulnerabilityScanning ? FeedFeatures.VulnerabilityScanning : 0;
        return Feed.CreateNewFeed(name, feedType, config);
    }

    /// <summary>
    /// A client that sends the feed's credentials as a nuget.config or .npmrc with a user name and password makes it.
    /// </summary>
    public static HttpClient BasicClient(this LicensedWebApplication app, string user = "Admin", string password = "Admin")
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        return http;
    }

    public static async Task<JsonElement> GetJsonAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        await AssertStatusAsync(HttpStatusCode.OK, response);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    public static async Task<string> GetTextAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        await AssertStatusAsync(HttpStatusCode.OK, response);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The id of a page's post-back button, by its text.
    /// </summary>
    public static string ButtonId(string html, string text) => Regex.Match(html, $"<a id=\"(ah\\d+)\"[^>]*>{Regex.Escape(text)}</a>").Groups[1].Value;

    /// <summary>
    /// The names of a page's select lists ("select") or of its inputs of one type ("text", "file"), in order.
    /// </summary>
    public static string[] FieldNames(string html, string kind) => [.. Regex.Matches(html, kind == "select" ? "<select id=\"(ah\\d+)\"" : $"<input id=\"(ah\\d+)\" type=\"{kind}\"").Select(m => m.Groups[1].Value)];

    public static async Task AssertStatusAsync(HttpStatusCode expected, HttpResponseMessage response)
    {
        if (response.StatusCode != expected)
            Assert.Fail($"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }
}
