using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Service;
using Privobex.ProGet.WebApplication;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Feeds, signed in as Admin behind the licence: the feed list, the create page, the manage pages,
/// feed groups, retention rules and deleting a feed, through the pages' own postbacks.
/// </summary>
[Collection("shared configuration")]
public sealed class FeedsTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // --- Storage quota: "1.5 GB" as the quota pages store it, on a server with a comma culture ---

    [Fact]
    public void StorageQuotaWithAFractionIsReadTheSameInACommaCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var quota = StorageQuotaSize.Parse("1.5 GB");
            Assert.Equal(1610612736L, quota.ToByteSize());
            Assert.Equal(quota, StorageQuotaSize.Parse(quota.ToString()));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    // --- Create feeds: /feed/new offers the types, /feed/new/create makes one, /feeds lists it ---

    [Fact]
    public async Task CreatePageMakesAFeedOfEveryOfferedType()
    {
        var http = await app.SignInAsync();
        var types = Regex.Matches(await http.GetStringAsync("feed/new"), @"/feed/new/create\?Type=(\w+)").Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Subset(types.ToHashSet(), new HashSet<string> { "Universal", "NuGet", "Npm", "Maven2" });

        foreach (var type in types)
        {
            var response = await CreateFeedAsync(http, type, "new-" + type.ToLowerInvariant(), description: type + " packages");
            // The modal closes onto the new feed's package list.
            Assert.Contains($"t.location.href=\"/feeds/new-{type.ToLowerInvariant()}\"", await response.Content.ReadAsStringAsync());
        }

        var feeds = (await DB.Feeds_GetFeedsAsync(true)).ToDictionary(f => f.Feed_Name);
        foreach (var type in types)
        {
            var feed = feeds["new-" + type.ToLowerInvariant()];
            Assert.Equal(FeedTypeInfo.Infos[Enum.Parse<FeedType>(type)].DomainTypeName, feed.FeedType_Name);
            Assert.True(feed.Active_Indicator);
            Assert.Equal(type + " packages", feed.Feed_Description);
        }
        using (var nuget = Feed.GetFeed(feeds["new-nuget"].Feed_Id))
            Assert.Equal(FeedUsage.PrivateOnly, nuget.FeedConfig.FeedUsage);

        // The list shows every feed but asset directories.
        var list = await http.GetStringAsync("feeds");
        foreach (var type in types.Where(t => t != "Asset"))
            Assert.Contains(">new-" + type.ToLowerInvariant() + "<", list);
        Assert.DoesNotContain(">new-asset<", list);
    }

    [Fact]
    public async Task CreatePageRefusesATakenOrUnescapedName()
    {
        var http = await app.SignInAsync();
        await CreateFeedAsync(http, "Universal", "Taken-Name");
        var count = (await DB.Feeds_GetFeedsAsync(true)).Count;

        // Names are unique without regard to case, and must stand in a URL as they are.
        foreach (var name in new[] { "taken-name", "has space", "a/b" })
        {
            var body = await (await CreateFeedAsync(http, "NuGet", name)).Content.ReadAsStringAsync();
            Assert.DoesNotContain("t.location.href", body);
            Assert.Contains("class=\"invalid\"", body);
        }
        Assert.Equal(count, (await DB.Feeds_GetFeedsAsync(true)).Count);
    }

    // --- Manage a feed: /feed/manage and its sub-pages ---

    [Fact]
    public async Task ManageSubPagesSaveDescriptionNameAndAlternateNames()
    {
        var http = await app.SignInAsync();
        var id = await NewFeedIdAsync(http, "Npm", "manage-me");
        Assert.Contains("Manage manage-me Feed", await http.GetStringAsync("feed/manage?FeedId=" + id));

        var description = await GetFormAsync(http, "administration/feeds/set-description?FeedId=" + id);
        await description.PostAsync(http, "Save", (description.Fields[0].Key, "Packages of the **web** team"));

        var alternate = await GetFormAsync(http, "administration/feeds/edit-alternate-names?FeedId=" + id);
        await alternate.PostAsync(http, "Set Names", (alternate.Fields[0].Key, "old-npm\nlegacy-npm"));

        var rename = await GetFormAsync(http, "administration/feeds/rename-feed?FeedId=" + id);
        await rename.PostAsync(http, "Rename Feed", (rename.IdAfter("New feed name:"), "web-npm"));

        // The deletion records period stays when its dialog is saved again unchanged.
        var records = await GetFormAsync(http, "feed/manage/configure-deletion-records?FeedId=" + id);
        await records.PostAsync(http, "Save", (records.IdAfter("Retention period"), "30"));
        records = await GetFormAsync(http, "feed/manage/configure-deletion-records?FeedId=" + id);
        await records.PostAsync(http, "Save");
        using (var managed = Feed.GetFeed(id))
            Assert.Equal(30, managed.FeedConfig.DeletionRecordRetentionPeriod);

        var feed = await DB.Feeds_GetFeedAsync(id);
        Assert.Equal("web-npm", feed.Feed_Name);
        Assert.Equal("Packages of the **web** team", feed.Feed_Description);
        Assert.Equal(["legacy-npm", "old-npm"], (await DB.Feeds_GetAlternateNamesAsync()).Where(n => n.Feed_Id == id).Select(n => n.Alternate_Feed_Name).Order());
        // The feed is found by an alternate name too.
        Assert.Equal(id, (await DB.Feeds_GetFeedAsync(feedName: "OLD-NPM")).Feed_Id);
        Assert.Contains("Packages of the **web** team", await http.GetStringAsync("feed/manage?FeedId=" + id));
    }

    [Fact]
    public async Task RenameRefusesTheNameOfAnotherFeed()
    {
        var http = await app.SignInAsync();
        await NewFeedIdAsync(http, "Universal", "first-name");
        var id = await NewFeedIdAsync(http, "Universal", "second-name");

        var rename = await GetFormAsync(http, "administration/feeds/rename-feed?FeedId=" + id);
        var body = await (await rename.PostAsync(http, "Rename Feed", (rename.IdAfter("New feed name:"), "FIRST-NAME"))).Content.ReadAsStringAsync();

        Assert.Contains("Another feed, asset directory, or Docker registry has this name.", body);
        Assert.Equal("second-name", (await DB.Feeds_GetFeedAsync(id)).Feed_Name);
    }

    // --- Feed groups: /administrations/feeds/feed-groups ---

    [Fact]
    public async Task FeedGroupGathersFeedsOnTheList()
    {
        var http = await app.SignInAsync();
        var grouped = await NewFeedIdAsync(http, "NuGet", "grouped-nuget");
        var moved = await NewFeedIdAsync(http, "Pypi", "moved-pypi");

        var edit = await GetFormAsync(http, "administrations/feeds/feed-groups/edit");
        await edit.PostAsync(http, "Save", (edit.IdAfter("Name:"), "Team Feeds"), (edit.IdAfter("Feeds:"), "grouped-nuget"));
        var group = Assert.Single(await DB.FeedGroups_GetGroupsAsync(), g => g.FeedGroup_Name == "Team Feeds");
        Assert.Contains("Team Feeds", await http.GetStringAsync("administrations/feeds/feed-groups"));

        // A feed joins the group from its own manage page.
        var setGroup = await GetFormAsync(http, "administration/feeds/set-feed-group?FeedId=" + moved);
        await setGroup.PostAsync(http, "Save", (setGroup.Fields[0].Key, "Team Feeds"));
        Assert.Equal([grouped, moved], (await DB.Feeds_GetFeedsAsync(true)).Where(f => f.FeedGroup_Id == group.FeedGroup_Id).Select(f => f.Feed_Id).Order());

        // With a group in use the list shows the feeds under their group's title.
        var list = await http.GetStringAsync("feeds?FeedGroupId=" + group.FeedGroup_Id);
        Assert.Contains("Team Feeds", list);
        Assert.Contains(">moved-pypi<", list);

        var delete = await GetFormAsync(http, "administrations/feeds/feed-groups/delete?FeedGroupId=" + group.FeedGroup_Id);
        await delete.PostAsync(http, delete.Buttons.Keys.First());
        Assert.DoesNotContain(await DB.FeedGroups_GetGroupsAsync(), g => g.FeedGroup_Id == group.FeedGroup_Id);
        Assert.Null((await DB.Feeds_GetFeedAsync(moved)).FeedGroup_Id);
    }

    // --- Retention rules: /administration/feeds/retention/* and a retention run ---

    [Fact]
    public async Task RetentionRuleIsSavedAndRun()
    {
        var http = await app.SignInAsync();
        var id = await NewFeedIdAsync(http, "Universal", "retained");
        foreach (var version in new[] { "1.0.0", "1.1.0", "2.0.0" })
            Assert.Equal(HttpStatusCode.Created, (await UploadUniversalPackageAsync("retained", "app", version)).StatusCode);

        // Keep the newest version, whatever the downloads.
        var edit = await GetFormAsync(http, "administration/feeds/retention/edit?FeedId=" + id);
        await edit.PostAsync(http, "Save", (edit.IdAfter("keep the newest"), "1"), (edit.IdAfter("Recent downloads:"), "none"));
        var rule = Assert.Single(await DB.FeedRetentionRules_GetRulesAsync(id));
        var config = Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>(rule.FeedRetention_Configuration, deflate: true);
        Assert.Equal(1, config.KeepVersionCount);
        Assert.Null(config.KeepUsedWithinDays);
        Assert.Contains("all except the most recent 1 versions", await http.GetStringAsync("feed/manage/storage?FeedId=" + id));

        // The dry run is an execution the service runs: it names what the rule would delete and
        // deletes nothing.
        var activate = await GetFormAsync(http, "administration/feeds/retention/activate?FeedId=" + id);
        var executionId = ExecutionId(await (await activate.PostAsync(http, "Execute Dry Run Now")).Content.ReadAsStringAsync());
        var execution = await RunExecutionAsync(executionId);
        Assert.Equal(("C", "S"), (execution.ExecutionRunState_Code, execution.ExecutionStatus_Code));
        var log = await ExecutionLogAsync(executionId);
        Assert.Contains("Would delete app 1.0.0 (dry run).", log);
        Assert.Contains("Would delete app 1.1.0 (dry run).", log);
        Assert.Contains("Rule #1 would delete 2 item(s).", log);
        Assert.Equal(3, (await DB.FeedPackageVersions_GetPackageVersionsAsync(id)).Count);

        await activate.PostAsync(http, "Yes, Activate Retention Rules");
        using (var feed = Feed.GetFeed(id))
            Assert.True(feed.FeedConfig.RetentionRulesEnabled);
        // An active rule is edited only after retention is turned off again.
        Assert.StartsWith("/administration/feeds/retention/deactivate", (await http.GetAsync("administration/feeds/retention/edit?FeedId=" + id)).Headers.Location?.OriginalString);
    }

    // --- Deleting a feed: /administration/feeds/delete-feed queues an execution the service runs ---

    [Fact]
    public async Task DeleteFeedExecutionRemovesTheFeed()
    {
        var http = await app.SignInAsync();
        var id = await NewFeedIdAsync(http, "Maven2", "doomed-maven");

        var delete = await GetFormAsync(http, "administration/feeds/delete-feed?FeedId=" + id);
        var body = await (await delete.PostAsync(http, "Yes, Delete Feed")).Content.ReadAsStringAsync();
        // The feed is disabled at once; the execution deletes it.
        Assert.False((await DB.Feeds_GetFeedAsync(id)).Active_Indicator);

        var execution = await RunExecutionAsync(ExecutionId(body));
        Assert.Equal("S", execution.ExecutionStatus_Code);
        Assert.Null(await DB.Feeds_GetFeedAsync(id));
        Assert.DoesNotContain(">doomed-maven<", await http.GetStringAsync("feeds"));
    }

    private static async Task<HttpResponseMessage> CreateFeedAsync(HttpClient http, string type, string name, string usage = "PrivateOnly", string description = "")
    {
        var form = await GetFormAsync(http, $"feed/new/create?Type={type}&Usage={usage}");
        return await form.PostAsync(http, form.Buttons.Keys.First(), (form.IdAfter("<input"), name), (form.IdAfter("<textarea"), description));
    }

    private static async Task<int> NewFeedIdAsync(HttpClient http, string type, string name)
    {
        await CreateFeedAsync(http, type, name);
        return (await DB.Feeds_GetFeedAsync(feedName: name)).Feed_Id;
    }

    /// <summary>
    /// Publishes a universal package as the upack client does.
    /// </summary>
    private async Task<HttpResponseMessage> UploadUniversalPackageAsync(string feed, string name, string version)
    {
        var package = new MemoryStream();
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
        using (var manifest = new StreamWriter(zip.CreateEntry("upack.json").Open()))
            manifest.Write($"{{\"name\":\"{name}\",\"version\":\"{version}\"}}");

        using var http = new HttpClient { BaseAddress = app.BaseAddress };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("Admin:Admin")));
        return await http.PutAsync("upack/" + feed, new ByteArrayContent(package.ToArray()));
    }

    /// <summary>
    /// The text of an execution's log, as the database holds it.
    /// </summary>
    private static async Task<string> ExecutionLogAsync(int executionId)
    {
        await using var connection = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("SELECT \"LogEntry_Text\" FROM \"ScopedExecutionLogEntries\" WHERE \"Execution_Id\" = $1 ORDER BY \"LogEntry_Sequence\"", connection) { Parameters = { new() { Value = executionId } } };
        await using var reader = await command.ExecuteReaderAsync();
        var log = new StringBuilder();
        while (await reader.ReadAsync())
            log.AppendLine(Encoding.UTF8.GetString((byte[])reader[0]));
        return log.ToString();
    }

    private static int ExecutionId(string closeModalPage) => int.Parse(Regex.Match(closeModalPage, @"ExecutionId=(\d+)").Groups[1].Value);

    /// <summary>
    /// Runs the service in this process, as `proget run` runs it beside the web application, asks
    /// it to dispatch executions now, and waits for the execution to end.
    /// </summary>
    private static async Task<Data.Tables.Executions_Extended> RunExecutionAsync(int executionId)
    {
        using var service = new ProGetService();
        await service.StartAsync(CancellationToken.None);
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                ProGetServiceMessenger.RunExecuter("Execution Dispatch");
                var execution = await DB.Executions_GetExecutionAsync(executionId);
                if (execution.ExecutionRunState_Code == "C" || DateTime.UtcNow > deadline)
                    return execution;
                await Task.Delay(500);
            }
        }
        finally
        {
            await service.StopAsync(CancellationToken.None);
        }
    }
    /// <summary>
    /// A page as a browser has it: its form fields with their current values (checked boxes only,
    /// the selected option of each list) and its postback buttons by text.
    /// </summary>
    internal sealed record PageForm(string Url, string Html, List<KeyValuePair<string, string>> Fields, Dictionary<string, string> Buttons)
    {
        /// <summary>
        /// The id of the first form element after <paramref name="text"/> in the page.
        /// </summary>
        public string IdAfter(string text)
        {
            var at = this.Html.IndexOf(text, StringComparison.Ordinal);
            Assert.True(at >= 0, $"\"{text}\" is not on {this.Url}");
            return Regex.Match(this.Html[at..], "<(?:input|select|textarea)[^>]*\\bname=\"(?!__Ah)([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>
        /// Posts the form as the browser does when <paramref name="button"/> is clicked, with some
        /// fields changed (a null value leaves a field out, as an unchecked box is).
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(HttpClient http, string button, params (string Name, string? Value)[] changes)
        {
            var fields = this.Fields.Where(f => !changes.Any(c => c.Name == f.Key)).Select(f => (f.Key, f.Value)).ToList();
            fields.AddRange(changes.Where(c => c.Value != null).Select(c => (c.Name, c.Value!)));
            Assert.True(this.Buttons.ContainsKey(button), $"No \"{button}\" button on {this.Url}: {string.Join(", ", this.Buttons.Keys)}");
            return http.PostAsync(this.Url, LicensedWebApplication.PageForm(this.Buttons[button], "click", [.. fields]));
        }
    }

    internal static async Task<PageForm> GetFormAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        var html = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {response.StatusCode} {Regex.Match(html, "<h2>\\(500\\).*?</div>").Value}");
        var fields = new List<KeyValuePair<string, string>>();
        foreach (Match m in Regex.Matches(html, "<input ([^>]*)>"))
        {
            var a = Attributes(m.Groups[1].Value);
            if (!a.TryGetValue("name", out var name) || name.StartsWith("__Ah") || (a.GetValueOrDefault("type") is "checkbox" or "radio" && !a.ContainsKey("checked")))
                continue;
            fields.Add(new(name, a.GetValueOrDefault("value") ?? (a.GetValueOrDefault("type") is "checkbox" ? "on" : "")));
        }
        foreach (Match m in Regex.Matches(html, "<select ([^>]*)>(.*?)</select>"))
        {
            var a = Attributes(m.Groups[1].Value);
            var options = Regex.Matches(m.Groups[2].Value, "<option ([^>]*)>").Select(o => Attributes(o.Groups[1].Value)).ToList();
            var selected = options.FirstOrDefault(o => o.ContainsKey("selected")) ?? options.FirstOrDefault();
            if (a.TryGetValue("name", out var name) && selected != null)
                fields.Add(new(name, selected.GetValueOrDefault("value") ?? ""));
        }
        foreach (Match m in Regex.Matches(html, "<textarea ([^>]*)>(.*?)</textarea>", RegexOptions.Singleline))
        {
            if (Attributes(m.Groups[1].Value).TryGetValue("name", out var name))
                fields.Add(new(name, WebUtility.HtmlDecode(m.Groups[2].Value)));
        }
        var buttons = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(html, "<a id=\"([^\"]+)\"[^>]*TriggerPostBack[^>]*>(.*?)</a>"))
            buttons.TryAdd(WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", "")).Trim(), m.Groups[1].Value);
        return new PageForm(url, html, fields, buttons);

        static Dictionary<string, string> Attributes(string text) => Regex.Matches(text, "([\\w-]+)(?:=\"([^\"]*)\")?").GroupBy(a => a.Groups[1].Value).ToDictionary(a => a.Key, a => WebUtility.HtmlDecode(a.First().Groups[2].Value));
    }
}
