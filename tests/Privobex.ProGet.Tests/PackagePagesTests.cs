using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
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

    [Fact]
    public async Task DependenciesPageOpensForAFeedViewer()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "dep-app", "1.0.0");
        using var viewer = await this.SignInFeedViewerAsync(feed, "deps-viewer");

        Assert.Contains("no dependencies", await GetPageAsync(viewer, $"feeds/{feed}/dep-app/1.0.0/dependencies"));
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

    [Fact]
    public async Task ManualDownloadRecordShowsOnTheUsagePage()
    {
        var feed = CreateFeed(FeedFeatures.PackageDownloadStatistics);
        await AddPackageAsync(feed, "counted", "1.0.0");
        using var http = await app.SignInAsync();

        var url = $"packages/add-download?FeedId={FeedIdOf(feed)}&PackageId=counted&Version=1.0.0";
        var page = await GetPageAsync(http, url);
        var inputs = Regex.Matches(page, @"<input[^>]*type=""text""[^>]*>").Select(m => Attribute(m.Value, "name")).ToList();
        await PostButtonAsync(http, url, "Add Manual Download", page, (inputs[0], "tester"), (inputs[1], "127.0.0.5"), (inputs[2], "curl"));

        var usage = await GetPageAsync(http, $"feeds/{feed}/counted/1.0.0/usage");
        Assert.Contains("tester", usage);
        Assert.Contains("127.0.0.5", usage);
    }

    [Fact]
    public async Task OverridePageSetsTheVersionsMetadata()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "overridden", "1.0.0");
        using var http = await app.SignInAsync();

        var url = $"packages/override?FeedId={FeedIdOf(feed)}&PackageName=overridden&Version=1.0.0";
        var page = await GetPageAsync(http, url);
        string input(string label) => Attribute(Regex.Match(page, Regex.Escape(label) + @"[\s\S]*?(<input[^>]*>)").Groups[1].Value, "name");
        await PostButtonAsync(http, url, "Override Metadata", page, (input("Download count:"), "42"), (input("Last download date:"), ""), (input("Published by:"), "someone"),
            (input("Published date:"), "2020-01-02T03:04:05"), (input("Origin URL:"), "http://127.0.0.1/origin"));

        var row = DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feed)).Single();
        Assert.Equal(42, row.Download_Count);
        Assert.Equal("someone", row.PublishedBy_User_Name);
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), row.Published_Date);
        Assert.Equal("http://127.0.0.1/origin", row.Origin_Url);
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
        var unlisted = CheckboxName(page, "Unlisted:");
        var deprecated = CheckboxName(page, "Deprecated:");
        var reason = Regex.Match(page, @"<input[^>]*placeholder=""additional details about this deprecation""[^>]*>").Value;
        await PostButtonAsync(http, url, "Set Status", page, (unlisted, "true"), (deprecated, "true"), (Attribute(reason, "name"), "use 2.0"));

        var row = DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feed)).Single();
        Assert.Equal(YNIndicator.No, row.Listed_Indicator);
        Assert.True(row.IsDeprecated);
        Assert.Equal("use 2.0", row.DeprecationReason_Text);

        var again = await GetPageAsync(http, url);
        Assert.Contains("use 2.0", again);

        // a new reason for the still deprecated version replaces the old one
        await PostButtonAsync(http, url, "Set Status", again, (deprecated, "true"), (Attribute(reason, "name"), "use 3.0"));
        Assert.Equal("use 3.0", DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feed)).Single().DeprecationReason_Text);
    }

    // promote and bulk promote

    [Fact]
    public async Task PromotePutsThePackageInTheSecondFeed()
    {
        var from = CreateFeed();
        var to = CreateFeed();
        await AddPackageAsync(from, "rising", "1.0.0");
        using var http = await app.SignInAsync();

        var url = $"packages/promote?PackageName=rising&Version=1.0.0&FromFeedId={FeedIdOf(from)}&ParentUrl=%2Fpackages";
        var page = await GetPageAsync(http, url);
        var toFeed = Attribute(Regex.Match(page, @"<select[^>]*>").Value, "name");
        var comments = Attribute(Regex.Match(page, @"<textarea[^>]*>").Value, "name");
        await PostButtonAsync(http, url, "Promote", page, (toFeed, FeedIdOf(to).ToString()), (comments, "tested"));

        Assert.Equal(["1.0.0"], Versions(to, "rising"));
        Assert.Equal(["1.0.0"], Versions(from, "rising"));
        var promotion = DB.Packages_GetPackagePromotions("rising").Single();
        Assert.Equal((from, to, "Admin", "tested"), (promotion.From_Feed_Name, promotion.To_Feed_Name, promotion.PromotedBy_User_Name, promotion.Comments_Text));
    }

    [Fact]
    public async Task UploadPromotionAndDeleteAreOnTheEventLog()
    {
        var (from, to) = (CreateFeed(), CreateFeed());
        using var http = await app.SignInAsync();
        Assert.Equal(HttpStatusCode.Created, (await http.PutAsync($"upack/{from}/upload", new ByteArrayContent(MakeUpack("logged", "1.0.0")))).StatusCode);
        var url = $"packages/promote?PackageName=logged&Version=1.0.0&FromFeedId={FeedIdOf(from)}&ParentUrl=%2Fpackages";
        var page = await GetPageAsync(http, url);
        await PostButtonAsync(http, url, "Promote", page, (Attribute(Regex.Match(page, @"<select[^>]*>").Value, "name"), FeedIdOf(to).ToString()), (Attribute(Regex.Match(page, @"<textarea[^>]*>").Value, "name"), "tested"));
        await PostButtonAsync(http, $"packages/delete?FeedId={FeedIdOf(from)}&PackageName=logged&PackageVersion=1.0.0", "Delete Package");

        // The feed's events, newest first, each opening its details.
        var events = Regex.Matches(await GetPageAsync(http, $"administration/event-log?FeedId={FeedIdOf(from)}"), @"EventOccurrenceId=(\d+)[^>]*>([^<]+)<");
        Assert.Equal(["Package Deleted (from User or API)", "Package Promoted", "Package Added"], events.Select(e => e.Groups[2].Value));
        var details = await Task.WhenAll(events.Select(e => GetPageAsync(http, "administration/event-log/event?EventOccurrenceId=" + e.Groups[1].Value)));
        Assert.All(details, d => Assert.Matches("logged[\\s\\S]*1\\.0\\.0", d));
        Assert.All(new[] { to, "tested", "Admin" }, text => Assert.Contains(text, details[1]));
    }

    [Fact]
    public async Task BulkPromotePutsTheSelectedPackagesInTheSecondFeed()
    {
        var from = CreateFeed();
        var to = CreateFeed();
        await AddPackageAsync(from, "first", "1.0.0");
        await AddPackageAsync(from, "second", "2.0.0", "grp");
        using var http = await app.SignInAsync();

        var ids = string.Join(",", await SelectedIdsAsync(http, from));
        var page = await PostIdsAsync(http, "packages/bulk-promote", ids);
        var toFeed = Attribute(Regex.Match(page, @"<select[^>]*>").Value, "name");
        await PostButtonAsync(http, "packages/bulk-promote", "Promote Packages", page, ("ids", ids), (toFeed, FeedIdOf(to).ToString()));

        Assert.Equal(["1.0.0"], Versions(to, "first"));
        Assert.Equal(["2.0.0"], Versions(to, "second"));
    }

    // bulk delete

    [Fact]
    public async Task BulkDeleteRemovesTheSelectedPackages()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "gone", "1.0.0");
        await AddPackageAsync(feed, "gone-too", "1.0.0", "grp");
        await AddPackageAsync(feed, "kept", "1.0.0");
        using var http = await app.SignInAsync();

        var ids = string.Join(",", (await SelectedIdsAsync(http, feed)).Where(id => id.Contains(":gone")));

        // A user who may only view the feed is told the packages are not theirs to delete.
        using (var viewer = await this.SignInFeedViewerAsync(feed, "bulk-viewer"))
        {
            var refused = await PostIdsAsync(viewer, "packages/bulk-delete", ids);
            Assert.Contains("You do not have permission to delete the following packages", refused);
            Assert.DoesNotContain("Are you sure", refused);
        }

        var page = await PostIdsAsync(http, "packages/bulk-delete", ids);
        Assert.Contains("Are you sure you want to delete 2?", page);
        await PostButtonAsync(http, "packages/bulk-delete", "Delete Packages", page, ("ids", ids));

        Assert.Equal(["kept"], DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feed)).Select(v => v.Package_Name));
    }

    // repackage

    [Fact]
    public async Task RepackageMakesTheNewVersion()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "pre", "1.0.0-rc.1", null, ("readme.txt", Encoding.UTF8.GetBytes("hello")));
        using var http = await app.SignInAsync();

        var url = $"packages/repackage?FeedId={FeedIdOf(feed)}&PackageName=pre&PackageVersion=1.0.0-rc.1";
        var page = await GetPageAsync(http, url);
        var target = Attribute(Regex.Match(page, @"<select[^>]*>").Value, "name");
        var version = Attribute(Regex.Match(page, @"<input[^>]*required[^>]*>").Value, "name");
        var reason = Attribute(Regex.Match(page, @"<textarea[^>]*>").Value, "name");
        var closed = await PostButtonAsync(http, url, "Repackage", page, (target, FeedIdOf(feed).ToString()), (version, "1.0.0"), (reason, "released"));
        Assert.Contains($"/feeds/{feed}/pre/1.0.0", closed);

        Assert.Equal(["1.0.0", "1.0.0-rc.1"], Versions(feed, "pre"));
        using var upack = (UPackFeed)Feed.GetFeed(feed);
        using var file = await upack.GetFileWithinPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Universal, "pre"), "1.0.0"), "package/readme.txt");
        using var reader = new StreamReader(file!.Open());
        Assert.Equal("hello", reader.ReadToEnd());
    }

    // pull from a connector

    [Fact]
    public async Task PullFromAConnectorAddsThePackage()
    {
        var source = CreateFeed();
        var feed = CreateFeed();
        await AddPackageAsync(source, "remote-app", "3.1.0", null, ("a.txt", Encoding.UTF8.GetBytes("from afar")));
        // A connector to the other feed of this server, made as the connector pages make it.
        var connectorId = DB.Connectors_CreateOrUpdateConnector(FeedType_Name: "Universal", Connector_Name: "other-feed", Connector_Url: new Uri(app.BaseAddress, "upack/" + source).ToString(), ConnectorConfiguration_Xml: new ConnectorConfig { UserName = "Admin", Password = "Admin" }.ToXml());
        DB.Feeds_AddFeedConnector(FeedIdOf(feed), connectorId);
        using var http = await app.SignInAsync();

        var url = $"packages/pull?FeedId={FeedIdOf(feed)}&PackageName=remote-app&PackageVersion=3.1.0";
        var page = await GetPageAsync(http, url);
        Assert.Contains("upack/" + source, page);
        var button = Regex.Match(page, @"<a[^>]*id=""([^""]+)""[^>]*>Pull Package</a>").Groups[1].Value;
        var pull = await http.PostAsync(url, LicensedWebApplication.PageForm(button, "click"));
        Assert.Equal(HttpStatusCode.Found, pull.StatusCode);
        var status = pull.Headers.Location!.OriginalString.TrimStart('/');
        Assert.StartsWith("packages/pull/status?PullId=", status);

        var deadline = DateTime.UtcNow.AddSeconds(30);
        string text;
        while (!(text = await GetPartialContentAsync(http, status)).Contains("Pull is complete") && DateTime.UtcNow < deadline)
        {
            Assert.False(text.Contains("An unexpected error occurred"), text);
            await Task.Delay(200);
        }
        Assert.Contains("Pull is complete", text);
        Assert.Equal(["3.1.0"], Versions(feed, "remote-app"));
    }

    // import from a folder

    [Fact]
    public async Task ImportFromFolderAddsThePackages()
    {
        var feed = CreateFeed();
        var folder = Directory.CreateTempSubdirectory("upack-import-").FullName;
        File.WriteAllBytes(Path.Combine(folder, "one-1.0.0.upack"), MakeUpack("one", "1.0.0"));
        File.WriteAllBytes(Path.Combine(folder, "two-2.0.0.upack"), MakeUpack("two", "2.0.0", "grp"));
        using var http = await app.SignInAsync();

        // The import page offers the import from a folder on the server.
        var choices = WebUtility.HtmlDecode(await GetPageAsync(http, $"feed/import/packages?FeedId={FeedIdOf(feed)}"));
        var url = Regex.Match(choices, @"href=""/(feed/bulk-import-packages\?FeedId=\d+)""").Groups[1].Value;
        Assert.Equal($"feed/bulk-import-packages?FeedId={FeedIdOf(feed)}", url);

        var page = await GetPageAsync(http, url);
        var path = Attribute(Regex.Match(page, @"<input[^>]*required[^>]*>").Value, "name");
        var closed = WebUtility.HtmlDecode(await PostButtonAsync(http, url, "Import", page, (path, folder)));

        // The page queues an execution; it runs as the service's dispatcher runs it.
        var executionId = int.Parse(Regex.Match(closed, @"ExecutionId=(\d+)").Groups[1].Value);
        await RunExecutionAsync(executionId);
        Assert.Equal(("C", "S"), (DB.Executions_GetExecution(executionId).ExecutionRunState_Code, DB.Executions_GetExecution(executionId).ExecutionStatus_Code));

        Assert.Equal(["1.0.0"], Versions(feed, "one"));
        Assert.Equal(["2.0.0"], Versions(feed, "two"));
        Assert.True(File.Exists(Path.Combine(folder, "one-1.0.0.upack")));
    }

    // rules and error paths

    [Fact]
    public async Task UnknownVersionOrFileIsNotFound()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "known", "1.0.0");
        using var http = await app.SignInAsync();

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"feeds/{feed}/known/9.9.9")).StatusCode);
        var file = await http.GetAsync($"package-files/download?feedName={feed}&packageId=known&version=1.0.0&path=package/missing.txt&download=true");
        Assert.Equal(HttpStatusCode.NotFound, file.StatusCode);
        Assert.Contains("File not found.", await file.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DeleteAllVersionsReturnsToTheFeed()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "every", "1.0.0");
        await AddPackageAsync(feed, "every", "2.0.0");
        await AddPackageAsync(feed, "acme-every", "1.0.0", "every");
        using var http = await app.SignInAsync();

        var closed = await PostButtonAsync(http, $"packages/delete?FeedId={FeedIdOf(feed)}&PackageName=every&PackageVersion=1.0.0&DeleteAllVersions=true", "Delete Package");
        Assert.Contains($"\"/feeds/{feed}\"", closed);
        Assert.Equal(["acme-every"], DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feed)).Select(v => v.Package_Name));
    }

    [Fact]
    public async Task RepackageToTheSameVersionIsRefused()
    {
        var feed = CreateFeed();
        await AddPackageAsync(feed, "same", "1.0.0");
        using var http = await app.SignInAsync();

        var url = $"packages/repackage?FeedId={FeedIdOf(feed)}&PackageName=same&PackageVersion=1.0.0";
        var page = await GetPageAsync(http, url);
        var target = Attribute(Regex.Match(page, @"<select[^>]*>").Value, "name");
        var version = Attribute(Regex.Match(page, @"<input[^>]*required[^>]*>").Value, "name");
        var answer = await PostButtonAsync(http, url, "Repackage", page, (target, FeedIdOf(feed).ToString()), (version, "1.0.0"));

        Assert.Contains("Cannot repackage to the same version.", answer);
        Assert.Equal(["1.0.0"], Versions(feed, "same"));
    }

    [Fact]
    public async Task PromoteOffersOnlyOtherFeedsOfTheSameType()
    {
        var feed = CreateFeed();
        var other = CreateFeed();
        var npm = "npm-" + Guid.NewGuid().ToString("N")[..6];
        Feed.CreateNewFeed(npm, "npm", new NpmFeedConfig());
        FeedCache.Invalidate();
        await AddPackageAsync(feed, "alone", "1.0.0");
        using var http = await app.SignInAsync();

        var page = await GetPageAsync(http, $"packages/promote?PackageName=alone&Version=1.0.0&FromFeedId={FeedIdOf(feed)}&ParentUrl=%2Fpackages");
        var choices = Regex.Match(page, @"<select.*?</select>", RegexOptions.Singleline).Value;
        Assert.Contains(">" + other + "<", choices);
        Assert.DoesNotContain(">" + feed + "<", choices);
        Assert.DoesNotContain(npm, choices);
    }

    [Fact]
    public async Task BulkPagesWithNothingSelectedSaySo()
    {
        using var http = await app.SignInAsync();

        Assert.Contains("No packages selected for deletion.", await PostIdsAsync(http, "packages/bulk-delete", ""));
        Assert.Contains("No packages selected for promotion.", await PostIdsAsync(http, "packages/bulk-promote", ""));
    }

    [Fact]
    public async Task ImportFromAMissingFolderIsRefused()
    {
        var feed = CreateFeed();
        using var http = await app.SignInAsync();

        var url = $"feed/bulk-import-packages?FeedId={FeedIdOf(feed)}";
        var page = await GetPageAsync(http, url);
        var path = Attribute(Regex.Match(page, @"<input[^>]*required[^>]*>").Value, "name");
        var answer = await PostButtonAsync(http, url, "Import", page, (path, "/no/such/folder"));

        Assert.Contains("Directory does not exist on the server", answer);
        Assert.DoesNotContain("ExecutionId=", answer);
    }

    private static int feedCounter;

    /// <summary>
    /// A Universal feed made as the create-feed page makes it.
    /// </summary>
    private static string CreateFeed(FeedFeatures features = 0)
    {
        var name = "upack-" + Interlocked.Increment(ref feedCounter) + "-" + Guid.NewGuid().ToString("N")[..6];
        Feed.CreateNewFeed(name, "Universal", new FeedConfig { FeedUsage = FeedUsage.PrivateOnly, FeedFeatures = features });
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
    internal static async Task<string> GetTableRowsAsync(HttpClient http, string url, string tableId)
    {
        var response = await http.PostAsync(url + (url.Contains('?') ? "&" : "?") + "__AhCallback=" + tableId, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__AhEventName"] = "ahTable",
            ["__AhEventArgument"] = "{\"skip\":0,\"take\":50,\"orderBy\":null,\"descending\":false}",
        }));
        var body = await ReadOkAsync(response, url);
        Assert.DoesNotContain("An error occurred while retrieving rows.", body);
        return body;
    }

    /// <summary>
    /// A page's content that its script loads after the page: the part the page names in
    /// AhWeb.PartialRender, asked for again with that id.
    /// </summary>
    internal static async Task<string> GetPartialContentAsync(HttpClient http, string url)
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
        return await ReadOkAsync(await http.PostAsync(url, LicensedWebApplication.PageForm(button.Groups[1].Value, "click", fields)), url);
    }

    /// <summary>
    /// The values of the checkboxes the package list in bulk edit mode gives the feed's rows.
    /// </summary>
    private static async Task<List<string>> SelectedIdsAsync(HttpClient http, string feedName)
    {
        var rows = System.Text.Json.JsonSerializer.Deserialize<string[]>(await GetTableRowsAsync(http, $"packages?BulkEdit=true&FeedId={FeedIdOf(feedName)}", "packages"))!;
        return rows.Select(r => WebUtility.HtmlDecode(Attribute(Regex.Match(r, @"<input[^>]*type=""checkbox""[^>]*>").Value, "value"))).ToList();
    }

    /// <summary>
    /// A bulk page opened from the package list: its script posts the selected row ids.
    /// </summary>
    private static async Task<string> PostIdsAsync(HttpClient http, string url, string ids) => await ReadOkAsync(await http.PostAsync(url, LicensedWebApplication.PageForm("", "", ("ids", ids))), url);

    private static async Task RunExecutionAsync(int executionId)
    {
        await DB.Executions_BeginExecutionAsync(executionId);
        using var execution = await Service.Executions.ActiveExecution.CreateAsync(DB.Executions_GetExecution(executionId));
        await execution.ExecuteAsync();
    }

    private static string CheckboxName(string page, string labelStart)
    {
        var m = Regex.Match(page, @"<input[^>]*type=""checkbox""[^>]*>\s*<label[^>]*>" + Regex.Escape(labelStart));
        Assert.True(m.Success, "No checkbox " + labelStart);
        return Attribute(m.Value, "name");
    }

    private static string Attribute(string tag, string name) => Regex.Match(tag, name + @"=""([^""]*)""").Groups[1].Value;

    private static int FeedIdOf(string feedName) => FeedCache.GetFeed(feedName)!.Feed_Id;

    /// <summary>
    /// Signs in a new user (password "pw") who may only view the feed.
    /// </summary>
    private async Task<HttpClient> SignInFeedViewerAsync(string feed, string userName)
    {
        DB.Users_CreateOrUpdateUser(userName, userName, null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword(userName, "pw");
        DB.Security_AddPrivilege(null, userName, "U", DB.Security_CreateOrUpdateRole(null, "View " + feed, null, "1"), FeedIdOf(feed), null, "G");
        WebApplication.Security.WebUserContext.ClearCache();
        return await app.SignInAsync(userName, "pw");
    }

    private static List<string> Versions(string feedName, string name) => DB.FeedPackageVersions_GetPackageVersions(FeedIdOf(feedName)).Where(v => v.Package_Name == name).Select(v => v.Package_Version).Order().ToList();

    private static async Task<string> GetPageAsync(HttpClient http, string url) => await ReadOkAsync(await http.GetAsync(url), url);

    private static async Task<string> ReadOkAsync(HttpResponseMessage response, string url)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {body}");
        return body;
    }
}
