using System.Net;
using System.Text;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The pages of asset directories, VSIX and OpenVSX feeds, signed in as a browser is.
/// </summary>
[Collection("shared configuration")]
public sealed class VsixOpenVsxAssetsPagesTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    [Fact]
    public async Task AssetPagesCreateAFolderSetAContentTypeAndDeleteAFile()
    {
        var feedId = Feed.CreateNewFeed("pages-edit", "Asset", new AssetFeedConfig());
        // The feed is written straight to the database; clearing the cache lets the requests below
        // find it by name.
        FeedCache.Invalidate();
        using var api = app.CreateClient();
        // Files are put through the API with a key; the pages use the separate signed-in client.
        api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        await api.PutAsync("endpoints/pages-edit/content/f.dat", new StringContent("x"));
        // The new feed holds only this one file, so Single fails if the upload made nothing or
        // more.
        var fileId = DB.Assets_GetItems(feedId).Single().AssetItem_Id;
        using var http = await app.SignInAsync();

        var create = $"asset-properties/create-directory?FeedId={feedId}&Path=%2F";
        var form = await http.GetStringAsync(create);
        // Button and text box ids are read from the page just fetched, so each form is fetched
        // before it is posted. The post clicks the button with the box set to the new folder name.
        await http.PostAsync(create, LicensedWebApplication.PageForm(ButtonId(form, "Create Subdirectory"), "click", (InputId(form), "made")));
        Assert.Contains(DB.Assets_GetItems(feedId), i => i.AssetItem_Name == "made" && i.Directory_Indicator);

        var contentType = $"asset-properties/content-type?FeedId={feedId}&AssetItemId={fileId}";
        form = await http.GetStringAsync(contentType);
        await http.PostAsync(contentType, LicensedWebApplication.PageForm(ButtonId(form, "Save"), "click", (InputId(form), "application/x-made")));
        // The new type is checked on a download's Content-Type rather than in the database.
        Assert.Equal("application/x-made", (await api.GetAsync("endpoints/pages-edit/content/f.dat")).Content.Headers.ContentType?.MediaType);

        var delete = $"asset-properties/delete-file?FeedId={feedId}&Path=f.dat";
        form = await http.GetStringAsync(delete);
        await http.PostAsync(delete, LicensedWebApplication.PageForm(ButtonId(form, "Delete File"), "click"));
        Assert.DoesNotContain(DB.Assets_GetItems(feedId), i => i.AssetItem_Name == "f.dat");
    }

    [Fact]
    public async Task RenamePageRenamesAFolderInsideAnother()
    {
        var feedId = Feed.CreateNewFeed("pages-rename", "Asset", new AssetFeedConfig());
        FeedCache.Invalidate();
        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        await api.PutAsync("endpoints/pages-rename/content/docs/old/a.txt", new StringContent("alpha"));
        using var http = await app.SignInAsync();

        var rename = $"asset-properties/rename?FeedId={feedId}&Path=docs/old";
        var form = await http.GetStringAsync(rename);
        // Only the new last segment is given; the folder stays inside docs.
        await http.PostAsync(rename, LicensedWebApplication.PageForm(ButtonId(form, "Rename Directory"), "click", (InputId(form), "new")));
        Assert.Equal("alpha", await api.GetStringAsync("endpoints/pages-rename/content/docs/new/a.txt"));
    }

    [Fact]
    public async Task BulkMoveMovesTheSelectedFile()
    {
        var feedId = Feed.CreateNewFeed("pages-bulk", "Asset", new AssetFeedConfig());
        FeedCache.Invalidate();
        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        await api.PutAsync("endpoints/pages-bulk/content/b.dat", new StringContent("x"));
        var fileId = DB.Assets_GetItems(feedId).Single().AssetItem_Id;
        using var http = await app.SignInAsync();

        var move = $"asset-properties/bulk-move-asset?FeedId={feedId}&Values={fileId}";
        var form = await http.GetStringAsync(move);
        await http.PostAsync(move, LicensedWebApplication.PageForm(ButtonId(form, "Move Items"), "click", (InputId(form), "moved")));
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("endpoints/pages-bulk/content/moved/b.dat")).StatusCode);
    }

    [Fact]
    public async Task OpenVsxSigningKeyIsMadeWithTheFeedAndDeletedOnItsPage()
    {
        var feedId = Feed.CreateNewFeed("pages-key", Data.Domains.FeedTypes.OpenVsx, new Feeds.OpenVsx.OpenVsxFeedConfig());
        FeedCache.Invalidate();
        // A new OpenVSX feed gets a signing key without any page being opened.
        Assert.NotEmpty(((Feeds.OpenVsx.OpenVsxFeed)Feed.GetFeed(feedId)!).FeedConfig.FeedSigningKey!);
        using var http = await app.SignInAsync();

        var delete = $"openvsx-feeds/delete-key?FeedId={feedId}";
        var form = await http.GetStringAsync(delete);
        await http.PostAsync(delete, LicensedWebApplication.PageForm(ButtonId(form, "Yes, Delete Key"), "click"));
        // Cleared again so GetFeed reads the configuration the page changed.
        FeedCache.Invalidate();
        Assert.Null(((Feeds.OpenVsx.OpenVsxFeed)Feed.GetFeed(feedId)!).FeedConfig.FeedSigningKey);
        Assert.Contains("This feed does not have a signing key.", await http.GetStringAsync(delete));
    }

    /// <summary>
    /// Finds the generated id of the link whose whole text is the given one.
    /// </summary>
    private static string ButtonId(string html, string text)
        => System.Text.RegularExpressions.Regex.Match(html, $"<a id=\"(ah\\d+)\"[^>]*>{System.Text.RegularExpressions.Regex.Escape(text)}</a>").Groups[1].Value;
    /// <summary>
    /// Matches a text input with its type and id in either order. Each order has its own group, so
    /// the first successful group after the whole match holds the id. First throws if the page has
    /// no text input.
    /// </summary>
    private static string InputId(string html)
        => System.Text.RegularExpressions.Regex.Match(html, "<input[^>]*type=\"text\"[^>]*id=\"(ah\\d+)\"|<input[^>]*id=\"(ah\\d+)\"[^>]*type=\"text\"").Groups.Values.Skip(1).First(g => g.Success).Value;

    /// <summary>
    /// The other pages of these feeds open.
    /// </summary>
    [Fact]
    public async Task PagesOpen()
    {
        var assetFeedId = Feed.CreateNewFeed("pages-assets", "Asset", new AssetFeedConfig());
        var vsixFeedId = Feed.CreateNewFeed("pages-vsix", Data.Domains.FeedTypes.Vsix, new FeedConfig());
        var openVsxFeedId = Feed.CreateNewFeed("pages-openvsx", Data.Domains.FeedTypes.OpenVsx, new Feeds.OpenVsx.OpenVsxFeedConfig());
        FeedCache.Invalidate();
        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        await api.PutAsync("endpoints/pages-assets/content/docs/a.txt", new StringContent("alpha"));
        // The third argument also lists items below the root, here the docs folder as well, so the
        // file is picked by name.
        var fileId = DB.Assets_GetItems(assetFeedId, null, true).Single(i => i.AssetItem_Name == "a.txt").AssetItem_Id;

        using var http = await app.SignInAsync();
        // Failures are gathered so one run names every page that does not open.
        var failures = new StringBuilder();
        foreach (var url in new[]
        {
            "assets", "assets/pages-assets/", "assets/pages-assets/docs/", "assets/pages-assets/docs/a.txt",
            "asset-history/pages-assets/docs/a.txt", "asset-folder-properties/pages-assets/docs",
            $"asset-properties/add-assets?FeedId={assetFeedId}&Path=docs", $"asset-properties/create-directory?FeedId={assetFeedId}&Path=docs",
            $"asset-properties/delete-file?FeedId={assetFeedId}&Path=docs/a.txt", $"asset-properties/delete-dir?FeedId={assetFeedId}&Path=docs",
            $"asset-properties/edit-metadata?FeedId={assetFeedId}&AssetItemId={fileId}", $"asset-properties/import-archive?FeedId={assetFeedId}&Path=docs",
            $"asset-properties/move-asset?FeedId={assetFeedId}&Path=docs/a.txt", $"asset-properties/rename?FeedId={assetFeedId}&Path=docs/a.txt",
            $"asset-properties/cache-header?FeedId={assetFeedId}&AssetItemId={fileId}", $"asset-properties/content-type?FeedId={assetFeedId}&AssetItemId={fileId}",
            $"asset-properties/upload-using-api?FeedId={assetFeedId}&Path=docs", $"asset-properties/upload-large-asset?FeedId={assetFeedId}&Path=docs",
            $"asset-properties/bulk-move-asset?FeedId={assetFeedId}&Values={fileId}",
            $"administration/feeds/asset/configure-versioning?FeedId={assetFeedId}", $"administration/feeds/asset/set-case-sensitivity?FeedId={assetFeedId}",
            $"vsix-packages/add-package?FeedId={vsixFeedId}", $"vsix-packages/add-package/upload?FeedId={vsixFeedId}", $"vsix-packages/add-package/powershell?FeedId={vsixFeedId}",
            $"openvsx-packages/add-package?FeedId={openVsxFeedId}", $"openvsx-packages/add-package/upload?FeedId={openVsxFeedId}",
            $"openvsx-feeds/configure-key?FeedId={openVsxFeedId}", $"openvsx-feeds/delete-key?FeedId={openVsxFeedId}",
        })
        {
            var page = await http.GetAsync(url);
            if (page.StatusCode != HttpStatusCode.OK)
            {
                var body = await page.Content.ReadAsStringAsync();
                // From the body tag on (or the whole text when there is none), tags and runs of
                // whitespace become spaces.
                var text = System.Text.RegularExpressions.Regex.Replace(body[Math.Max(0, body.IndexOf("<body"))..], "<[^>]*>|\\s+", " ");
                // The Location header shows where a redirect pointed; the text is cut to 1500
                // characters.
                failures.AppendLine($"{url}: {(int)page.StatusCode} {page.Headers.Location} {text[..Math.Min(1500, text.Length)]}");
            }
        }
        Assert.True(failures.Length == 0, failures.ToString());
    }
}
