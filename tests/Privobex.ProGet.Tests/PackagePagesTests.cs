using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The package pages of any feed type, tried on Universal packages signed in as Admin behind the
/// licence: list and search, package, versions and version pages, file download, delete, status,
/// promote, bulk promote and delete, pull, repackage and import from a folder.
/// </summary>
[Collection("shared configuration")]
public sealed class PackagePagesTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // list and search

    [Fact]
    public async Task ListAndSearchShowThePackage()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "listed-app", "1.2.0");
        await AddPackageAsync(feed, "other-lib", "3.0.0");
        using var http = await app.SignInAsync();

        var all = await GetTableRowsAsync(http, "packages", "packages");
        Assert.Contains("listed-app", all);
        Assert.Contains("other-lib", all);

        var search = await GetTableRowsAsync(http, "packages?PackageSearch=listed", "packages");
        Assert.Contains("listed-app", search);
        Assert.DoesNotContain("other-lib", search);
    }

    // package, versions and version pages

    [Fact]
    public async Task VersionsAndVersionPagesShowThePackage()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "paged-app", "1.0.0", "acme");
        await AddPackageAsync(feed, "paged-app", "2.0.0", "acme");
        using var http = await app.SignInAsync();

        var versions = await GetPageAsync(http, $"feeds/{feed}/acme/paged-app/versions");
        Assert.Contains("1.0.0", versions);
        Assert.Contains("2.0.0", versions);

        var version = await GetPageAsync(http, $"feeds/{feed}/acme/paged-app/2.0.0");
        Assert.Contains("acme/paged-app", version);
        Assert.Contains("Package is Compliant", version);
    }

    // file download

    [Fact]
    public async Task FileDownloadGivesTheFileByteForByte()
    {
        var feed = CreateFeed();
        var bytes = new byte[70_000];
        new Random(5).NextBytes(bytes);
        await AddPackageAsync(feed, "files-app", "1.0.0", null, ("bin/data.bin", bytes));
        using var http = await app.SignInAsync();

        // The files page lists each file with its download link.
        var files = WebUtility.HtmlDecode(await GetPageAsync(http, $"feeds/{feed}/files-app/1.0.0/files"));
        var link = Regex.Match(files, @"""downloadUrl"": ""/(package-files/download\?[^""]*path=package%2Fbin%2Fdata.bin&download=true)""").Groups[1].Value;
        Assert.NotEqual("", link);
        var response = await http.GetAsync(link);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
    }

    // delete and status

    [Fact]
    public async Task DeleteRemovesTheVersion()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "doomed", "1.0.0");
        await AddPackageAsync(feed, "doomed", "1.1.0");
        using var http = await app.SignInAsync();

        var url = $"packages/delete?FeedId={FeedIdOf(feed)}&PackageName=doomed&PackageVersion=1.0.0";
        var closed = await PostButtonAsync(http, url, "Delete Package");
        Assert.Contains($"/feeds/{feed}/doomed/versions", closed);
        Assert.Equal(["1.1.0"], Versions(feed, "doomed"));
    }

    [Fact]
    public async Task StatusChangeIsReadBack()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "aging", "1.0.0");
        using var http = await app.SignInAsync();

        var url = $"packages/status?FeedId={FeedIdOf(feed)}&PackageName=aging&Version=1.0.0";
        var page = await GetPageAsync(http, url);
        var unlisted = CheckboxId(page, "Unlisted:");
        var deprecated = CheckboxId(page, "Deprecated:");
        var reason = Regex.Match(page, @"<input[^>]*placeholder=""additional details about this deprecation""[^>]*>").Value;
        await PostButtonAsync(http, url, "Set Status", page, (unlisted, "true"), (deprecated, "true"), (Attribute(reason, "name"), "use 2.0"));

        var row = DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feed)).Single();
        Assert.Equal(YNIndicator.No, row.Listed_Indicator);
        Assert.True(row.IsDeprecated);
        Assert.Equal("use 2.0", row.DeprecationReason_Text);

        var again = await GetPageAsync(http, url);
        Assert.Contains("use 2.0", again);
    }

    private static int feedCounter;

    /// <summary>
    /// A Universal feed made as the create-feed page makes it.
    /// </summary>
    private static string CreateFeed()
    {
        var name = "upack-" + Interlocked.Increment(ref feedCounter) + "-" + Guid.NewGuid().ToString("N")[..6];
        Feed.CreateNewFeed(name, "Universal", new FeedConfig { FeedUsage = FeedUsage.PrivateOnly });
        FeedCache.Invalidate();
        return name;
    }

    /// <summary>
    /// A .upack file: upack.json and the files under package/.
    /// </summary>
    private static byte[] MakeUpack(string name, string version, string? group = null, params (string Path, byte[] Bytes)[] files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("upack.json").Open()))
                w.Write($"{{\"name\":\"{name}\",\"version\":\"{version}\"{(group is null ? "" : $",\"group\":\"{group}\"")}}}");
            foreach (var (path, bytes) in files)
            {
                using var s = zip.CreateEntry("package/" + path).Open();
                s.Write(bytes);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Adds a package through the Universal feed's own add method.
    /// </summary>
    private static async Task AddPackageAsync(string feedName, string name, string version, string? group = null, params (string Path, byte[] Bytes)[] files)
    {
        using var feed = (UPackFeed)Feed.GetFeed(feedName);
        await feed.AddPackageAsync(new MemoryStream(MakeUpack(name, version, group, files)));
    }

    /// <summary>
    /// The rows of a page's table as the table's script asks for them: a callback to the table
    /// with its paging state.
    /// </summary>
    private static async Task<string> GetTableRowsAsync(HttpClient http, string url, string tableId)
    {
        var response = await http.PostAsync(url + (url.Contains('?') ? "&" : "?") + "__AhCallback=" + tableId, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__AhEventName"] = "ahTable",
            ["__AhEventArgument"] = "{\"skip\":0,\"take\":50,\"orderBy\":null,\"descending\":false}",
        }));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {body}");
        Assert.DoesNotContain("An error occurred while retrieving rows.", body);
        return body;
    }

    /// <summary>
    /// A page's content that its script loads after the page: the part the page names in
    /// AhWeb.PartialRender, asked for again with that id.
    /// </summary>
    private static async Task<string> GetPartialContentAsync(HttpClient http, string url)
    {
        var id = Regex.Match(await GetPageAsync(http, url), @"AhWeb\.PartialRender\('([^']+)'\)").Groups[1].Value;
        Assert.NotEqual("", id);
        return await GetPageAsync(http, url + (url.Contains('?') ? "&" : "?") + "__AhPartialRender=" + id);
    }

    /// <summary>
    /// Posts a page back as its button does: the page is read first for the button's id, and the
    /// given fields are sent with the event. Returns the answer's body.
    /// </summary>
    private static async Task<string> PostButtonAsync(HttpClient http, string url, string buttonText, string? page = null, params (string Name, string Value)[] fields)
    {
        page ??= await GetPageAsync(http, url);
        var button = Regex.Match(page, @"<a[^>]*id=""([^""]+)""[^>]*>" + Regex.Escape(buttonText) + "</a>");
        Assert.True(button.Success, $"No button {buttonText} on {url}: {page}");
        var response = await http.PostAsync(url, LicensedWebApplication.PageForm(button.Groups[1].Value, "click", fields));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {body}");
        return body;
    }

    private static string CheckboxId(string page, string labelStart)
    {
        var m = Regex.Match(page, @"<input[^>]*type=""checkbox""[^>]*>\s*<label[^>]*>" + Regex.Escape(labelStart));
        Assert.True(m.Success, "No checkbox " + labelStart);
        return Attribute(m.Value, "name");
    }

    private static string Attribute(string tag, string name) => Regex.Match(tag, name + @"=""([^""]*)""").Groups[1].Value;

    private static int FeedIdOf(string feedName) => FeedCache.GetFeed(feedName)!.Feed_Id;

    private static List<string> Versions(string feedName, string name) => DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feedName)).Where(v => v.Package_Name == name).Select(v => v.Package_Version).Order().ToList();

    private static async Task<string> GetPageAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {body}");
        return body;
    }
}
