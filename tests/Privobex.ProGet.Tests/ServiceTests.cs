using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.Service;
using Privobex.ProGet.WebApplication;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The background service as `proget run` runs it beside the web application: its task runners,
/// the scheduled jobs and the executions they leave, and the notifiers.
/// </summary>
[Collection("shared configuration")]
public sealed class ServiceTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // --- Task runners: started in the service, run now as the service status page asks ---

    [Fact]
    public async Task HeartbeatRunnerRecordsTheServiceNodeAndTheStatusPollShowsItsRun()
    {
        var http = await app.SignInAsync();
        JsonElement status = default;
        await RunServiceAsync(async () =>
        {
            // What the status page polls: the service's state and its runners.
            status = JsonDocument.Parse(await GetPageAsync(http, "administration/service-status?__AhAjax=" + Uri.EscapeDataString(typeof(WebApplication.Pages.Administration.ServiceMonitorPage).FullName + ", proget::GetServiceStatus") + "&sessionId=" + Guid.NewGuid())).RootElement;
            return (await DB.ClusterNodes_GetNodesAsync("S")).Count > 0 && status.GetProperty("executers").EnumerateArray().Any(e => e.GetProperty("name").GetString() == "Service Heartbeat" && e.GetProperty("lastStartTime").GetString() != "never");
        }, "Service Heartbeat");

        var node = Assert.Single(await DB.ClusterNodes_GetNodesAsync("S"));
        Assert.Equal(Environment.MachineName, node.Node_Name);
        Assert.True(DateTime.UtcNow - node.LastUpdated_Date < TimeSpan.FromMinutes(5));
        Assert.Equal("Running", status.GetProperty("processState").GetString());
    }

    [Fact]
    public async Task ScheduledJobDispatchCreatesTheMissingJobs()
    {
        var (_, feedId) = LicensedWebApplication.CreateFeed();
        await RunServiceAsync(async () => (await DB.ScheduledTasks_GetScheduledTasksAsync()).Any(t => t.Feed_Id == feedId), "Scheduled Job Dispatch");

        var tasks = await DB.ScheduledTasks_GetScheduledTasksAsync();
        // One per feed for the feed jobs, one for the instance for the global ones.
        Assert.Single(tasks, t => t.Feed_Id == feedId && t.ScheduledTaskType_Code == "FeedCleanup");
        Assert.Single(tasks, t => t.ScheduledTaskType_Code == "DatabaseBackup");
        // Off until turned on.
        Assert.False(tasks.Single(t => t.ScheduledTaskType_Code == "DatabaseBackup").Active_Indicator);
    }

    [Fact]
    public async Task DropPathMonitorImportsADroppedPackage()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var drop = Directory.CreateTempSubdirectory("drop").FullName;
        await DB.Feeds_SetFeedPropertyAsync(feedId, dropPath: drop);
        await File.WriteAllBytesAsync(Path.Combine(drop, "anvil-1.0.0.upack"), Upack("tools", "anvil", "1.0.0"));

        using var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));
        await RunServiceAsync(async () => !File.Exists(Path.Combine(drop, "anvil-1.0.0.upack")), "Drop Path Monitor");

        var listed = Assert.Single(JsonDocument.Parse(await client.GetStringAsync($"upack/{feed}/packages")).RootElement.EnumerateArray());
        Assert.Equal("anvil", listed.GetProperty("name").GetString());
    }

    [Fact]
    public async Task UpdateCheckerRaisesOneNotificationForANewVersion()
    {
        // The updates address the settings give, on this machine.
        using var listener = new System.Net.HttpListener { Prefixes = { $"http://127.0.0.1:{UpdatesPort}/updates/" } };
        listener.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                lock (requests)
                    requests.Add(context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery);
                var body = Encoding.UTF8.GetBytes("<proget currentVersion=\"99.0.7\" />");
                context.Response.ContentType = "text/xml";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        await RunServiceAsync(() => Task.FromResult(ProGetConfig.Updates.LatestVersion == "99.0.7"), "Update Checker");
        // A second check of the same version raises nothing more.
        await RunServiceAsync(() => Task.FromResult(requests.Count >= 2), "Update Checker");
        listener.Stop();

        Assert.StartsWith("POST /updates?key=", requests[0]);
        Assert.Single(await DB.Notifications_GetNotificationsAsync(100, YNIndicator.Yes), n => n.Subject_Text == "ProGet 2099.7 is available");
    }

    [Fact]
    public async Task NodeMessageCleanupPurgesOldAndProcessedMessages()
    {
        await using (var connection = new NpgsqlConnection(SharedConfig.PostgresConnectionString))
        {
            await connection.OpenAsync();
            await using var insert = new NpgsqlCommand("""
                INSERT INTO "NodeMessages" ("Created_Date", "Message_Bytes", "Processed_Indicator", "ResponseExpected_Indicator", "Source_ClusterNode_Id", "Target_ClusterNode_Id")
                VALUES (now() - interval '1 hour', '\x01', false, false, 1, 2), (now(), '\x02', true, false, 1, 2), (now(), '\x03', false, false, 1, 2)
                """, connection);
            await insert.ExecuteNonQueryAsync();
        }

        await RunServiceAsync(async () => await CountAsync("SELECT count(*) FROM \"NodeMessages\"") == 1, "Node Message Cleanup");
        Assert.Equal(1, await CountAsync("SELECT count(*) FROM \"NodeMessages\" WHERE \"Message_Bytes\" = '\\x03'"));
    }

    [Fact]
    public async Task DatabaseMessageQueueGoesOnAfterAHandlerFails()
    {
        int asker = (await DB.ClusterNodes_CreateOrUpdateAsync("FAKEASKER", "W", ""))!.Value;
        int answerer = (await DB.ClusterNodes_CreateOrUpdateAsync("FAKEANSWERER", "W", ""))!.Value;
        var failed = new TaskCompletionSource();
        using var answering = new DatabaseMessageQueue(answerer, m => failed.TrySetResult() ? throw new InvalidOperationException() : Task.FromResult<object?>(m));
        answering.StartListening();
        using var asking = new DatabaseMessageQueue(asker, _ => Task.FromResult<object?>(null));
        asking.StartListening();

        // The first message's handler throws; the next message is still answered.
        await asking.SendMessageAsync("first", answerer);
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("second", await asking.SendMessageWithResponseAsync("second", answerer));
    }

    // --- Scheduled jobs: /administration/scheduled-tasks, run now, the execution and its log ---

    [Fact]
    public async Task StartPageRunsFeedCleanupLeavingItsExecutionAndLog()
    {
        var http = await app.SignInAsync();
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        await RunServiceAsync(async () => (await DB.ScheduledTasks_GetScheduledTasksAsync()).Any(t => t.Feed_Id == feedId), "Scheduled Job Dispatch");
        var task = (await DB.ScheduledTasks_GetScheduledTasksAsync()).Single(t => t.Feed_Id == feedId && t.ScheduledTaskType_Code == "FeedCleanup");

        var list = await GetPageAsync(http, "administration/scheduled-tasks");
        Assert.Contains($"{feed} Feed Cleanup", list);
        Assert.Contains("/administration/scheduled-tasks/start?ScheduledTaskId=" + task.ScheduledTask_Id, list);

        var (execution, log) = await RunScheduledTaskAsync(http, task.ScheduledTask_Id);
        Assert.Equal("S", execution.ExecutionStatus_Code);
        Assert.Equal(task.ScheduledTask_Id, execution.ScheduledTask_Id);

        // The list of executions and the log as the execution pages fetch it.
        Assert.Contains("/executions/execution-details?ExecutionId=" + execution.Execution_Id, await GetPageAsync(http, "executions"));
        Assert.Matches(@"(?m)^(DEBUG|INFO ): \d{4}-\d\d-\d\d .*", log);
        Assert.Equal(execution.ExecutionStatus_Code, (await DB.ScheduledTasks_GetScheduledTasksAsync()).Single(t => t.ScheduledTask_Id == task.ScheduledTask_Id).LastExecution_Status_Code);
    }

    [Fact]
    public async Task ScheduledJobsPageShowsAJobWhoseNextRunIsQueued()
    {
        var http = await app.SignInAsync();
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var task = await ScheduledTaskAsync("FeedCleanup", feedId);
        // As the dispatch queues a job due within its interval: pending, stamped with the fire time.
        await DB.Executions_CreateExecutionAsync(DateTime.UtcNow.AddMinutes(5), "T", scheduledTask_Id: task.ScheduledTask_Id, feedId: feedId);
        Assert.Contains($"{feed} Feed Cleanup", await GetPageAsync(http, "administration/scheduled-tasks"));
    }

    [Fact]
    public async Task DatabaseBackupWithoutTheEmbeddedDatabaseLogsTheFailureAndTurnsItselfOff()
    {
        var http = await app.SignInAsync();
        var task = await ScheduledTaskAsync("DatabaseBackup");
        await DB.ScheduledTasks_UpdateScheduledTaskAsync(task.ScheduledTask_Id, task.CronExpression_Text, true);

        // The folder a container mounts there. The test database is a server's, not the embedded one
        // the backup dumps (127.0.0.1:5728).
        var backups = ProGetConfig.Service.DatabaseBackupDirectory!;
        Directory.CreateDirectory(backups);
        var (_, log) = await RunScheduledTaskAsync(http, task.ScheduledTask_Id);
        Assert.Contains($"Saving a backup of the ProGet database to file {backups}/ProGetDatabaseBackup_", log);
        Assert.True(log.Contains("Script execution failed. pg_dump failed."), log);
        Assert.False((await ScheduledTaskAsync("DatabaseBackup")).Active_Indicator);
        Assert.Empty(Directory.GetFiles(backups, "*.ahbak"));
    }

    [Fact]
    public async Task FeedIntegrityRecordsTheFeedsHealth()
    {
        var http = await app.SignInAsync();
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        await this.UploadAsync(feed, "sound");

        var (execution, log) = await RunScheduledTaskAsync(http, (await ScheduledTaskAsync("FeedIntegrity", feedId)).ScheduledTask_Id);
        Assert.True(execution.ExecutionStatus_Code == "S", log);
        Assert.Contains($"Feed \"{feed}\" integrity check complete", log);
        var health = Assert.Single(DB.Feeds_GetHealth(feedId));
        Assert.False(health.ErrorsDetected_Indicator);
    }

    [Fact]
    public async Task ExecutionLogRetentionPurgesOldExecutionsAndMessages()
    {
        var http = await app.SignInAsync();
        var task = await ScheduledTaskAsync("ExecutionLogRetention");
        // A run of this job older than the executions are kept, beyond the latest one kept.
        var oldId = (int)(await ScalarAsync($"""
            INSERT INTO "Executions" ("CreatedBy_User_Name", "CreatedOn_Date", "End_Date", "ExecutionMode_Code", "ExecutionRunState_Code", "ExecutionStatus_Code", "ScheduledTask_Id", "Start_Date")
            VALUES ('SYSTEM', now() - interval '40 days', now() - interval '40 days', 'T', 'C', 'S', {task.ScheduledTask_Id}, now() - interval '40 days') RETURNING "Execution_Id"
            """))!;
        var (keptExecutions, keptMessages) = (ProGetConfig.Retention.KeepLatestExecutionCount, ProGetConfig.Retention.KeepLogMessageCount);
        ProGetConfig.Retention.KeepLatestExecutionCount = 1;
        ProGetConfig.Retention.KeepLogMessageCount = 2;
        try
        {
            Logger.TryAddMessenger<DatabaseErrorMessenger>();
            for (int i = 0; i < 3; i++)
                Logger.Log(MessageLevel.Error, "retention test message " + i, "Retention Test");

            var (execution, log) = await RunScheduledTaskAsync(http, task.ScheduledTask_Id);
            // A warning without SMTP settings, of the API keys it cannot mail.
            Assert.True(execution.ExecutionStatus_Code is "S" or "W", log);
            Assert.Contains($"Deleting execution #{oldId}...", log);
            Assert.Null(await DB.Executions_GetExecutionAsync(oldId));
            Assert.True(await CountAsync("SELECT count(*) FROM \"LogMessages\"") <= 2);
        }
        finally
        {
            ProGetConfig.Retention.KeepLatestExecutionCount = keptExecutions;
            ProGetConfig.Retention.KeepLogMessageCount = keptMessages;
        }
    }

    [Fact]
    public async Task MavenFeedIndexIsBuiltAndAConnectorIndexesIt()
    {
        var http = await app.SignInAsync();
        var feed = "mvn" + Guid.NewGuid().ToString("N")[..8];
        var feedId = FeedRequests.CreateFeed(feed, "Maven2");
        using var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));
        Assert.True((await client.PutAsync($"maven2/{feed}/com/acme/anvil/1.2.0/anvil-1.2.0.jar", new ByteArrayContent("PK jar"u8.ToArray()))).IsSuccessStatusCode);
        Assert.True((await client.PutAsync($"maven2/{feed}/com/acme/anvil/1.2.0/anvil-1.2.0.pom", new StringContent("<project><groupId>com.acme</groupId><artifactId>anvil</artifactId><version>1.2.0</version><name>Anvil</name></project>"))).IsSuccessStatusCode);

        var (built, buildLog) = await RunScheduledTaskAsync(http, (await ScheduledTaskAsync("BuildMavenFeedIndex", feedId)).ScheduledTask_Id);
        Assert.True(built.ExecutionStatus_Code == "S", buildLog);
        var properties = await client.GetStringAsync($"maven2/{feed}/.index/nexus-maven-repository-index.properties");
        Assert.Contains("nexus.index.id=" + feed, properties);
        Assert.Contains("nexus.index.timestamp=", properties);

        // A connector to the feed; its page makes its index job.
        var connectorId = DB.Connectors_CreateOrUpdateConnector("Maven2", "to-" + feed, new Uri(app.BaseAddress, $"maven2/{feed}").ToString(), new Feeds.ConnectorConfig { UserName = "Admin", Password = "Admin" }.ToXml()).GetValueOrDefault();
        await GetPageAsync(http, "connector/connector?ConnectorId=" + connectorId);
        var task = Assert.Single(await DB.ScheduledTasks_GetScheduledTasksAsync(), t => t.Connector_Id == connectorId && t.ScheduledTaskType_Code == "FullMavenConnectorIndex");
        var (indexed, indexLog) = await RunScheduledTaskAsync(http, task.ScheduledTask_Id);
        Assert.True(indexed.ExecutionStatus_Code == "S", indexLog);
        Assert.Contains("Connector index created.", indexLog);
        Assert.True(File.Exists(Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "C" + connectorId, "index.sqlite3")));
    }

    // --- Manual executions: started by their pages, run by the service's dispatcher ---

    [Fact]
    public async Task FeedManagementPagesStartExecutionsThatRunToTheirEnd()
    {
        var http = await app.SignInAsync();
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        await this.UploadAsync(feed, "kept");
        var dockerId = FeedRequests.CreateFeed("dk" + Guid.NewGuid().ToString("N")[..8], "Docker");

        foreach (var (url, button) in new[]
        {
            ($"administration/feeds/reindex-feed?FeedId={feedId}", "Reindex Feed"),
            ($"administration/feeds/test-package-store?FeedId={feedId}", "Test Storage"),
            ($"administration/feeds/rescan-layers?FeedId={dockerId}", "Rescan"),
            ("retry-migration", "Migrate Package Data"),
        })
        {
            var closed = await http.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(await GetPageAsync(http, url), button), "click"));
            var progress = Regex.Match(await closed.Content.ReadAsStringAsync(), @"/(executions/execution-in-progress\?ExecutionId=(\d+))");
            Assert.True(progress.Success, url);
            // The progress page the modal opens, with its template.
            Assert.Contains("data-bind=\"foreach: newEntries\"", await GetPageAsync(http, progress.Groups[1].Value));

            var (execution, log) = await RunExecutionAsync(http, int.Parse(progress.Groups[2].Value));
            Assert.True(execution.ExecutionStatus_Code == "S", url + "\n" + log);
        }
        // The reindexed package is still there.
        Assert.Single(await DB.FeedPackageVersions_GetPackageVersionsAsync(feedId));
    }

    [Fact]
    public async Task ReindexWithDeduplicationFoldsDuplicateIdsIntoOne()
    {
        var http = await app.SignInAsync();
        var feeds = new[] { LicensedWebApplication.CreateFeed(), LicensedWebApplication.CreateFeed() };
        var name = "dd" + Guid.NewGuid().ToString("N")[..8];
        foreach (var (feed, _) in feeds)
            await this.UploadAsync(feed, name);
        // The second feed's package moves to a second id of its name, differing only in case, with
        // its own id of the version; the first name gets a second id of its version.
        string NameId(string n) => $"(SELECT \"PackageName_Id\" FROM \"PackageNameIds\" WHERE \"Package_Name\" = '{n}')";
        string AddVersion(string n) => $"INSERT INTO \"PackageVersionIds\" (\"PackageName_Id\", \"Package_Version\", \"Qualifier_Text\") SELECT {NameId(n)}, \"Package_Version\", \"Qualifier_Text\" FROM \"PackageVersionIds\" WHERE \"PackageName_Id\" = {NameId(name)};";
        var upper = name.ToUpperInvariant();
        var duplicateVersion = $"(SELECT \"PackageVersion_Id\" FROM \"PackageVersionIds\" WHERE \"PackageName_Id\" = {NameId(upper)})";
        await ScalarAsync($"""
            INSERT INTO "PackageNameIds" ("PackageType_Name", "PackageGroup_Name", "PackageGroup_Name_Lower", "Package_Name", "Package_Name_Lower")
                SELECT "PackageType_Name", "PackageGroup_Name", "PackageGroup_Name_Lower", '{upper}', "Package_Name_Lower" FROM "PackageNameIds" WHERE "Package_Name" = '{name}';
            {AddVersion(upper)}
            UPDATE "FeedPackages" SET "PackageName_Id" = {NameId(upper)} WHERE "Feed_Id" = {feeds[1].Id};
            UPDATE "FeedPackageVersions" SET "PackageVersion_Id" = {duplicateVersion} WHERE "Feed_Id" = {feeds[1].Id};
            UPDATE "UniversalFeedPackageVersions" SET "PackageVersion_Id" = {duplicateVersion} WHERE "Feed_Id" = {feeds[1].Id};
            {AddVersion(name)}
            """);
        Assert.Equal(2, (await DB.PackageNameIds_GetDuplicatesAsync()).Count);
        Assert.Equal(2, (await DB.PackageVersionIds_GetDuplicatesAsync()).Count);

        var url = $"administration/feeds/reindex-feed?FeedId={feeds[0].Id}";
        var page = await GetPageAsync(http, url);
        var closed = await http.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(page, "Reindex Feed"), "click",
            (SecurityTests.CheckboxName(page, "Deduplicate name/version index entries (may impact multiple feeds)"), "true")));
        var (execution, log) = await RunExecutionAsync(http, int.Parse(Regex.Match(await closed.Content.ReadAsStringAsync(), @"ExecutionId=(\d+)").Groups[1].Value));
        Assert.True(execution.ExecutionStatus_Code == "S", log);

        Assert.Empty(await DB.PackageNameIds_GetDuplicatesAsync());
        Assert.Empty(await DB.PackageVersionIds_GetDuplicatesAsync());
        Assert.Equal(1, await CountAsync($"SELECT count(*) FROM \"PackageNameIds\" WHERE \"Package_Name_Lower\" = '{name}'"));
        Assert.Equal(1, await CountAsync($"SELECT count(*) FROM \"PackageVersionIds\" WHERE \"PackageName_Id\" = {NameId(name)}"));
        using var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));
        foreach (var (feed, feedId) in feeds)
        {
            Assert.Single(await DB.FeedPackageVersions_GetPackageVersionsAsync(feedId));
            Assert.True((await client.GetAsync($"upack/{feed}/download/tools/{name}/1.0.0")).IsSuccessStatusCode, feed);
        }
    }

    [Fact]
    public async Task DispatcherRunsTheMetadataRebuildsTheSettingsAsk()
    {
        var http = await app.SignInAsync();
        var baseUrl = ProGetConfig.Web.BaseUrl;
        ProGetConfig.Web.BaseUrl = app.BaseAddress.ToString();
        ProGetConfig.Feeds.TriggerDockerMetadataRebuild = true;
        ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild = true;
        ProGetConfig.Feeds.TriggerApkChecksumRebuild = true;
        string[] names = ["Rebuild Docker Metadata", "Rebuild Helm Chart Metadata", "Rebuild APK Checksums"];
        try
        {
            await RunServiceAsync(async () => (await DB.Executions_GetExecutionsAsync()).Count(e => names.Contains(e.ExecutionType_Name) && e.ExecutionRunState_Code == "C") == 3, "Execution Dispatch");
        }
        finally
        {
            ProGetConfig.Web.BaseUrl = baseUrl;
        }

        foreach (var execution in (await DB.Executions_GetExecutionsAsync()).Where(e => names.Contains(e.ExecutionType_Name)))
            Assert.True(execution.ExecutionStatus_Code == "S", await GetPageAsync(http, $"executions/logs?executionId={execution.Execution_Id}&level=0"));
        // Each asked once.
        Assert.False(ProGetConfig.Feeds.TriggerDockerMetadataRebuild || ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild || ProGetConfig.Feeds.TriggerApkChecksumRebuild);
    }

    private async Task UploadAsync(string feed, string name)
    {
        using var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));
        Assert.True((await client.PutAsync($"upack/{feed}/upload", new ByteArrayContent(Upack("tools", name, "1.0.0")))).IsSuccessStatusCode);
    }

    /// <summary>
    /// The scheduled job of this type (of this feed), made by the service's scheduled job dispatch.
    /// </summary>
    internal static async Task<Data.Tables.ScheduledTasks_Extended> ScheduledTaskAsync(string typeCode, int? feedId = null)
    {
        Func<Data.Tables.ScheduledTasks_Extended, bool> match = t => t.ScheduledTaskType_Code == typeCode && t.Feed_Id == feedId;
        await RunServiceAsync(async () => (await DB.ScheduledTasks_GetScheduledTasksAsync()).Any(match), "Scheduled Job Dispatch");
        return (await DB.ScheduledTasks_GetScheduledTasksAsync()).Single(match);
    }

    /// <summary>
    /// Runs the scheduled job from its start page as a browser does, lets the service's dispatcher
    /// run it to its end, and reads its log as the execution page fetches it.
    /// </summary>
    internal static async Task<(Data.Tables.Executions_Extended Execution, string Log)> RunScheduledTaskAsync(HttpClient http, int scheduledTaskId)
    {
        var url = "administration/scheduled-tasks/start?ScheduledTaskId=" + scheduledTaskId;
        var started = await http.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(await GetPageAsync(http, url), "Yes, Run Task"), "click"));
        var executionId = int.Parse(Regex.Match(await started.Content.ReadAsStringAsync(), @"ExecutionId=(\d+)").Groups[1].Value);
        return await RunExecutionAsync(http, executionId);
    }

    private static async Task<(Data.Tables.Executions_Extended Execution, string Log)> RunExecutionAsync(HttpClient http, int executionId)
    {
        await RunServiceAsync(async () => (await DB.Executions_GetExecutionAsync(executionId)).ExecutionRunState_Code == "C", "Execution Dispatch");
        return (await DB.Executions_GetExecutionAsync(executionId), await GetPageAsync(http, $"executions/logs?executionId={executionId}&level=0"));
    }

    // --- Notifiers: /administration/notifiers/edit, raised by a package event ---

    [Fact]
    public async Task WebhookNotifierPostsOnPackageAddedAndRecordsItsDispatch()
    {
        var http = await app.SignInAsync();
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var port = LicensedWebApplication.FreePort();
        using var listener = new System.Net.HttpListener { Prefixes = { $"http://127.0.0.1:{port}/hook/" } };
        listener.Start();
        var received = ReceiveOneAsync(listener);

        var edit = await GetPageAsync(http, "administration/notifiers/edit");
        var saved = await http.PostAsync("administration/notifiers/edit", LicensedWebApplication.PageForm(ButtonId(edit, "Save"), "click",
            (IdAfter(edit, "Event type:"), "PKGADD"),
            (IdAfter(edit, "Action:"), "webhook"),
            (IdAfter(edit, "Run on feed:"), feedId.ToString()),
            (IdAfter(edit, "Run conditionally:"), ""),
            (IdAfter(edit, "Webhook Url:"), $"http://127.0.0.1:{port}/hook/"),
            (IdAfter(edit, "Method:"), "POST"),
            (IdAfter(edit, "Content:"), "$PackageId $PackageVersion $PackageEvent(true) to $FeedName by $UserName")));
        Assert.Contains("location.href", await saved.Content.ReadAsStringAsync());
        var notifier = Assert.Single(await DB.Notifiers_GetNotifiersAsync(), n => n.Feed_Id == feedId);
        Assert.True(notifier.Active_Indicator);

        using var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));
        var put = await client.PutAsync($"upack/{feed}/upload", new ByteArrayContent(Upack("tools", "hook-me", "2.0.0")));
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!(await DB.Notifiers_GetDispatchesAsync(null)).Any(d => d.Notifier_Id == notifier.Notifier_Id) && DateTime.UtcNow < deadline)
            await Task.Delay(200);
        var dispatch = Assert.Single(await DB.Notifiers_GetDispatchesAsync(null), d => d.Notifier_Id == notifier.Notifier_Id);
        Assert.True(dispatch.Result_Code == "S", Encoding.UTF8.GetString(dispatch.Details_Bytes ?? []));
        Assert.StartsWith($"POST tools/hook-me 2.0.0 added to {feed} by Admin", await received.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Contains("/administration/notifiers/dispatches/results?DispatchId=" + dispatch.NotifierDispatch_Id, await GetPageAsync(http, "administration/notifiers/dispatches"));
    }

    [Fact]
    public async Task EmailNotifierSendsThroughTheSmtpPagesServerOnEnterprise()
    {
        // E-mail notifiers are an enterprise feature: tests only, an enterprise licence status.
        ReplicationTests.SetEnterpriseLicence();
        var smtp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        smtp.Start();
        try
        {
            var http = await app.SignInAsync();
            var (feed, feedId) = LicensedWebApplication.CreateFeed();
            var received = ReceiveMailAsync(smtp);

            var settings = await GetPageAsync(http, "administration/smtp");
            await http.PostAsync("administration/smtp", LicensedWebApplication.PageForm(ButtonId(settings, "Save Changes"), "click",
                (IdAfter(settings, "From address:"), "proget@example.org"),
                (IdAfter(settings, "Host:"), "127.0.0.1"),
                (IdAfter(settings, "Port:"), ((System.Net.IPEndPoint)smtp.LocalEndpoint).Port.ToString())));
            Assert.True(ProGetConfig.Smtp.IsConfigured());

            var edit = await GetPageAsync(http, "administration/notifiers/edit");
            await http.PostAsync("administration/notifiers/edit", LicensedWebApplication.PageForm(ButtonId(edit, "Save"), "click",
                (IdAfter(edit, "Event type:"), "PKGADD"),
                (IdAfter(edit, "Action:"), "email"),
                (IdAfter(edit, "Run on feed:"), feedId.ToString()),
                (IdAfter(edit, "Run conditionally:"), ""),
                (IdAfter(edit, "To addresses:"), "team@example.org"),
                (IdAfter(edit, "Subject:"), "$PackageId $PackageVersion is in $FeedName")));
            var notifier = Assert.Single(await DB.Notifiers_GetNotifiersAsync(), n => n.Feed_Id == feedId);

            await this.UploadAsync(feed, "mailed");

            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!(await DB.Notifiers_GetDispatchesAsync(null)).Any(d => d.Notifier_Id == notifier.Notifier_Id) && DateTime.UtcNow < deadline)
                await Task.Delay(200);
            var dispatch = Assert.Single(await DB.Notifiers_GetDispatchesAsync(null), d => d.Notifier_Id == notifier.Notifier_Id);
            Assert.True(dispatch.Result_Code == "S", Encoding.UTF8.GetString(dispatch.Details_Bytes ?? []));
            var mail = await received.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Contains("To: team@example.org", mail);
            Assert.Contains($"Subject: tools/mailed 1.0.0 is in {feed}", mail);
            Assert.Contains("From: proget@example.org", mail);
        }
        finally
        {
            smtp.Stop();
            ProGetConfig.Smtp.Host = null;
            LicensedWebApplication.SetValidLicence();
            ReplicationTests.InvalidateCachedKey();
        }
    }

    /// <summary>
    /// One mail as a small SMTP server takes it: every command accepted, the message text kept.
    /// </summary>
    private static async Task<string> ReceiveMailAsync(System.Net.Sockets.TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        await writer.WriteLineAsync("220 localhost");
        var data = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line && !line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
        {
            if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
            {
                await writer.WriteLineAsync("354 go ahead");
                while (await reader.ReadLineAsync() is { } text && text != ".")
                    data.AppendLine(text);
            }
            await writer.WriteLineAsync("250 ok");
        }
        await writer.WriteLineAsync("221 bye");
        return data.ToString();
    }

    [Fact]
    public async Task VariableEditPageSavesACustomVariable()
    {
        var http = await app.SignInAsync();
        var edit = await GetPageAsync(http, "administration/notifiers/variables/edit");
        await http.PostAsync("administration/notifiers/variables/edit", LicensedWebApplication.PageForm(ButtonId(edit, "Save Custom Variable"), "click",
            (IdAfter(edit, "Feed scope:"), ""), (IdAfter(edit, "Name:"), "$TeamChannel"), (IdAfter(edit, "Value:"), " builds ")));

        var variable = Assert.Single(DB.Variables_GetVariables(), v => v.Variable_Name == "TeamChannel");
        Assert.Null(variable.Feed_Id);
        Assert.Equal("S", variable.ValueType_Code);
        Assert.Equal("builds", Encoding.UTF8.GetString(variable.Variable_Value));
        Assert.Contains("TeamChannel", await GetPageAsync(http, "administration/notifiers/variables?Display=custom"));
    }

    internal static async Task<string> ReceiveOneAsync(System.Net.HttpListener listener)
    {
        var context = await listener.GetContextAsync();
        using var reader = new StreamReader(context.Request.InputStream);
        var text = context.Request.HttpMethod + " " + await reader.ReadToEndAsync();
        context.Response.StatusCode = 200;
        context.Response.Close();
        return text;
    }

    // --- Helpers ---

    /// <summary>
    /// The id of the postback button with this text, as a browser posts it.
    /// </summary>
    /// <summary>
    /// The name of the first form field after the label text.
    /// </summary>
    internal static string IdAfter(string html, string label) => Regex.Match(html[html.IndexOf(label, StringComparison.Ordinal)..], "<(?:input|select|textarea)[^>]*\\bname=\"([^\"]+)\"").Groups[1].Value;

    internal static string ButtonId(string html, string text) => Regex.Match(html, $"<a[^>]*id=\"([^\"]+)\"[^>]*>{Regex.Escape(text)}</a>").Groups[1].Value;

    private static readonly int UpdatesPort = LicensedWebApplication.FreePort();

    private static byte[] Upack(string group, string name, string version)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("upack.json").Open()))
                w.Write(JsonSerializer.Serialize(new { group, name, version }));
            using var f = new StreamWriter(zip.CreateEntry("package/readme.txt").Open());
            f.Write("hello");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Runs the service in this process, as `proget run` runs it beside the web application, asks
    /// it to run the named task runners now, again every half second, until the condition holds.
    /// </summary>
    internal static async Task RunServiceAsync(Func<Task<bool>> done, params string[] runners)
    {
        // `proget run` adds these messengers before it starts the service.
        Logger.TryAddMessenger<SubscriptionMessenger>();
        Logger.TryAddMessenger<DatabaseErrorMessenger>();
        // No update check leaves this machine: the updates address is a port here.
        ProGetConfig.ServiceUrls.ProductUpdates = "http://127.0.0.1:" + UpdatesPort + "/updates";
        using var service = new ProGetService();
        await service.StartAsync(CancellationToken.None);
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                foreach (var runner in runners)
                    ProGetServiceMessenger.RunExecuter(runner);
                await Task.Delay(500);
                if (await done())
                    return;
                Assert.True(DateTime.UtcNow < deadline, "The runners did not do their work in time: " + await LastErrorsAsync());
            }
        }
        finally
        {
            await service.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// A page that must answer 200; a failure shows the page's error text.
    /// </summary>
    internal static async Task<string> GetPageAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == System.Net.HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {Regex.Replace(Regex.Replace(body, "<script.*?</script>|<style.*?</style>", "", RegexOptions.Singleline), "<[^>]+>|\\s+", " ")}");
        return body;
    }

    internal static async Task<long> CountAsync(string sql) => (long)(await ScalarAsync(sql))!;

    /// <summary>
    /// The newest messages of the diagnostic center, to tell why a runner did not do its work.
    /// </summary>
    private static async Task<string> LastErrorsAsync() => (await ScalarAsync("SELECT string_agg(\"Message_Text\", E'\\n') FROM (SELECT \"Message_Text\" FROM \"LogMessages\" ORDER BY \"LogMessage_Id\" DESC LIMIT 40) m"))?.ToString() ?? "";

    private static async Task<object?> ScalarAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }
}
