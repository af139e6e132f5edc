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

    private static (string Name, int Id) CreateFeed(string prefix)
    {
        var name = prefix + Guid.NewGuid().ToString("N")[..8];
        var id = Feed.CreateNewFeed(name, "Universal", new FeedConfig());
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
    private (string Source, int SourceId, string Target, int TargetId, int OutgoingId) CreateReplication(string token)
    {
        var (source, sourceId) = CreateFeed("rsrc");
        var (target, targetId) = CreateFeed("rdst");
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
            UseNewPackageReplication = true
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
    /// service to, until the target feed holds the expected packages (or a minute has passed).
    /// </summary>
    private static async Task<string[]> ReplicateAsync(HttpClient http, int replicationId, string target, params string[] expected)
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
                names = await PackageNamesAsync(http, target);
            }
            return names;
        }
        finally
        {
            stop.Cancel();
            await running;
        }
    }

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
}
