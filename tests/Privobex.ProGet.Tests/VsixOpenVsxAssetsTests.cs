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

        var delete = await http.PostAsync("endpoints/assets-content/delete/docs?recursive=true", null);
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        Assert.Empty(DB.Assets_GetItems(feedId, null, true));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("endpoints/assets-content/content/docs/a%20b.bin")).StatusCode);
    }

    private static int CreateFeed(string name, string feedType, FeedConfig config)
    {
        var feedId = Feed.CreateNewFeed(name, feedType, config);
        FeedCache.Invalidate();
        return feedId;
    }

    private HttpClient AdminClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        return http;
    }
}
