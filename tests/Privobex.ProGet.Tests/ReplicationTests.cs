using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Service.TaskRunners;
using Privobex.Serialization;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Feed replication, its pages and its health report. Both ends of a replication need the licence
/// (the replication endpoints and the runner check it), and a second `proget` process refuses every
/// licence, so both ends are the one licensed server: its FeedReplicationRunner replicates, through
/// its own /api/feed-replication-v3/ endpoint over HTTP, from an incoming feed to another feed.
/// </summary>
[Collection("shared configuration")]
public sealed class ReplicationTests : IClassFixture<LicensedWebApplication>, IDisposable
{
    private readonly LicensedWebApplication app;

    public ReplicationTests(LicensedWebApplication app)
    {
        this.app = app;
        SetEnterpriseLicence();
    }

    /// <summary>
    /// Replication needs an enterprise key (IsReplicationInclused): tests only, the licence status
    /// holds a key whose edition is Basic with high availability, as such a key would decode to,
    /// and the once-a-minute cached key is read again.
    /// </summary>
    internal static void SetEnterpriseLicence()
    {
        var key = (ProGetLicenseKey)RuntimeHelpers.GetUninitializedObject(typeof(ProGetLicenseKey));
        typeof(ProGetLicenseKey).GetField($"<{nameof(ProGetLicenseKey.LicenseType)}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(key, ProGetLicenseType.Basic);
        typeof(ProGetLicenseKey).GetField($"<{nameof(ProGetLicenseKey.HighAvailability)}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(key, true);
        MemoryCache.Default.Set("ProGetLicenseKeyInfo", new ProGetLicenseKeyDetailsFacade { IsValid = true, IsLicenseKeyValid = true, IsActivationCodeValid = true, LicenseKey = key }, ObjectCache.InfiniteAbsoluteExpiration);
        InvalidateCachedKey();
        Assert.True(LicensingInformation.IsReplicationInclused);
    }

    internal static void InvalidateCachedKey() => ((LazyCached<ProGetLicenseKey>)typeof(LicensingInformation).GetField("currentKey", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!).Invalidate();

    /// <summary>
    /// The other test classes find the fixture's licence status again.
    /// </summary>
    public void Dispose()
    {
        LicensedWebApplication.SetValidLicence();
        InvalidateCachedKey();
    }
    private static readonly AuthenticationHeaderValue AdminBasic = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));

    private static (string Name, int Id) CreateFeed(string prefix, string type = "Universal")
    {
        var name = prefix + Guid.NewGuid().ToString("N")[..8];
        var id = Feed.CreateNewFeed(name, type, type switch { "Docker" => new Feeds.Docker.DockerFeedConfig(), "Asset" => new Feeds.Assets.AssetFeedConfig(), _ => new FeedConfig() });
        // as the create-feed page does, so the pages list the new feed
        FeedCache.Invalidate();
        return (name, id);
    }

    private static byte[] Upack(string name, string version)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("upack.json").Open()))
                w.Write(JsonSerializer.Serialize(new { name, version }));
            using var f = new StreamWriter(zip.CreateEntry("package/readme.txt").Open());
            f.Write(name + " " + version);
        }
        return ms.ToArray();
    }

    private HttpClient Client()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = AdminBasic;
        return http;
    }

    private static async Task UploadAsync(HttpClient http, string feed, string name, string version)
    {
        var content = new ByteArrayContent(Upack(name, version));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var put = await http.PutAsync($"upack/{feed}/upload", content);
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
    }

    private static int SaveReplication(ReplicationConfiguration config) => DB.FeedReplications_CreateOrUpdateReplication(Persistence.SerializeToPersistedObjectXml(config), false)!.Value;

    /// <summary>
    /// The source feed replicates incoming (serving content and deletes under the token); the
    /// target feed replicates outgoing from this server's own URL, pulling content and deletes.
    /// </summary>
    private (string Source, int SourceId, string Target, int TargetId, int OutgoingId) CreateReplication(string token, string type = "Universal", string? contentFilter = null)
    {
        var (source, sourceId) = CreateFeed("rsrc", type);
        var (target, targetId) = CreateFeed("rdst", type);
        SaveReplication(new ReplicationConfiguration { FeedIds = [sourceId], Direction = ReplicationDirection.Incoming, SyncToken = token, PushContent = true, PushDeletes = true });
        var outgoingId = SaveReplication(new ReplicationConfiguration
        {
            FeedIds = [targetId],
            Direction = ReplicationDirection.Outgoing,
            RemoteUrl = app.BaseAddress.ToString(),
            RemoteFeedNames = [source],
            SyncToken = token,
            PullContent = true,
            PullDeletes = true,
            UseNewPackageReplication = true,
            ContentFilter = contentFilter,
            ContentFilterExclude = true
        });
        return (source, sourceId, target, targetId, outgoingId);
    }

    private static async Task<string[]> PackageNamesAsync(HttpClient http, string feed)
    {
        var list = await http.GetAsync($"upack/{feed}/packages");
        var text = await list.Content.ReadAsStringAsync();
        Assert.True(list.IsSuccessStatusCode, text);
        return [.. JsonDocument.Parse(text).RootElement.EnumerateArray().Select(p => p.GetProperty("name").GetString()!).Order()];
    }

    /// <summary>
    /// Runs the service's feed replication for one replication, as "Run Replication Now" asks the
    /// service to, until the target feed holds the expected items (or a minute has passed).
    /// </summary>
    private static async Task<string[]> ReplicateAsync(int replicationId, Func<Task<string[]>> read, params string[] expected)
    {
        using var stop = new CancellationTokenSource();
        var manager = new TaskRunnerManager(new ExecutionDispatcherRunner(), new FeedReplicationRunner());
        var running = manager.RunAsync(stop.Token);
        try
        {
            var names = Array.Empty<string>();
            for (var i = 0; i < 60 && !names.SequenceEqual(expected); i++)
            {
                if (i % 10 == 0)
                    manager.RunNow("Feed Replication", replicationId);
                await Task.Delay(1000);
                names = await read();
            }
            return names;
        }
        finally
        {
            stop.Cancel();
            await running;
        }
    }

    private static Task<string[]> ReplicateAsync(HttpClient http, int replicationId, string target, params string[] expected) => ReplicateAsync(replicationId, () => PackageNamesAsync(http, target), expected);

    // Feed replication

    [Fact]
    public async Task FeedReplicationCopiesPackagesAndDeletes()
    {
        var (source, sourceId, target, targetId, outgoingId) = CreateReplication("sync-" + Guid.NewGuid().ToString("N"));
        using var http = this.Client();
        await UploadAsync(http, source, "anvil", "1.0.0");
        await UploadAsync(http, source, "bellows", "2.0.0");

        Assert.Equal(["anvil", "bellows"], await ReplicateAsync(http, outgoingId, target, "anvil", "bellows"));

        var delete = await http.PostAsync($"upack/{source}/delete/bellows/2.0.0", null);
        Assert.True(delete.IsSuccessStatusCode, await delete.Content.ReadAsStringAsync());
        Assert.Equal(["anvil"], await ReplicateAsync(http, outgoingId, target, "anvil"));

        // The runner stamped its last run and ran it as an execution that succeeded, which the
        // overview links; the incoming side recorded the client's connection.
        Assert.NotNull(DB.FeedReplications_GetReplication(outgoingId).LastRun_Date);
        var execution = DB.Executions_GetExecutions(1, FeedReplication_Id: outgoingId, ThisFeed_Id: targetId).First();
        Assert.Equal("S", execution.ExecutionStatus_Code);
        Assert.Contains(DB.ReplicationClients_GetClients(), c => c.Feed_Id == sourceId && c.Error_Indicator == false);
        var overview = await (await app.SignInAsync()).GetAsync("replication");
        var page = await overview.Content.ReadAsStringAsync();
        Assert.True(overview.StatusCode == HttpStatusCode.OK, page);
        Assert.Contains($"/executions/execution-details?ExecutionId={execution.Execution_Id}", page);
        Assert.Contains(source, page);
    }

    [Fact]
    public async Task FeedReplicationRefusesAWrongToken()
    {
        var (source, _, _, _, _) = CreateReplication("sync-" + Guid.NewGuid().ToString("N"));
        using var http = app.CreateClient();

        var request = new HttpRequestMessage(HttpMethod.Get, $"api/feed-replication-v3/list?feedName={source}");
        request.Headers.Add("X-ProGet-SyncToken", "not-the-token");
        var answer = await http.SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
    }

    [Fact]
    public async Task ContentFilterKeepsExcludedPackagesOut()
    {
        var (source, _, target, _, outgoingId) = CreateReplication("sync-" + Guid.NewGuid().ToString("N"), contentFilter: "bell*");
        using var http = this.Client();
        await UploadAsync(http, source, "anvil", "1.0.0");
        await UploadAsync(http, source, "bellows", "2.0.0");

        // The run goes on until the excluded package would have come too.
        Assert.Equal(["anvil"], await ReplicateAsync(http, outgoingId, target, "anvil", "bellows"));
    }

    private async Task<HttpClient> RegistryClientAsync(string repository)
    {
        using var http = this.Client();
        var token = JsonDocument.Parse(await http.GetStringAsync("v2/_auth?service=127.0.0.1&scope=" + Uri.EscapeDataString($"repository:{repository}:pull,push"))).RootElement.GetProperty("token").GetString();
        var registry = app.CreateClient();
        registry.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return registry;
    }

    [Fact]
    public async Task DockerFeedReplicationCopiesImagesAndTags()
    {
        var (source, _, target, _, outgoingId) = CreateReplication("sync-" + Guid.NewGuid().ToString("N"), "Docker");
        using (var push = await this.RegistryClientAsync(source + "/web"))
        {
            byte[] layer = Encoding.UTF8.GetBytes("layer"), config = Encoding.UTF8.GetBytes("""{"architecture":"amd64","os":"linux","rootfs":{"type":"layers","diff_ids":[]}}""");
            string Digest(byte[] data) => "sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));
            foreach (var blob in new[] { layer, config })
            {
                var start = await push.PostAsync($"v2/{source}/web/blobs/uploads/", new ByteArrayContent([]));
                var put = await push.PutAsync(start.Headers.Location + "?digest=" + Uri.EscapeDataString(Digest(blob)), new ByteArrayContent(blob));
                Assert.True(put.StatusCode == HttpStatusCode.Created, await put.Content.ReadAsStringAsync());
            }
            var manifest = new ByteArrayContent(Encoding.UTF8.GetBytes($$"""{"schemaVersion":2,"mediaType":"application/vnd.docker.distribution.manifest.v2+json","config":{"mediaType":"application/vnd.docker.container.image.v1+json","size":{{config.Length}},"digest":"{{Digest(config)}}"},"layers":[{"mediaType":"application/vnd.docker.image.rootfs.diff.tar.gzip","size":{{layer.Length}},"digest":"{{Digest(layer)}}"}]}"""));
            manifest.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.docker.distribution.manifest.v2+json");
            var tagged = await push.PutAsync($"v2/{source}/web/manifests/1.0", manifest);
            Assert.True(tagged.StatusCode == HttpStatusCode.Created, await tagged.Content.ReadAsStringAsync());
        }

        using var pull = await this.RegistryClientAsync(target + "/web");
        async Task<string[]> Tags()
        {
            var list = await pull.GetAsync($"v2/{target}/web/tags/list");
            return list.IsSuccessStatusCode ? [.. JsonDocument.Parse(await list.Content.ReadAsStringAsync()).RootElement.GetProperty("tags").EnumerateArray().Select(t => t.GetString()!)] : [];
        }
        Assert.Equal(["1.0"], await ReplicateAsync(outgoingId, Tags, "1.0"));
        Assert.Equal(HttpStatusCode.OK, (await pull.GetAsync($"v2/{target}/web/blobs/sha256:{Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("layer")))}")).StatusCode);
    }

    [Fact]
    public async Task AssetFeedReplicationCopiesFiles()
    {
        var (source, _, target, _, outgoingId) = CreateReplication("sync-" + Guid.NewGuid().ToString("N"), "Asset");
        using var http = this.Client();
        var put = await http.PutAsync($"endpoints/{source}/content/docs/readme.txt", new ByteArrayContent(Encoding.UTF8.GetBytes("asset text")));
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());

        async Task<string[]> Files()
        {
            var get = await http.GetAsync($"endpoints/{target}/content/docs/readme.txt");
            return get.IsSuccessStatusCode ? [await get.Content.ReadAsStringAsync()] : [];
        }
        Assert.Equal(["asset text"], await ReplicateAsync(outgoingId, Files, "asset text"));
    }

    // Replication pages

    /// <summary>
    /// The id the page gave a control: a select offering the value, or a link with the text.
    /// </summary>
    private static string SelectOffering(string html, string value) => Regex.Match(html, $@"<select id=""(\w+)""(?:(?!</select>).)*value=""{value}""", RegexOptions.Singleline).Groups[1].Value;
    private static string LinkWithText(string html, string text) => Regex.Match(html, $@"<a id=""(\w+)""[^>]*>\s*{Regex.Escape(text)}").Groups[1].Value;

    private static string FieldLabelled(string html, string label) => Regex.Match(html, $@"{Regex.Escape(label)}</label>.*?<(?:input|select) id=""(\w+)""", RegexOptions.Singleline).Groups[1].Value;

    /// <summary>
    /// The form a browser posts when the link is clicked: every text box (with its value) and
    /// checked box of the page, with the given fields set.
    /// </summary>
    private static FormUrlEncodedContent BrowserForm(string html, string linkText, params (string Name, string Value)[] fields)
    {
        static string Attribute(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $@"\b{name}=""([^""]*)""").Groups[1].Value);
        var inputs = Regex.Matches(html, @"<input\b[^>]*>").Select(m => m.Value)
            .Where(tag => Attribute(tag, "type") == "text" || tag.Contains("checked=\"checked\""))
            .Select(tag => (Attribute(tag, "name"), Attribute(tag, "type") == "text" ? Attribute(tag, "value") : "true"))
            .Where(i => !fields.Any(f => f.Name == i.Item1));
        return LicensedWebApplication.PageForm(LinkWithText(html, linkText), "click", [.. inputs, .. fields]);
    }

    [Fact]
    public async Task WizardAddsAnIncomingReplication()
    {
        var (feed, feedId) = CreateFeed("rwiz");
        var http = await app.SignInAsync();

        var html = await http.GetStringAsync("replication/configure/edit");
        var step = await http.PostAsync("replication/configure/edit", BrowserForm(html, "Communication Mode", (SelectOffering(html, feed), feed)));
        Assert.True(step.StatusCode == HttpStatusCode.Found, await step.Content.ReadAsStringAsync());

        var url = step.Headers.Location!.ToString();
        html = await http.GetStringAsync(url);
        step = await http.PostAsync(url, BrowserForm(html, "Replication Mode",
            (SelectOffering(html, "incoming"), "incoming"), (SelectOffering(html, "token"), "token"), ("txtSyncToken", "wizard-token")));
        Assert.True(step.StatusCode == HttpStatusCode.Found, await step.Content.ReadAsStringAsync());

        url = step.Headers.Location!.ToString();
        html = await http.GetStringAsync(url);
        step = await http.PostAsync(url, BrowserForm(html, "Summary", (SelectOffering(html, "PushContent"), "PushContent")));
        Assert.True(step.StatusCode == HttpStatusCode.Found, await step.Content.ReadAsStringAsync());

        url = step.Headers.Location!.ToString();
        html = await http.GetStringAsync(url);
        step = await http.PostAsync(url, BrowserForm(html, "Add New Replication"));
        Assert.True(step.StatusCode is HttpStatusCode.OK or HttpStatusCode.Found, await step.Content.ReadAsStringAsync());
        // the summary reopened from the browser's history: its Cancel leaves the added replication
        Assert.False((await http.PostAsync(url, BrowserForm(html, "Cancel"))).IsSuccessStatusCode);

        var saved = Assert.Single(DB.FeedReplications_GetReplications(), r => r.Configuration.FeedIds?.Contains(feedId) == true);
        Assert.Equal(YNIndicator.No, saved.Draft_Indicator);
        Assert.Equal(ReplicationDirection.Incoming, saved.Configuration.Direction);
        Assert.Equal("wizard-token", saved.Configuration.SyncToken);
        Assert.Equal(ReplicationMode.PushContent, saved.Configuration.GetMode());
        Assert.Contains(feed, await http.GetStringAsync("replication"));
    }

    // Edge nodes

    [Fact]
    public async Task ManualEdgeNodeRecordIsListed()
    {
        var (feed, feedId) = CreateFeed("redge");
        var http = await app.SignInAsync();
        var name = "edge-" + feed;

        var html = await http.GetStringAsync("administration/edge-nodes/add/manual");
        var add = await http.PostAsync("administration/edge-nodes/add/manual", BrowserForm(html, "Add Manual Record",
            (SelectOffering(html, feedId.ToString()), feedId.ToString()), (FieldLabelled(html, "Instance name:"), name),
            (FieldLabelled(html, "Incoming IP Address:"), "10.1.2.3"), (FieldLabelled(html, "Instance category:"), "east"),
            (Regex.Match(html, @"id=""(\w+)"" type=""checkbox""[^>]*/><label for=""\w+"">Incoming instance is an Edge Node").Groups[1].Value, "true")));
        Assert.True(add.IsSuccessStatusCode || add.StatusCode == HttpStatusCode.Found, await add.Content.ReadAsStringAsync());

        var client = Assert.Single(DB.ReplicationClients_GetClients(), c => c.Feed_Id == feedId);
        Assert.Equal((name, "10.1.2.3", "east", true), (client.Client_Name, client.IPAddress_Text, client.InstanceCategory_Name, (bool)client.EdgeNode_Indicator));
        Assert.Contains(name, await http.GetStringAsync("replication/edge-nodes"));
    }

    /// <summary>
    /// This server as its own edge node (tests only: the edge-node licence state is seeded): its
    /// replication registers it with the hub's incoming feed, and its publish task sends the
    /// downloads of its copy to the hub, which shows them on the package's metadata page.
    /// </summary>
    [Fact]
    public async Task EdgeNodePublishesDownloadsToTheHub()
    {
        var (source, sourceId, target, _, outgoingId) = CreateReplication("sync-" + Guid.NewGuid().ToString("N"));
        var edgeName = "edge-" + target;
        ProGetConfig.Licensing.EdgeNode = true;
        ProGetConfig.Licensing.EdgeNodeName = edgeName;
        try
        {
            using var http = this.Client();
            await UploadAsync(http, source, "anvil", "1.0.0");
            Assert.Equal(["anvil"], await ReplicateAsync(http, outgoingId, target, "anvil"));
            Assert.Contains(DB.ReplicationClients_GetClients(), c => c.Feed_Id == sourceId && c.Client_Name == edgeName && c.EdgeNode_Indicator == true);
            Assert.True((await http.GetAsync($"upack/{target}/download/anvil/1.0.0")).IsSuccessStatusCode);

            using var stop = new CancellationTokenSource();
            var manager = new TaskRunnerManager(new PublishEdgeNodeDataTaskRunner());
            var running = manager.RunAsync(stop.Token);
            var published = Array.Empty<Privobex.ProGet.Data.Tables.EdgeNodePackageVersionStats_Extended>();
            for (var i = 0; i < 30 && published.Length == 0; i++)
            {
                // the download is recorded in the background before it can be published
                if (i % 5 == 0)
                    manager.RunNow("Publish Edge Node Data", null);
                await Task.Delay(1000);
                published = [.. DB.ReplicationClients_GetEdgeNodePackageData(sourceId, "upack", null, "anvil", "1.0.0")];
            }
            stop.Cancel();
            await running;

            var stats = Assert.Single(published);
            Assert.Equal((edgeName, 1L), (stats.Client_Name, stats.Download_Count));
            var page = await (await app.SignInAsync()).GetStringAsync($"feeds/{source}/anvil/1.0.0/metadata");
            Assert.Matches($"Edge Node Downloads.*{edgeName}", page.ReplaceLineEndings(""));
        }
        finally
        {
            ProGetConfig.Licensing.EdgeNode = false;
            ProGetConfig.Licensing.EdgeNodeName = null;
        }
    }

    // System replication

    [Fact]
    public async Task SystemReplicationIsRefusedWhereNotConfiguredIncoming()
    {
        using var http = app.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Get, "api/system-replication/vulnerability/list");
        request.Headers.Add("X-ApiKey", "Admin:Admin");
        request.Headers.Add("X-ProGet-Version", typeof(ProGetConfig).Assembly.GetName().Version!.ToString());
        var answer = await http.SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
        Assert.Contains("System replication is not configured in this instance.", await answer.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Vulnerability assessments replicated from this server's own URL, the server configured
    /// incoming or not (null: no system replication).
    /// </summary>
    private void SetSystemReplication(bool? incoming)
    {
        ProGetConfig.Replication.IncomingReplication = incoming;
        ProGetConfig.Replication.VulnAssessmentReplicationEnabled = incoming != null;
        ProGetConfig.Replication.RemoteUrl = incoming == null ? null : app.BaseAddress.ToString();
        ProGetConfig.Replication.ApiKey = incoming == null ? null : "Admin:Admin";
        ProGetConfig.Replication.LastSyncStatus = null;
    }

    /// <summary>
    /// Both ends are this server: what a pushing server sends for an assessment type is stored,
    /// the state list a pulling server's replicator reads then matches its own, so it finds
    /// nothing to copy, and a type the pushing server no longer has is deleted.
    /// </summary>
    [Fact]
    public async Task SystemReplicationImportsAndListsAssessmentTypes()
    {
        this.SetSystemReplication(true);
        try
        {
            using var http = app.CreateClient();
            http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
            http.DefaultRequestHeaders.Add("X-ProGet-Version", typeof(ProGetConfig).Assembly.GetName().Version!.ToString());
            var name = "rtype-" + Guid.NewGuid().ToString("N")[..8];
            var type = new WebApplication.SimpleHandlers.SystemSync.AssessmentTypeMetadata { Name = name, SeverityCode = "W", ExpirationDays = 30, AutoAssessRange = "7.0-10.0" };
            var put = await http.PutAsync("api/system-replication/vulnerability/type", System.Net.Http.Json.JsonContent.Create(type, WebApplication.SimpleHandlers.SystemSync.SystemSyncJsonContext.Default.AssessmentTypeMetadata));
            Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());

            var stored = Assert.Single(DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(true), t => t.AssessmentType_Name == name);
            Assert.Equal(("W", (int?)30, "7.0-10.0", true), (stored.Severity_Code, stored.Expiration_Days, stored.AutoAssess_CVSS_Range, (bool)stored.Active_Indicator));
            Assert.Contains(name, await http.GetStringAsync("api/system-replication/vulnerability/list"));
            Assert.False(await new Service.Replication.SystemReplicator().GetSyncStateAsync(default));

            var delete = await http.DeleteAsync("api/system-replication/vulnerability/type?name=" + name);
            Assert.True(delete.IsSuccessStatusCode, await delete.Content.ReadAsStringAsync());
            Assert.DoesNotContain(DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(true), t => t.AssessmentType_Name == name);
        }
        finally
        {
            this.SetSystemReplication(null);
        }
    }

    // Health

    [Fact]
    public async Task HealthReportsEachReplicationsState()
    {
        var (source, _, target, _, outgoingId) = CreateReplication("sync-" + Guid.NewGuid().ToString("N"));
        using var http = this.Client();
        await UploadAsync(http, source, "anvil", "1.0.0");
        Assert.Equal(["anvil"], await ReplicateAsync(http, outgoingId, target, "anvil"));

        // the report is cached for a minute
        ((LazyCached<WebApplication.SimpleHandlers.Api.ReplicationHealthHandler.ReplicationHealth>)typeof(WebApplication.SimpleHandlers.Api.ReplicationHealthHandler).GetField("replicationStatus", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!).Invalidate();
        using var anonymous = app.CreateClient();
        var text = await (await anonymous.GetAsync("health/replication?dbcache=false")).Content.ReadAsStringAsync();
        var status = JsonDocument.Parse(text).RootElement.GetProperty("replicationStatus");

        var outgoing = status.GetProperty("outgoing").EnumerateArray().SelectMany(r => r.GetProperty("feeds").EnumerateArray()).Single(f => f.GetProperty("feed").GetString() == target);
        Assert.Equal((source, app.BaseAddress.ToString(), "Success"), (outgoing.GetProperty("destinationFeed").GetString(), outgoing.GetProperty("destinationUrl").GetString(), outgoing.GetProperty("status").GetString()));
        Assert.Contains(status.GetProperty("incoming").EnumerateArray(), r => r.GetProperty("mode").GetString() == "PushContent" && r.GetProperty("feeds").EnumerateArray().Any(f => f.GetProperty("feed").GetString() == source));

        // the incoming feed's one client (this server) is listed, here and in /health/json
        static JsonElement Incoming(JsonElement s, string feed) => s.GetProperty("incoming").EnumerateArray().SelectMany(r => r.GetProperty("feeds").EnumerateArray()).Single(f => f.GetProperty("feed").GetString() == feed);
        Assert.Equal(1, Incoming(status, source).GetProperty("clients").GetArrayLength());
        var jsonCache = typeof(WebApplication.SimpleHandlers.Api.HealthHandler).GetField("replicationStatus", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        jsonCache.GetType().GetMethod("Invalidate")!.Invoke(jsonCache, null);
        var json = JsonDocument.Parse(await (await anonymous.GetAsync("health/json")).Content.ReadAsStringAsync()).RootElement.GetProperty("replicationStatus");
        Assert.Equal(1, Incoming(json, source).GetProperty("clients").GetArrayLength());
    }

    /// <summary>
    /// This server replicates its system settings from itself, which (not configured incoming)
    /// refuses: the runner keeps the remote's error as the last status, and the health report
    /// fails with it.
    /// </summary>
    [Fact]
    public async Task HealthReportsASystemReplicationError()
    {
        this.SetSystemReplication(false);
        try
        {
            using var stop = new CancellationTokenSource();
            var manager = new TaskRunnerManager(new SystemReplicationRunner());
            var running = manager.RunAsync(stop.Token);
            manager.RunNow("System Replication");
            for (var i = 0; i < 30 && ProGetConfig.Replication.LastSyncStatus?.StartsWith("Error") != true; i++)
                await Task.Delay(1000);
            stop.Cancel();
            await running;

            using var anonymous = app.CreateClient();
            var health = await anonymous.GetAsync("health/replication");
            var status = JsonDocument.Parse(await health.Content.ReadAsStringAsync()).RootElement.GetProperty("systemReplicationStatus").GetProperty("status").GetString();
            Assert.Equal((HttpStatusCode.InternalServerError, "Error: System replication is not configured in this instance."), (health.StatusCode, status));
        }
        finally
        {
            this.SetSystemReplication(null);
        }
    }
}
