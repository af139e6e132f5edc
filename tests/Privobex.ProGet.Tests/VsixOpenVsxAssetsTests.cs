using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Asset directories (/endpoints/{feed}/ content, dir, metadata, delete, export and import), VSIX
/// and OpenVSX feeds, tried with their clients' HTTP requests behind the licence.
/// </summary>
[Collection("shared configuration")]
public sealed class VsixOpenVsxAssetsTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // ---- Assets: content ----

    [Fact]
    public async Task AssetFileIsUploadedListedDownloadedWithARangeAndDeleted()
    {
        var feedId = CreateFeed("assets-content", "Asset", new AssetFeedConfig());
        using var http = AdminClient();
        var bytes = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

        var put = await http.PutAsync("endpoints/assets-content/content/docs/a%20b.bin", new ByteArrayContent(bytes));
        Assert.True(put.StatusCode == HttpStatusCode.Created, await put.Content.ReadAsStringAsync());

        var get = await http.GetAsync("endpoints/assets-content/content/docs/a%20b.bin");
        Assert.Equal(HttpStatusCode.OK, get.StatusCode);
        Assert.Equal(bytes, await get.Content.ReadAsByteArrayAsync());

        using var rangeRequest = new HttpRequestMessage(HttpMethod.Get, "endpoints/assets-content/content/docs/a%20b.bin");
        rangeRequest.Headers.Range = new RangeHeaderValue(null, 200);
        var range = await http.SendAsync(rangeRequest);
        Assert.Equal(HttpStatusCode.PartialContent, range.StatusCode);
        Assert.Equal(bytes[800..], await range.Content.ReadAsByteArrayAsync());

        var listing = JArray.Parse(await http.GetStringAsync("endpoints/assets-content/dir/docs"));
        var file = Assert.Single(listing);
        Assert.Equal("a b.bin", (string?)file["name"]);
        Assert.Equal("docs", (string?)file["parent"]);
        Assert.Equal(1000, (long?)file["size"]);
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(bytes)), (string?)file["sha1"]);

        var rows = DB.Assets_GetItems(feedId, null, true);
        Assert.Equal(["docs", "a b.bin"], rows.Select(r => r.AssetItem_Name));
        Assert.Equal(2, rows.Single(r => r.AssetItem_Name == "a b.bin").Download_Count);

        // A range with both ends names the last byte it wants: bytes 100-199 are 100 bytes.
        using var boundedRequest = new HttpRequestMessage(HttpMethod.Get, "endpoints/assets-content/content/docs/a%20b.bin");
        boundedRequest.Headers.Range = new RangeHeaderValue(100, 199);
        var bounded = await http.SendAsync(boundedRequest);
        Assert.Equal(HttpStatusCode.PartialContent, bounded.StatusCode);
        Assert.Equal(bytes[100..200], await bounded.Content.ReadAsByteArrayAsync());
        Assert.Equal("bytes 100-199/1000", bounded.Content.Headers.ContentRange?.ToString());

        var delete = await http.PostAsync("endpoints/assets-content/delete/docs?recursive=true", null);
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        Assert.Empty(DB.Assets_GetItems(feedId, null, true));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("endpoints/assets-content/content/docs/a%20b.bin")).StatusCode);
    }

    [Fact]
    public async Task FineUploaderSendsAFileInPartsAndCompletesIt()
    {
        CreateFeed("assets-parts", "Asset", new AssetFeedConfig());
        using var http = AdminClient();
        var bytes = Encoding.ASCII.GetBytes("0123456789");

        var first = await http.PostAsync("endpoints/assets-parts/fine-uploader/sub?qqfilename=big.txt&multipart=upload&id=u1&index=0&offset=0&totalSize=10&partSize=6&totalParts=2", new ByteArrayContent(bytes[..6]));
        Assert.Equal("{\"success\":true}", await first.Content.ReadAsStringAsync());
        var second = await http.PostAsync("endpoints/assets-parts/fine-uploader/sub?qqfilename=big.txt&multipart=upload&id=u1&index=1&offset=6&totalSize=10&partSize=4&totalParts=2", new ByteArrayContent(bytes[6..]));
        Assert.Equal("{\"success\":true}", await second.Content.ReadAsStringAsync());
        var complete = await http.PostAsync("endpoints/assets-parts/fine-uploader/sub?qqfilename=big.txt&multipart=complete&id=u1", null);
        Assert.Equal("{\"success\":true}", await complete.Content.ReadAsStringAsync());

        Assert.Equal(bytes, await http.GetByteArrayAsync("endpoints/assets-parts/content/sub/big.txt"));
    }

    [Fact]
    public async Task FineUploaderReportsAPartOutOfOrderInItsAnswer()
    {
        CreateFeed("assets-badpart", "Asset", new AssetFeedConfig());
        using var http = AdminClient();

        await http.PostAsync("endpoints/assets-badpart/fine-uploader?qqfilename=x.txt&multipart=upload&id=u2&index=0&offset=0&totalSize=4&partSize=2&totalParts=2", new ByteArrayContent([1, 2]));
        var skipped = JObject.Parse(await (await http.PostAsync("endpoints/assets-badpart/fine-uploader?qqfilename=x.txt&multipart=upload&id=u2&index=2&offset=2&totalSize=4&partSize=2&totalParts=2", new ByteArrayContent([3, 4]))).Content.ReadAsStringAsync());
        Assert.False((bool?)skipped["success"]);
        Assert.Equal("Expected part 1 next (2 received).", (string?)skipped["error"]);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("endpoints/assets-badpart/content/x.txt")).StatusCode);
    }

    [Fact]
    public async Task MetadataSetsContentTypeCacheHeaderAndUserMetadataThatDownloadsCarry()
    {
        CreateFeed("assets-meta", "Asset", new AssetFeedConfig());
        using var http = AdminClient();
        await http.PutAsync("endpoints/assets-meta/content/readme.md", new StringContent("# hi"));

        var update = await http.PostAsync("endpoints/assets-meta/metadata/readme.md", new StringContent("""
            { "type": "text/x-test", "cacheHeader": { "type": "TTL", "value": "60" },
              "userMetadata": { "owner": { "value": "me", "includeInResponseHeader": true }, "note": "plain" } }
            """));
        Assert.True(update.IsSuccessStatusCode, await update.Content.ReadAsStringAsync());

        var metadata = JObject.Parse(await http.GetStringAsync("endpoints/assets-meta/metadata/readme.md"));
        Assert.Equal("text/x-test", (string?)metadata["type"]);
        Assert.Equal("TTL", (string?)metadata["cacheHeader"]!["type"]);
        Assert.Equal("me", (string?)metadata["userMetadata"]!["owner"]!["value"]);
        Assert.Equal("plain", (string?)metadata["userMetadata"]!["note"]);

        var get = await http.GetAsync("endpoints/assets-meta/content/readme.md");
        Assert.Equal("text/x-test", get.Content.Headers.ContentType?.MediaType);
        Assert.Equal("me", get.Headers.GetValues("owner").Single());
        Assert.Equal(TimeSpan.FromSeconds(60), get.Headers.CacheControl?.MaxAge);

        await http.PostAsync("endpoints/assets-meta/metadata/readme.md", new StringContent("""{ "userMetadata": { "only": "this" }, "userMetadataUpdateMode": "replace" }"""));
        var replaced = JObject.Parse(await http.GetStringAsync("endpoints/assets-meta/metadata/readme.md"));
        Assert.Equal(["only"], ((JObject)replaced["userMetadata"]!).Properties().Select(p => p.Name));
    }

    [Fact]
    public async Task FolderIsExportedAsZipAndTgzAndImportedElsewhere()
    {
        CreateFeed("assets-archive", "Asset", new AssetFeedConfig());
        using var http = AdminClient();
        await http.PutAsync("endpoints/assets-archive/content/src/a.txt", new StringContent("alpha"));
        await http.PutAsync("endpoints/assets-archive/content/src/sub/b.txt", new StringContent("beta"));

        var zip = await http.GetByteArrayAsync("endpoints/assets-archive/export/src");
        using (var archive = new ZipArchive(new MemoryStream(zip)))
            Assert.Equal(["sub/", "sub/b.txt", "a.txt"], archive.Entries.Select(e => e.FullName));
        var import = await http.PostAsync("endpoints/assets-archive/import/copy", new ByteArrayContent(zip));
        Assert.True(import.IsSuccessStatusCode, await import.Content.ReadAsStringAsync());
        Assert.Equal("beta", await http.GetStringAsync("endpoints/assets-archive/content/copy/sub/b.txt"));

        var tgz = await http.GetByteArrayAsync("endpoints/assets-archive/export/src?format=tgz");
        Assert.True((await http.PostAsync("endpoints/assets-archive/import/tar?format=tgz", new ByteArrayContent(tgz))).IsSuccessStatusCode);
        var listing = JArray.Parse(await http.GetStringAsync("endpoints/assets-archive/dir/tar?recursive=true"));
        Assert.Equal(["sub", "b.txt", "a.txt"], listing.Select(i => (string?)i["name"]));
        Assert.Equal("alpha", await http.GetStringAsync("endpoints/assets-archive/content/tar/a.txt"));

        var notAFolder = await http.GetAsync("endpoints/assets-archive/export/src/a.txt");
        Assert.Equal(HttpStatusCode.BadRequest, notAFolder.StatusCode);
    }

    [Fact]
    public async Task ContentRulesRefuseAnExistingFileABadRangeAFullFolderAndADisabledFeed()
    {
        var feedId = CreateFeed("assets-rules", "Asset", new AssetFeedConfig());
        using var http = AdminClient();
        await http.PutAsync("endpoints/assets-rules/content/Dir/File.txt", new StringContent("one"));

        var again = await http.PutAsync("endpoints/assets-rules/content/Dir/File.txt", new StringContent("two"));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("The specified asset already exists.", await again.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Created, (await http.PostAsync("endpoints/assets-rules/content/Dir/File.txt", new StringContent("two"))).StatusCode);
        Assert.Equal("two", await http.GetStringAsync("endpoints/assets-rules/content/dir/file.TXT"));

        using var badRange = new HttpRequestMessage(HttpMethod.Get, "endpoints/assets-rules/content/Dir/File.txt");
        badRange.Headers.TryAddWithoutValidation("Range", "bytes=2-1");
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await http.SendAsync(badRange)).StatusCode);

        var notEmpty = await http.PostAsync("endpoints/assets-rules/delete/Dir", null);
        Assert.Equal(HttpStatusCode.BadRequest, notEmpty.StatusCode);
        Assert.Equal("The directory is not empty.", await notEmpty.Content.ReadAsStringAsync());

        DB.Feeds_SetFeedProperty(feedId, enabled_Indicator: false);
        FeedCache.Invalidate();
        var disabled = await http.GetAsync("endpoints/assets-rules/content/Dir/File.txt");
        Assert.Equal(HttpStatusCode.Conflict, disabled.StatusCode);
    }

    [Fact]
    public async Task VersionedFeedKeepsTheReplacedFileAsAnOldVersion()
    {
        var feedId = CreateFeed("assets-versions", "Asset", new AssetFeedConfig { VersioningEnabled = true, CaseSensitiveMode = true });
        using var http = AdminClient();
        await http.PutAsync("endpoints/assets-versions/content/v.txt", new StringContent("first"));
        await http.PostAsync("endpoints/assets-versions/content/v.txt", new StringContent("second!"));

        Assert.Equal("second!", await http.GetStringAsync("endpoints/assets-versions/content/v.txt"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("endpoints/assets-versions/content/V.txt")).StatusCode);
        var item = Assert.Single(DB.Assets_GetItems(feedId));
        var old = Assert.Single(DB.Assets_GetItemHistory(item.AssetItem_Id));
        Assert.Equal(5, old.AssetItem_Size);
        Assert.Equal(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("first")), old.SHA256Hash_Bytes);
    }

    // ---- VSIX ----

    [Fact]
    public async Task VsixIsUploadedListedInTheGalleryFeedAndDownloaded()
    {
        var feedId = CreateFeed("vsix-feed", Data.Domains.FeedTypes.Vsix, new FeedConfig());
        using var http = AdminClient();
        var vsix = Vsix("Privobex.Sample.abc123", "1.2.3", "Privobex", "Sample Extension");

        var upload = await http.PutAsync("vsix/vsix-feed/", new ByteArrayContent(vsix));
        Assert.True(upload.IsSuccessStatusCode, await upload.Content.ReadAsStringAsync());

        var atom = System.Xml.Linq.XDocument.Parse(await OkText(http.GetAsync("vsix/vsix-feed/atom.xml")));
        System.Xml.Linq.XNamespace a = "http://www.w3.org/2005/Atom", v = "http://schemas.microsoft.com/developer/vsx-syndication-schema/2010";
        var entry = Assert.Single(atom.Root!.Elements(a + "entry"));
        Assert.Equal("Sample Extension", (string?)entry.Element(a + "title"));
        Assert.Equal("Privobex", (string?)entry.Element(a + "author")!.Element(a + "name"));
        Assert.Equal("1.2.3", (string?)entry.Element(v + "Vsix")!.Element(v + "Version"));
        var src = (string)entry.Element(a + "content")!.Attribute("src")!;

        var download = await http.GetAsync(new Uri(src).PathAndQuery.TrimStart('/'));
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(vsix, await download.Content.ReadAsByteArrayAsync());

        var second = await http.PutAsync("vsix/vsix-feed/", new ByteArrayContent(Vsix("Privobex.Sample.abc123", "1.2.4", "Privobex", "Sample Extension")));
        Assert.True(second.IsSuccessStatusCode, await second.Content.ReadAsStringAsync());
        Assert.Contains("<Version>1.2.4</Version>", await OkText(http.GetAsync("vsix/vsix-feed/atom.xml")));
        Assert.Equal(["1.2.3", "1.2.4"], DB.FeedPackageVersions_GetPackageVersions(feedId).Where(p => p.Package_Name == "Privobex.Sample.abc123").Select(p => p.Package_Version).Order());
    }

    private static byte[] Vsix(string id, string version, string publisher, string displayName)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("extension.vsixmanifest").Open()))
            {
                writer.Write($"""
                    <PackageManifest Version="2.0.0" xmlns="http://schemas.microsoft.com/developer/vsx-schema/2011">
                      <Metadata>
                        <Identity Id="{id}" Version="{version}" Language="en-US" Publisher="{publisher}" />
                        <DisplayName>{displayName}</DisplayName>
                        <Description>Made by the test.</Description>
                        <Tags>one, two</Tags>
                      </Metadata>
                    </PackageManifest>
                    """);
            }
            using (var writer = new StreamWriter(zip.CreateEntry("extension/readme.txt").Open()))
                writer.Write("hello");
        }
        return buffer.ToArray();
    }

    // ---- OpenVSX ----

    [Fact]
    public async Task OpenVsxExtensionIsPublishedQueriedSearchedAndItsAssetsDownloaded()
    {
        var feedId = CreateFeed("openvsx-feed", Data.Domains.FeedTypes.OpenVsx, new Feeds.OpenVsx.OpenVsxFeedConfig());
        using var http = AdminClient();
        var vsix = OpenVsxExtension("privobex", "sample-ext", "0.4.1");

        await OkText(http.PostAsync("api/packages/openvsx-feed/upload", new ByteArrayContent(vsix)));
        var row = Assert.Single(DB.Context.Default.OpenVsx_GetPackageVersions(feedId));
        Assert.Equal(("privobex", "sample-ext", "platform=universal"), (row.PackageGroup_Name, row.Package_Name, row.Qualifier_Text));
        Assert.NotNull(row.ExtensionId_Text);

        var query = JObject.Parse(await OkText(http.GetAsync("endpoints/openvsx-feed/api/-/query?namespaceName=privobex&extensionName=sample-ext")));
        var extension = Assert.Single((JArray)query["extensions"]!);
        Assert.Equal("0.4.1", (string?)extension["version"]);
        Assert.Equal("Sample Extension", (string?)extension["displayName"]);

        var search = JObject.Parse(await OkText(http.GetAsync("endpoints/openvsx-feed/api/-/search?query=sample")));
        Assert.Equal("sample-ext", (string?)Assert.Single((JArray)search["extensions"]!)["name"]);

        var info = JObject.Parse(await OkText(http.GetAsync("endpoints/openvsx-feed/vscode/gallery/privobex/sample-ext/latest")));
        Assert.Equal(row.ExtensionId_Text.ToString(), (string?)info["extensionId"]);

        Assert.Equal(vsix, await http.GetByteArrayAsync("endpoints/openvsx-feed/asset/privobex/sample-ext/0.4.1/Microsoft.VisualStudio.Services.VSIXPackage"));
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], await http.GetByteArrayAsync("endpoints/openvsx-feed/asset/privobex/sample-ext/0.4.1/Microsoft.VisualStudio.Services.Icons.Default"));
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], await http.GetByteArrayAsync("endpoints/openvsx-feed/api/-/icons/privobex/sample-ext/0.4.1/universal"));

        // The signature asset is the archive the upload stored beside the package.
        using var signature = new ZipArchive(new MemoryStream(await http.GetByteArrayAsync("endpoints/openvsx-feed/asset/privobex/sample-ext/0.4.1/Microsoft.VisualStudio.Services.VsixSignature")));
        Assert.Equal([".signature.manifest", ".signature.p7s", ".signature.sig"], signature.Entries.Select(e => e.FullName));
    }

    [Fact]
    public async Task OpenVsxQueryListsEveryExtensionOfANamespaceAndEveryVersionOfAnExtension()
    {
        CreateFeed("openvsx-query", Data.Domains.FeedTypes.OpenVsx, new Feeds.OpenVsx.OpenVsxFeedConfig());
        using var http = AdminClient();
        foreach (var (name, version) in new[] { ("one-ext", "1.0.0"), ("one-ext", "1.1.0"), ("two-ext", "2.0.0") })
            await OkText(http.PostAsync("api/packages/openvsx-query/upload", new ByteArrayContent(OpenVsxExtension("querypub", name, version))));

        var byNamespace = JObject.Parse(await OkText(http.GetAsync("endpoints/openvsx-query/api/-/query?namespaceName=querypub")));
        Assert.Equal(2, (int?)byNamespace["totalSize"]);
        Assert.Equal(["one-ext 1.1.0", "two-ext 2.0.0"], ((JArray)byNamespace["extensions"]!).Select(e => $"{e["name"]} {e["version"]}").Order());
        var allVersions = JObject.Parse(await OkText(http.GetAsync("endpoints/openvsx-query/api/-/query?namespaceName=querypub&extensionName=one-ext&includeAllVersions=true")));
        Assert.Equal(["1.0.0", "1.1.0"], ((JArray)allVersions["extensions"]!).Select(e => (string?)e["version"]).Order());
    }

    [Fact]
    public async Task MarketplaceQueryFindsAnExtensionByNameAndIdAfterTheEditorsCorsPreflight()
    {
        var feedId = CreateFeed("openvsx-market", Data.Domains.FeedTypes.OpenVsx, new Feeds.OpenVsx.OpenVsxFeedConfig());
        using var http = AdminClient();
        await OkText(http.PostAsync("api/packages/openvsx-market/upload", new ByteArrayContent(OpenVsxExtension("privobex", "market-ext", "1.0.0"))));
        var extensionId = DB.Context.Default.OpenVsx_GetPackageVersions(feedId).Single().ExtensionId_Text;

        using var preflight = new HttpRequestMessage(HttpMethod.Options, "endpoints/openvsx-market/vscode/gallery/extensionquery");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        var cors = await http.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, cors.StatusCode);
        Assert.Equal("*", cors.Headers.GetValues("Access-Control-Allow-Origin").Single());

        foreach (var (filterType, value) in new[] { (7, "privobex.market-ext"), (4, extensionId.ToString()!) })
        {
            var answer = await OkText(http.PostAsync("endpoints/openvsx-market/vscode/gallery/extensionquery", new StringContent($$"""
                { "filters": [ { "criteria": [ { "filterType": 8, "value": "Microsoft.VisualStudio.Code" }, { "filterType": {{filterType}}, "value": "{{value}}" } ],
                                 "pageNumber": 1, "pageSize": 1, "sortBy": 0, "sortOrder": 0 } ],
                  "assetTypes": [], "flags": 950 }
                """, Encoding.UTF8, "application/json")));
            var extension = Assert.Single((JArray)JObject.Parse(answer)["results"]![0]!["extensions"]!);
            Assert.Equal("market-ext", (string?)extension["extensionName"]);
            Assert.Equal(extensionId.ToString(), (string?)extension["extensionId"]);
            Assert.Equal("1.0.0", (string?)extension["versions"]![0]!["version"]);
        }
    }

    [Fact]
    public async Task MarketplaceAnswersItsErrorsAsJson()
    {
        CreateFeed("openvsx-errors", Data.Domains.FeedTypes.OpenVsx, new Feeds.OpenVsx.OpenVsxFeedConfig());
        using var http = AdminClient();
        await OkText(http.PostAsync("api/packages/openvsx-errors/upload", new ByteArrayContent(OpenVsxExtension("privobex", "err-ext", "2.0.0"))));

        var get = await http.GetAsync("endpoints/openvsx-errors/vscode/gallery/extensionquery");
        var error = JObject.Parse(await get.Content.ReadAsStringAsync());
        Assert.Equal(("This endpoint requires a POST.", 405), ((string?)error["error"], (int?)error["status"]));
        var unknownAsset = await http.GetAsync("endpoints/openvsx-errors/asset/privobex/err-ext/2.0.0/Microsoft.Unknown");
        Assert.Equal("Asset not found.", (string?)JObject.Parse(await unknownAsset.Content.ReadAsStringAsync())["error"]);
        var missing = await http.GetAsync("endpoints/openvsx-errors/vscode/gallery/privobex/no-such/latest");
        Assert.Equal(404, (int?)JObject.Parse(await missing.Content.ReadAsStringAsync())["status"]);

        using var anonymous = app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("endpoints/openvsx-errors/api/-/query")).StatusCode);
    }

    private static byte[] OpenVsxExtension(string publisher, string name, string version)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("extension.vsixmanifest").Open()))
            {
                writer.Write($"""
                    <PackageManifest Version="2.0.0" xmlns="http://schemas.microsoft.com/developer/vsx-schema/2011">
                      <Metadata>
                        <Identity Language="en-US" Id="{name}" Version="{version}" Publisher="{publisher}" />
                        <DisplayName>Sample Extension</DisplayName>
                      </Metadata>
                      <Assets>
                        <Asset Type="Microsoft.VisualStudio.Code.Manifest" Path="extension/package.json" />
                        <Asset Type="Microsoft.VisualStudio.Services.Content.Details" Path="extension/README.md" />
                      </Assets>
                    </PackageManifest>
                    """);
            }
            using (var writer = new StreamWriter(zip.CreateEntry("extension/package.json").Open()))
            {
                writer.Write($$"""
                    { "name": "{{name}}", "version": "{{version}}", "publisher": "{{publisher}}", "displayName": "Sample Extension",
                      "description": "Made by the test.", "icon": "icon.png", "categories": ["Other"], "engines": { "vscode": "^1.80.0" } }
                    """);
            }
            using (var writer = new StreamWriter(zip.CreateEntry("extension/README.md").Open()))
                writer.Write("# Sample");
            using (var icon = zip.CreateEntry("extension/icon.png").Open())
                icon.Write([0x89, (byte)'P', (byte)'N', (byte)'G']);
        }
        return buffer.ToArray();
    }

    private static int CreateFeed(string name, string feedType, FeedConfig config)
    {
        var feedId = Feed.CreateNewFeed(name, feedType, config);
        FeedCache.Invalidate();
        return feedId;
    }

    /// <summary>
    /// The body of a successful answer; a failed one fails the test with its body (the error).
    /// </summary>
    private static async Task<string> OkText(Task<HttpResponseMessage> request)
    {
        using var response = await request;
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return text;
    }

    private HttpClient AdminClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        return http;
    }
}
