using System.Net;
using System.Text.RegularExpressions;
using Npgsql;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Diagnostics;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.Service;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The administration pages, signed in as Admin behind the licence: overview and software
/// information, advanced settings, the diagnostic center, the event log, and the other settings,
/// storage, database, cluster, extensions and reference pages.
/// </summary>
[Collection("shared configuration")]
public sealed class AdministrationTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    [Fact]
    public async Task InfoPageDescribesTheDatabase()
    {
        var http = await app.SignInAsync();
        var info = WebUtility.HtmlDecode(await ServiceTests.GetPageAsync(http, "administration/info"));

        Assert.Contains($"Database Name: {new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString).Database}", info);
        Assert.Contains("SQL Server Version: PostgreSQL 15", info);
        // The test role made the database, so it owns it.
        Assert.Contains("db_owner: True", info);
    }

    [Fact]
    public async Task AdvancedSettingChangedIsReadBackByProGetConfig()
    {
        var http = await app.SignInAsync();
        var request = new HttpRequestMessage(HttpMethod.Post, "administration/advanced-settings?__AhAjax=" + Uri.EscapeDataString("Privobex.ProGet.WebApplication.Pages.Administration.AdvancedSettingsPage, proget::ChangeSetting"))
        {
            Content = new FormUrlEncodedContent([new("name", "retention.keeplogmessagecount"), new("newValue", "1234")]),
        };
        // The page's own script calls it from the same site.
        request.Headers.Add("Origin", app.BaseAddress.GetLeftPart(UriPartial.Authority));
        var response = await http.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());

        ProGetConfig.InvalidateCache();
        Assert.Equal(1234, ProGetConfig.Retention.KeepLogMessageCount);

        // A cleared field sends no value: a nullable setting then holds nothing, not 0.
        ProGetConfig.Web.CustomLanguageId = 7;
        var clear = new HttpRequestMessage(HttpMethod.Post, request.RequestUri) { Content = new FormUrlEncodedContent([new("name", "web.customlanguageid")]) };
        clear.Headers.Add("Origin", app.BaseAddress.GetLeftPart(UriPartial.Authority));
        response = await http.SendAsync(clear);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        ProGetConfig.InvalidateCache();
        Assert.Null(ProGetConfig.Web.CustomLanguageId);
    }

    [Fact]
    public async Task StatusAndSettingsPagesRenderTheirTemplateAndData()
    {
        var http = await app.SignInAsync();
        var status = await ServiceTests.GetPageAsync(http, "administration/service-status");
        Assert.Contains("data-bind=\"foreach: executers\"", status);
        Assert.Matches(@"BmServiceMonitorPage\({""Item1"":""[^""]*GetServiceStatus\?sessionId=[0-9a-f-]{36}""", status);

        var settings = await ServiceTests.GetPageAsync(http, "administration/advanced-settings");
        Assert.Contains("data-bind=\"foreach: items\"", settings);
        Assert.Contains("\"Name\":\"Retention.KeepLogMessageCount\"", settings);
    }

    [Fact]
    public async Task ExecutionDetailsPageOpensFromTheExecutionsListWithTheLog()
    {
        var http = await app.SignInAsync();
        var id = await DeleteFeedExecutionAsync(http);
        await ConnectorsTests.RunExecutionAsync(id);
        // A warning in a scope under the root, whose entries are then shown once.
        var root = (await DB.Context.Default.Executions_GetExecutionLogScopesAsync(id)).Where(s => s.Parent_Scope_Sequence == null).Min(s => s.Scope_Sequence);
        var child = await DB.Executions_CreateLogScopeAsync(id, "child"u8.ToArray(), root, DateTime.UtcNow);
        await DB.Executions_AddLogEntryAsync(id, child, (int)MessageLevel.Warning, "look here"u8.ToArray(), DateTime.UtcNow);

        Assert.Contains("/executions/execution-details?ExecutionId=" + id, await ServiceTests.GetPageAsync(http, "executions"));
        var details = await ServiceTests.GetPageAsync(http, "executions/execution-details?ExecutionId=" + id);
        Assert.Contains("data-bind=\"text: execution.status\"", details);
        Assert.Contains("\"status\":\"Normal\"", details);
        Assert.Contains("\"text\":\"Deleting feed ", details);
        Assert.Single(Regex.Matches(details, "\"text\":\"Deleting feed "));
    }

    [Fact]
    public async Task CancelLinkOfTheExecutionInProgressPageCancelsIt()
    {
        var http = await app.SignInAsync();
        var id = await DeleteFeedExecutionAsync(http);
        var progress = await ServiceTests.GetPageAsync(http, "executions/execution-in-progress?ExecutionId=" + id);

        var cancel = await http.GetAsync(Regex.Match(progress, "\"CancelUrl\":\"([^\"]+)\"").Groups[1].Value);
        Assert.EndsWith("/executions/execution-in-progress?ExecutionId=" + id, cancel.Headers.Location?.OriginalString ?? await cancel.Content.ReadAsStringAsync());
        Assert.NotNull((await DB.Executions_GetExecutionAsync(id)).CanceledOn_Date);
    }

    [Fact]
    public async Task EmptyRequiredNamesAreRefusedWithTheFieldsMessage()
    {
        var http = await app.SignInAsync();
        var feeds = (await DB.Feeds_GetFeedsAsync()).Count;
        var feed = await FeedsTests.GetFormAsync(http, "feed/new/create?Type=Universal&Usage=PrivateOnly");
        var refused = await (await feed.PostAsync(http, feed.Buttons.Keys.First(), (feed.IdAfter("<input"), ""))).Content.ReadAsStringAsync();
        Assert.Contains("<span class=\"validation-message\">A value is required.</span>", refused);
        Assert.Equal(feeds, (await DB.Feeds_GetFeedsAsync()).Count);

        var credential = await FeedsTests.GetFormAsync(http, "administration/credentials/edit");
        refused = await (await credential.PostAsync(http, "Save Credential", (credential.IdAfter("Credential name:"), ""))).Content.ReadAsStringAsync();
        Assert.Contains("Credential names must be at least 1 character in length.", refused);
        Assert.DoesNotContain(DB.Credentials_GetCredentials(), c => string.IsNullOrEmpty(c.Credential_Name));
    }

    [Fact]
    public async Task EditedAssessmentTypeKeepsTheDefaultExpiryNotRetyped()
    {
        var http = await app.SignInAsync();
        var name = "expiring-" + Guid.NewGuid().ToString("N")[..8];
        var id = DB.PgvdAssessmentTypes_CreateOrUpdateAssessmentType(name, 30, "M", null, null, YNIndicator.Yes, null, null)!.Value;
        try
        {
            var edit = await FeedsTests.GetFormAsync(http, "administration/assessment-types/edit?AssessmentTypeId=" + id);
            Assert.True((await edit.PostAsync(http, "Save", (edit.IdAfter("Description:"), "described"))).IsSuccessStatusCode);
            var saved = DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(YNIndicator.Yes).Single(t => t.AssessmentType_Id == id);
            Assert.Equal(("described", (int?)30), (saved.Description_Text, saved.Expiration_Days));
        }
        finally
        {
            DB.PgvdAssessmentTypes_DeleteAssessmentType(id);
        }
    }

    private static async Task<int> DeleteFeedExecutionAsync(HttpClient http)
    {
        var url = "administration/feeds/delete-feed?FeedId=" + LicensedWebApplication.CreateFeed().Id;
        var closed = await http.PostAsync(url, LicensedWebApplication.PageForm(ServiceTests.ButtonId(await ServiceTests.GetPageAsync(http, url), "Yes, Delete Feed"), "click"));
        return int.Parse(Regex.Match(await closed.Content.ReadAsStringAsync(), @"ExecutionId=(\d+)").Groups[1].Value);
    }

    [Fact]
    public async Task DiagnosticCenterListsALoggedError()
    {
        var http = await app.SignInAsync();
        // `proget run` adds this messenger; an error logged anywhere then reaches the database.
        Logger.TryAddMessenger<DatabaseErrorMessenger>();
        Logger.Log(MessageLevel.Error, "Disk full while writing a package", "Feed Storage", "details of the failure");

        var message = Assert.Single(await DB.LogMessages_GetMessagesAsync(ErrorType: "Feed Storage"));
        Assert.Equal((int)MessageLevel.Error, message.Message_Level);

        Assert.Equal("/administration/logs", (await http.GetAsync("administration/error-log")).Headers.Location?.OriginalString);
        Assert.Contains("/administration/error-log/entry?MessageId=" + message.LogMessage_Id, await ServiceTests.GetPageAsync(http, "administration/logs?Category=Feed+Storage"));
        var entry = await ServiceTests.GetPageAsync(http, "administration/error-log/entry?MessageId=" + message.LogMessage_Id);
        Assert.Contains("Disk full while writing a package", entry);
        Assert.Contains("details of the failure", entry);
    }

    [Fact]
    public async Task EventLogListsAnEventAndItsDetails()
    {
        var http = await app.SignInAsync();
        int id;
        await using (var connection = new NpgsqlConnection(SharedConfig.PostgresConnectionString))
        {
            await connection.OpenAsync();
            await using var insert = new NpgsqlCommand("""
                INSERT INTO "EventTypes" ("Event_Code", "Event_Description") VALUES ('TSTEVT', 'Test Event') ON CONFLICT DO NOTHING;
                INSERT INTO "EventOccurrences" ("Details_Xml", "Event_Code", "Occurrence_Date", "User_Name") VALUES ('<Details />', 'TSTEVT', now(), 'event-user') RETURNING "EventOccurrence_Id";
                """, connection);
            id = (int)(await insert.ExecuteScalarAsync())!;
        }

        var list = await ServiceTests.GetPageAsync(http, "administration/event-log");
        Assert.Contains("event-user", list);
        Assert.Contains("/administration/event-log/event?EventOccurrenceId=" + id, list);
        Assert.Contains("Test Event", await ServiceTests.GetPageAsync(http, "administration/event-log/event?EventOccurrenceId=" + id));
    }

    [Fact]
    public async Task SettingsStorageDatabaseClusterAndReferencePagesOpen()
    {
        var http = await app.SignInAsync();
        foreach (var url in new[] { "administration", "administration/storage", "administration/storage/config-quota", "administration/storage/feed-root-path", "administration/storage/feed-type-paths", "administration/database", "administration/database/tables", "administration/database/logging", "administration/cluster", "administration/cluster/configure", "administration/extensions", "administration/smtp", "administration/updates", "administration/whitelabel", "administration/log-collection", "administration/announcement-banner", "administration/proxy-configuration", "administration/web-server/http-settings", "reference/api", "reference/function" })
            await ServiceTests.GetPageAsync(http, url);
    }

    [Fact]
    public async Task ProxyTestOfAUrlWithoutSchemeSaysItFailed()
    {
        var http = await app.SignInAsync();
        var page = await ServiceTests.GetPageAsync(http, "administration/proxy-configuration");
        var tested = await http.PostAsync("administration/proxy-configuration", LicensedWebApplication.PageForm(ServiceTests.ButtonId(page, "Test"), "click",
            (ServiceTests.IdAfter(page, "Proxy usage:"), "0"), (ServiceTests.IdAfter(page, "Test configuration:"), "proxy-check.example")));
        Assert.Equal(HttpStatusCode.OK, tested.StatusCode);
        Assert.Contains("Test failed: ", await tested.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ClusterPagesTurnOnHighAvailabilityAndTheNodesExchangeMessagesThroughTheDatabase()
    {
        // High availability is an enterprise feature: tests only, an enterprise licence status.
        ReplicationTests.SetEnterpriseLicence();
        try
        {
            var http = await app.SignInAsync();
            var configure = await ServiceTests.GetPageAsync(http, "administration/cluster/configure");
            var ha = Regex.Match(configure, "<input[^>]*name=\"([^\"]+)\"[^>]*>\\s*<label[^>]*>Enable High-Availability").Groups[1].Value;
            Assert.Contains("location", await (await http.PostAsync("administration/cluster/configure", LicensedWebApplication.PageForm(ServiceTests.ButtonId(configure, "Save Configuration"), "click", (ha, "on")))).Content.ReadAsStringAsync());
            Assert.True(ProGetConfig.Service.HighAvailabilityMode);

            var failover = await ServiceTests.GetPageAsync(http, "administration/cluster/configure-failover");
            await http.PostAsync("administration/cluster/configure-failover", LicensedWebApplication.PageForm(ServiceTests.ButtonId(failover, "Save Configuration"), "click",
                (ServiceTests.IdAfter(failover, "Heartbeat (seconds):"), "45"), (ServiceTests.IdAfter(failover, "Stale timer (minutes):"), "")));
            // An empty entry is the default.
            Assert.Equal((45, 5), (ProGetConfig.Service.FailoverHeartbeat, ProGetConfig.Service.FailoverStaleTimer));

            var add = await ServiceTests.GetPageAsync(http, "administration/cluster/add-node");
            await http.PostAsync("administration/cluster/add-node", LicensedWebApplication.PageForm(ServiceTests.ButtonId(add, "Register Node"), "click",
                (ServiceTests.IdAfter(add, "Server name:"), "FAKESV1"), (ServiceTests.IdAfter(add, "Node type:"), "W")));
            Assert.Single(await DB.ClusterNodes_GetNodesAsync("W"), n => n.Node_Name == "FAKESV1");
            Assert.Contains("FAKESV1", await ServiceTests.GetPageAsync(http, "administration/cluster"));

            // In high availability the service listens on the database queue of its node; a web
            // node asks it for its task runners' status there, as the web messenger does.
            object? status = null;
            await ServiceTests.RunServiceAsync(async () =>
            {
                if ((await DB.ClusterNodes_GetNodesAsync("S")).Count == 0)
                    return false;
                using var web = new DatabaseMessageQueue((await ClusterManagement.ClusterNodeConfiguration.GetOrUpdateWebId(true)).GetValueOrDefault(), _ => Task.FromResult<object?>(null));
                web.StartListening();
                status = await web.SendMessageWithResponseAsync(new GetExecuterStatusMessage());
                return true;
            });
            Assert.Contains(Assert.IsType<TaskRunnerStatus[]>(status), r => r.TaskRunnerName == "Execution Dispatch");
            // Each message taken once.
            Assert.Equal(0, await ServiceTests.CountAsync("SELECT count(*) FROM \"NodeMessages\" WHERE NOT \"Processed_Indicator\""));
        }
        finally
        {
            ProGetConfig.Service.HighAvailabilityMode = false;
            LicensedWebApplication.SetValidLicence();
            ReplicationTests.InvalidateCachedKey();
        }
    }

    [Fact]
    public async Task UploadedExtensionGoesToTheExtensionsFolderAndAFailedInstallSaysWhy()
    {
        var http = await app.SignInAsync();
        // Install from an uploaded package: the file goes into the extensions folder (which an
        // installation provides).
        Directory.CreateDirectory(ProGetConfig.Extensions.ExtensionsPath!);
        var upload = await ServiceTests.GetPageAsync(http, "administration/security/extensions/upload");
        var form = new MultipartFormDataContent { { new StringContent(ServiceTests.ButtonId(upload, "Upload")), "__AhEventTarget" }, { new StringContent("click"), "__AhEventName" } };
        form.Add(new ByteArrayContent("PK extension"u8.ToArray()), ServiceTests.IdAfter(upload, "Extension File:"), "Anvil.upack");
        await http.PostAsync("administration/security/extensions/upload", form);
        Assert.Equal("PK extension", File.ReadAllText(Path.Combine(ProGetConfig.Extensions.ExtensionsPath!, "Anvil.upack")));

        // Install from the extensions feed the settings name, here a port nothing listens on: the
        // status page reports the failure, and nothing restarts.
        var feedUrl = ProGetConfig.Extensions.UpdateFeedUrl;
        ProGetConfig.Extensions.UpdateFeedUrl = $"http://127.0.0.1:{LicensedWebApplication.FreePort()}/upack/Extensions/";
        try
        {
            var install = await ServiceTests.GetPageAsync(http, "administration/extensions/install?Extensions=Anvil");
            var started = await http.PostAsync("administration/extensions/install?Extensions=Anvil", LicensedWebApplication.PageForm(ServiceTests.ButtonId(install, "Install"), "click"));
            Assert.Contains("/administration/extensions/install/status", started.Headers.Location?.OriginalString ?? await started.Content.ReadAsStringAsync());
            Assert.Contains("data-bind=\"text: message", await ServiceTests.GetPageAsync(http, "administration/extensions/install/status"));

            var statusUrl = "administration/extensions/install/status?__AhAjax=" + Uri.EscapeDataString("Privobex.ProGet.WebApplication.Pages.Administration.Extensions.InstallExtensionsStatusPage, proget::GetUpdateStatus");
            System.Text.Json.JsonElement status;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            do
            {
                await Task.Delay(200);
                status = System.Text.Json.JsonDocument.Parse(await ServiceTests.GetPageAsync(http, statusUrl)).RootElement;
            }
            while (!status.GetProperty("isDone").GetBoolean() && DateTime.UtcNow < deadline);
            Assert.True(status.GetProperty("status").GetProperty("isError").GetBoolean());
            Assert.StartsWith("Unhandled exception: ", status.GetProperty("message").GetString());
        }
        finally
        {
            ProGetConfig.Extensions.UpdateFeedUrl = feedUrl;
        }
    }
}
