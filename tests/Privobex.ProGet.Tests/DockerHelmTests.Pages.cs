using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Helm charts, the containers pages and /api/containers, and garbage collection of blobs.
/// </summary>
public sealed partial class DockerHelmTests
{
    private static byte[] Chart(string name, string version, string values = "") => Tgz(
        ($"{name}/Chart.yaml", $"apiVersion: v2\nname: {name}\nversion: {version}\nappVersion: \"2.0\"\ndescription: The {name} chart\n"),
        ($"{name}/values.yaml", values),
        ($"{name}/templates/deployment.yaml", "kind: Deployment\n"));

    [Fact]
    public async Task UploadListDownloadAndDeleteAChart()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Helm", new FeedConfig());
        using var http = this.Client(AdminBasic);
        var chart = Chart("hello", "0.1.0");

        // curl --upload-file hello-0.1.0.tgz, as the feed's push page says.
        await ReadAsync(await http.PutAsync($"helm/{feed}/hello-0.1.0.tgz", new ByteArrayContent(chart)), HttpStatusCode.Created);
        await ReadAsync(await http.PutAsync($"helm/{feed}/hello-0.2.0.tgz", new ByteArrayContent(Chart("hello", "0.2.0"))), HttpStatusCode.Created);

        var index = new YamlDotNet.RepresentationModel.YamlStream();
        index.Load(new StringReader(await ReadAsync(await http.GetAsync($"helm/{feed}/index.yaml"), HttpStatusCode.OK)));
        var entries = (YamlDotNet.RepresentationModel.YamlSequenceNode)index.Documents[0].RootNode["entries"]["hello"];
        Assert.Equal(["0.2.0", "0.1.0"], entries.Select(e => e["version"].ToString()));
        var entry = entries[1];
        Assert.Equal("The hello chart", entry["description"].ToString());
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(chart)), entry["digest"].ToString());
        var url = ((YamlDotNet.RepresentationModel.YamlSequenceNode)entry["urls"])[0].ToString();

        Assert.Equal(chart, await (await http.GetAsync($"helm/{feed}/{url}")).Content.ReadAsByteArrayAsync());
        Assert.Equal(chart.Length, Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId, null, "helm", null, "hello"), v => v.Package_Version == "0.1.0").Package_Size);

        await ReadAsync(await http.DeleteAsync($"helm/{feed}/package/hello/0.1.0"), HttpStatusCode.OK);
        Assert.DoesNotContain("0.1.0", await ReadAsync(await http.GetAsync($"helm/{feed}/index.yaml"), HttpStatusCode.OK));
        await ReadAsync(await http.GetAsync($"helm/{feed}/{url}"), HttpStatusCode.NotFound);
        Assert.Equal("0.2.0", Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId, null, "helm", null, "hello")).Package_Version);
    }

    [Fact]
    public async Task TheImagesAChartNamesAreRecorded()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Helm", new FeedConfig());
        using var http = this.Client(AdminBasic);
        var values = "image:\n  repository: nginx\n  tag: \"1.25\"\nsidecar:\n  image: registry.example:5000/tools/busybox:1.36\nworker:\n  image: alpine\n";
        await ReadAsync(await http.PutAsync($"helm/{feed}/web-0.3.0.tgz", new ByteArrayContent(Chart("web", "0.3.0", values))), HttpStatusCode.Created);

        // What the metadata rebuild does for each chart; a second scan replaces the first one's rows.
        using var helm = new Feeds.Helm.HelmFeed(DB.Feeds_GetFeed(feedId));
        var chart = Assert.Single(helm.EnumerateAllLocalCharts());
        await Executions.RebuildHelmChartMetadataExecution.ScanChartContainerImagesAsync(helm, chart, default);
        await Executions.RebuildHelmChartMetadataExecution.ScanChartContainerImagesAsync(helm, chart, default);

        var images = DB.HelmChartDockerImages_GetImages(feedId, chart.PUrl.Id);
        Assert.Equal(["nginx:1.25", "registry.example:5000/tools/busybox:1.36", "alpine:2.0"], images.Select(i => i.Repository_Name + ":" + i.Tag_Name));
        Assert.All(images, i => Assert.Equal(("web", "0.3.0", (int?)null), (i.Chart_Name, i.Chart_Version_Text, i.DockerFeed_Id)));
    }

    [Fact]
    public async Task HelmPagesAddAChartAndShowItWithItsImages()
    {
        var (docker, _) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        await PushImageAsync(docker + "/web/app", "1.0.0");
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Helm", new FeedConfig());
        using var browser = await app.SignInAsync();

        // The add dialog leads to the three ways; the two commands name the feed's endpoint.
        var add = await ReadAsync(await browser.GetAsync($"helm-charts/add?FeedId={feedId}"), HttpStatusCode.OK);
        foreach (var page in new[] { "add-chart/upload", "push-curl", "push-powershell" })
            Assert.Contains($"/helm-charts/{page}?FeedId={feedId}", add);
        Assert.Contains($"curl {app.BaseAddress}helm/{feed} --user", await ReadAsync(await browser.GetAsync($"helm-charts/push-curl?FeedId={feedId}"), HttpStatusCode.OK));
        Assert.Contains($"Invoke-WebRequest {app.BaseAddress}helm/{feed} -Headers", await ReadAsync(await browser.GetAsync($"helm-charts/push-powershell?FeedId={feedId}"), HttpStatusCode.OK));

        // The chart's values name an image of this server, as the registry shows its address, and one elsewhere.
        var values = $"image:\n  repository: 127.0.0.1:{app.Port}/{docker}/web/app\n  tag: \"1.0.0\"\nproxy:\n  image: nginx:1.25\n";
        var url = $"helm-charts/add-chart/upload?FeedId={feedId}";
        var html = await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(ButtonId(html, "Upload File")), "__AhEventTarget" },
            { new StringContent("click"), "__AhEventName" },
            { new ByteArrayContent(Chart("web", "0.3.0", values)), Name(html, "<input [^>]*type=\"file\"[^>]*>"), "web-0.3.0.tgz" },
        };
        Assert.DoesNotContain("is not a Helm chart", await ReadAsync(await browser.PostAsync(url, form), HttpStatusCode.OK));

        var overview = await ReadAsync(await browser.GetAsync($"feeds/{feed}/web/0.3.0"), HttpStatusCode.OK);
        Assert.Contains("The web chart", overview);
        Assert.Contains($"/feeds/{feed}/web/0.3.0/dependencies", overview);
        // The feed's chart list renders in a second request.
        var list = System.Text.RegularExpressions.Regex.Match(await ReadAsync(await browser.GetAsync($"feeds/{feed}"), HttpStatusCode.OK), @"AhWeb\.PartialRender\('([^']+)'\)").Groups[1].Value;
        Assert.Contains($"/feeds/{feed}/web/0.3.0", await ReadAsync(await browser.GetAsync($"feeds/{feed}?__AhPartialRender={list}"), HttpStatusCode.OK));

        // With the server's address set, the image of this server links to its tag page.
        var baseUrl = ProGetConfig.Web.BaseUrl;
        ProGetConfig.Web.BaseUrl = app.BaseAddress.ToString();
        try
        {
            var images = await ReadAsync(await browser.GetAsync($"feeds/{feed}/web/0.3.0/dependencies"), HttpStatusCode.OK);
            Assert.Contains("Associated Container Images", images);
            Assert.Matches($"<a href=\"/containers/tags/{docker}/web/app/1.0.0/overview\">127.0.0.1:{app.Port}/{docker}/web/app</a></td><td>1.0.0</td>", images);
            Assert.Contains("<td>nginx</td><td>1.25</td>", images);
            // The vulnerabilities tab lists the same images: the feed's one is known but not scanned.
            var vulnerabilities = await ReadAsync(await browser.GetAsync($"feeds/{feed}/web/0.3.0/vulnerabilities"), HttpStatusCode.OK);
            Assert.Contains($"Layer scanning not enabled on {docker} feed", vulnerabilities);
            Assert.Contains("Images Unknown", vulnerabilities);
        }
        finally
        {
            ProGetConfig.Web.BaseUrl = baseUrl;
        }
    }

    private async Task<string> PushImageAsync(string repository, string tag)
    {
        using var http = await this.RegistryClientAsync($"repository:{repository}:pull,push");
        var layer = Tgz(("hello", "layer of " + tag));
        var config = Config("linux");
        await PushBlobMonolithicAsync(http, repository, layer);
        await PushBlobMonolithicAsync(http, repository, config);
        return await PutManifestAsync(http, repository, tag, DockerManifestType, Manifest(DockerManifestType, "application/vnd.docker.container.image.v1+json", config, "application/vnd.docker.image.rootfs.diff.tar.gzip", layer));
    }

    [Fact]
    public async Task ContainersPagesShowRepositoriesImagesAndTags()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var digest = await PushImageAsync(feed + "/web/app", "1.0.0");
        using var browser = await app.SignInAsync();

        string[] pages =
        [
            .. new[] { "overview", "images", "tags" }.Select(p => $"containers/repositories/{feed}/web/app/{p}"),
            .. new[] { "overview", "layers", "metadata", "history", "packages", "vulnerabilities" }.Select(p => $"containers/tags/{feed}/web/app/1.0.0/{p}"),
        ];
        var failed = new List<string>();
        foreach (var page in pages)
        {
            var response = await browser.GetAsync(page);
            var text = await response.Content.ReadAsStringAsync();
            if (response.StatusCode != HttpStatusCode.OK || !text.Contains("web/app"))
                failed.Add($"{page}: {(int)response.StatusCode} {System.Text.RegularExpressions.Regex.Match(text, "(?s)<h2>\\(500.{0,1500}").Value}");
        }
        var repositoryId = DB.DockerImages_GetRepositoryByName(feedId, "web/app").DockerRepository_Id;
        string[] forms =
        [
            $"docker-pages/push-image?FeedId={feedId}", $"docker-pages/pull-tag?FeedId={feedId}&Repository=web/app&Tag=1.0.0",
            $"docker-pages/tags/promote?RepositoryId={repositoryId}&Tag=1.0.0",
            .. new[] { "blob-storage", "external-layers", "layer-scanning", "versioning" }.Select(p => $"administration/feeds/docker/configure-{p}?FeedId={feedId}"),
        ];
        foreach (var page in forms)
        {
            var response = await browser.GetAsync(page);
            var text = await response.Content.ReadAsStringAsync();
            if (response.StatusCode != HttpStatusCode.OK)
                failed.Add($"{page}: {(int)response.StatusCode} {response.Headers.Location} {System.Text.RegularExpressions.Regex.Match(text, "(?s)<h2>\\(500.{0,1500}").Value}");
        }
        Assert.True(failed.Count == 0, string.Join("\n\n", failed));

        // The containers list loads its rows as the browser's table does; the registry page renders
        // its repository list in a second request.
        var rows = await browser.PostAsync($"containers?FeedId={feedId}&__AhCallback=containers",
            LicensedWebApplication.PageForm("", "ahTable", ("__AhEventArgument", """{"skip":0,"take":25,"orderBy":"Date","descending":true}""")));
        Assert.Contains("web/app:1.0.0", await ReadAsync(rows, HttpStatusCode.OK));
        var registry = await ReadAsync(await browser.GetAsync($"containers/registry?FeedId={feedId}"), HttpStatusCode.OK);
        var list = System.Text.RegularExpressions.Regex.Match(registry, @"AhWeb\.PartialRender\('([^']+)'\)").Groups[1].Value;
        Assert.Contains("web/app", await ReadAsync(await browser.GetAsync($"containers/registry?FeedId={feedId}&__AhPartialRender={list}"), HttpStatusCode.OK));
    }

    [Fact]
    public async Task ContainersApiListsAddsAndDeletesTags()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var digest = await PushImageAsync(feed + "/api/app", "1.0.0");
        var other = await PushImageAsync(feed + "/api/app", "2.0.0");
        using var http = this.Client();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");

        await ReadAsync(await http.PostAsync($"api/containers/tags/add?feed={feed}&repo=api/app&tag=stable&target=1.0.0", null), HttpStatusCode.Created);
        // The same tag again is redundant; pointing it elsewhere needs force.
        Assert.Equal("Exists", await ReadAsync(await http.PostAsync($"api/containers/tags/add?feed={feed}&repo=api/app&tag=stable&target={digest}", null), HttpStatusCode.OK));
        await ReadAsync(await http.PostAsync($"api/containers/tags/add?feed={feed}&repo=api/app&tag=stable&target=2.0.0", null), HttpStatusCode.Conflict);

        var tags = JsonDocument.Parse(await ReadAsync(await http.GetAsync($"api/containers/tags/list?feed={feed}&repo=api/app"), HttpStatusCode.OK)).RootElement.EnumerateArray().ToList();
        Assert.Equal([("1.0.0", digest), ("2.0.0", other), ("stable", digest)], tags.Select(t => (t.GetProperty("tag").GetString(), t.GetProperty("digest").GetString())));

        await ReadAsync(await http.PostAsync($"api/containers/tags/delete?feed={feed}&repo=api/app&tag=stable", null), HttpStatusCode.OK);
        await ReadAsync(await http.PostAsync($"api/containers/tags/delete?feed={feed}&repo=api/app&tag=stable", null), HttpStatusCode.NotFound);
        await ReadAsync(await http.PostAsync($"api/containers/images/delete?feed={feed}&repo=api/app&digest={other}", null), HttpStatusCode.OK);
        Assert.Equal(["1.0.0"], DB.DockerImages_GetTags(feedId, "api/app").Select(t => t.Tag_Name));
        Assert.Equal(digest, Assert.Single(DB.DockerImages_GetImages(feedId, "api/app")).Image_Digest);
    }

    private static string Name(string html, string tagPattern) => System.Text.RegularExpressions.Regex.Match(System.Text.RegularExpressions.Regex.Match(html, tagPattern).Value, "name=\"([^\"]+)\"").Groups[1].Value;
    private static string ButtonId(string html, string text) => System.Text.RegularExpressions.Regex.Match(html, $"<a id=\"(ah\\d+)\"[^>]*>{text}</a>").Groups[1].Value;

    [Fact]
    public async Task TagAndRepositoryDeletePages()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        await PushImageAsync(feed + "/page/app", "1.0.0");
        var kept = await PushImageAsync(feed + "/page/app", "2.0.0");
        var repositoryId = DB.DockerImages_GetRepositoryByName(feedId, "page/app").DockerRepository_Id;
        using var browser = await app.SignInAsync();

        // Delete tag 1.0.0 and its image, as the modal's form posts it.
        var url = $"docker-pages/tags/delete?RepositoryId={repositoryId}&InitialTags=1.0.0";
        var html = await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK);
        var delete = await browser.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(html, "Delete Tags"), "click",
            (Name(html, "<select [^>]*multiple[^>]*>"), "1.0.0"), (Name(html, "<input [^>]*type=\"checkbox\"[^>]*>"), "on")));
        await ReadAsync(delete, HttpStatusCode.OK);
        Assert.Equal(["2.0.0"], DB.DockerImages_GetTags(feedId, "page/app").Select(t => t.Tag_Name));
        Assert.Equal(kept, Assert.Single(DB.DockerImages_GetImages(feedId, "page/app")).Image_Digest);

        url = $"docker-pages/repositories/delete?RepositoryId={repositoryId}";
        html = await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK);
        await ReadAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(html, "Delete Repository"), "click")), HttpStatusCode.OK);
        Assert.Null(DB.DockerImages_GetRepositoryByName(feedId, "page/app"));
        Assert.Empty(DB.DockerImages_GetImages(feedId, "page/app"));
    }

    [Fact]
    public async Task GarbageCollectionDeletesOnlyUnreferencedBlobs()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        await PushImageAsync(feed + "/gc/app", "1.0.0");
        using (var http = await this.RegistryClientAsync($"repository:{feed}/gc/app:push"))
            await PushBlobMonolithicAsync(http, feed + "/gc/app", [7, 7, 7]);
        Assert.Equal(3, DB.DockerBlobs_GetBlobs(feedId).Count);

        await DockerFeed.GarbageCollectAsync(feedId, Privobex.Diagnostics.LogSink.Null);

        var image = DB.DockerImages_GetImage(feedId, "gc/app", "1.0.0");
        Assert.Equal(new[] { image.ContainerConfigBlob_Digest, Assert.Single(DB.DockerImages_GetImageLayers(image.DockerImage_Id)).Blob_Digest }.Order(), DB.DockerBlobs_GetBlobs(feedId).Select(b => b.Blob_Digest).Order());
        using var dockerFeed = DockerFeed.GetDockerFeed(feedId)!;
        Assert.False(await dockerFeed.HasBlobAsync(DockerDigest.Parse(Digest([7, 7, 7]))));
        Assert.Equal(image.DockerImage_Size, await ((Feeds.IRetentionFeed)dockerFeed).GetFeedSizeAsync(default));
    }

    [Fact]
    public async Task UsagePagesShowPullsAndDockerSettingsFormsSave()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig { FeedFeatures = FeedFeatures.PackageDownloadStatistics });
        await PushImageAsync(feed + "/use/app", "1.0.0");
        using (var http = await this.RegistryClientAsync($"repository:{feed}/use/app:pull"))
            await ReadAsync(await GetManifestAsync(http, feed + "/use/app", "1.0.0"), HttpStatusCode.OK);
        using var browser = await app.SignInAsync();

        foreach (var page in new[] { $"containers/repositories/{feed}/use/app/usage", $"containers/tags/{feed}/use/app/1.0.0/usage" })
            Assert.Contains("Admin (API) at 127.0.0.1", await ReadAsync(await browser.GetAsync(page), HttpStatusCode.OK));

        // Each settings dialog saved with its checkbox ticked; the storage mode stays, as the feed holds images.
        foreach (var page in new[] { "blob-storage", "external-layers", "layer-scanning", "versioning" })
        {
            var url = $"administration/feeds/docker/configure-{page}?FeedId={feedId}";
            var html = await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK);
            await ReadAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(html, "Save"), "click", (Name(html, "<input [^>]*type=\"checkbox\"[^>]*>"), "on"))), HttpStatusCode.OK);
            // The upload path reads the feed from the cache, which holds the saved setting.
            if (page == "layer-scanning")
                Assert.True(((DockerFeedConfig)FeedCache.GetFeed(feedId)!.FeedConfiguration).EnableLayerScanning);
        }
        using var saved = DockerFeed.GetDockerFeed(feedId)!;
        Assert.Equal((false, true, true, true), (saved.FeedConfig.UseCommonBlobStorage, saved.FeedConfig.BlockExternalLayers, saved.FeedConfig.EnableLayerScanning, saved.FeedConfig.EnableStrictVersioning));
    }

    // --- Background: upload clean-up runner and the garbage collection scheduled task ---

    private static async Task ExecuteAsync(string sql, params object[] values)
    {
        await using var connection = new Npgsql.NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await connection.OpenAsync();
        await using var command = new Npgsql.NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = value });
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task UploadCleanupRunnerDeletesOnlyStaleUploads()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        using var http = await this.RegistryClientAsync($"repository:{feed}/up/app:push");
        var stale = (await http.PostAsync($"v2/{feed}/up/app/blobs/uploads/", new ByteArrayContent([1, 2]))).Headers.Location!.ToString();
        var fresh = (await http.PostAsync($"v2/{feed}/up/app/blobs/uploads/", new ByteArrayContent([3, 4]))).Headers.Location!.ToString();
        var staleId = stale[(stale.LastIndexOf('/') + 1)..];
        // Its last chunk came three hours ago.
        await ExecuteAsync("UPDATE \"DockerBlobUploads\" SET \"LatestChunkReceived_Date\" = now() - interval '3 hours' WHERE \"Upload_Id\" = $1", staleId);

        await ServiceTests.RunServiceAsync(async () => (await DB.DockerBlobs_GetUploadsAsync(feedId)).All(u => u.Upload_Id != staleId), "Docker Upload Cleanup");

        Assert.Equal(fresh[(fresh.LastIndexOf('/') + 1)..], Assert.Single(DB.DockerBlobs_GetUploads(feedId)).Upload_Id);
        // The client's next chunk of the stale upload is refused; the fresh one goes on.
        Assert.Contains("BLOB_UPLOAD_UNKNOWN", await ReadAsync(await http.PatchAsync(stale, new ByteArrayContent([5])), HttpStatusCode.BadRequest));
        await ReadAsync(await http.PatchAsync(fresh, new ByteArrayContent([5])), HttpStatusCode.Accepted);
    }

    [Fact]
    public async Task GarbageCollectionTaskRunsFromTheScheduledTasksPage()
    {
        // The system-wide task collects the common blob storage, which every feed's images root.
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig { UseCommonBlobStorage = true });
        await PushImageAsync(feed + "/gct/app", "1.0.0");
        using (var http = await this.RegistryClientAsync($"repository:{feed}/gct/app:push"))
            await PushBlobMonolithicAsync(http, feed + "/gct/app", [8, 8, 8]);
        using var browser = await app.SignInAsync();

        await ServiceTests.RunServiceAsync(async () => (await DB.ScheduledTasks_GetScheduledTasksAsync()).Any(t => t.ScheduledTaskType_Code == "DockerGarbageCollection"), "Scheduled Job Dispatch");
        var task = Assert.Single(await DB.ScheduledTasks_GetScheduledTasksAsync(), t => t.ScheduledTaskType_Code == "DockerGarbageCollection");
        Assert.Null(task.Feed_Id);
        var url = "administration/scheduled-tasks/start?ScheduledTaskId=" + task.ScheduledTask_Id;
        var started = await ReadAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK), "Yes, Run Task"), "click")), HttpStatusCode.OK);
        var executionId = int.Parse(System.Text.RegularExpressions.Regex.Match(started, @"ExecutionId=(\d+)").Groups[1].Value);

        await ServiceTests.RunServiceAsync(async () => (await DB.Executions_GetExecutionAsync(executionId)).ExecutionRunState_Code == "C", "Execution Dispatch");

        var execution = await DB.Executions_GetExecutionAsync(executionId);
        Assert.Equal(("S", (int?)task.ScheduledTask_Id), (execution.ExecutionStatus_Code, execution.ScheduledTask_Id));
        var log = await ServiceTests.GetPageAsync(browser, $"executions/logs?executionId={executionId}&level=0");
        Assert.True(log.Contains($"Deleting blob {Digest([8, 8, 8])}"), log);
        var image = DB.DockerImages_GetImage(feedId, "gct/app", "1.0.0");
        Assert.Equal(new[] { image.ContainerConfigBlob_Digest, Assert.Single(DB.DockerImages_GetImageLayers(image.DockerImage_Id)).Blob_Digest }.Order(), DB.DockerBlobs_GetBlobs(null).Where(b => b.Feed_Id == null).Select(b => b.Blob_Digest).Order());
        using var dockerFeed = DockerFeed.GetDockerFeed(feedId)!;
        Assert.False(await dockerFeed.HasBlobAsync(DockerDigest.Parse(Digest([8, 8, 8]))));
    }

    // --- Page postbacks: bulk edit of the containers list, manual download records, tag promotion ---

    [Fact]
    public async Task BulkEditPromotesAndDeletesTheSelectedImages()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var (_, targetId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var first = await PushImageAsync(feed + "/bulk/app", "1.0.0");
        var second = await PushImageAsync(feed + "/bulk/app", "2.0.0");
        using var browser = await app.SignInAsync();

        // In bulk edit mode each row of the list carries a checkbox whose value is what the dialogs get.
        var rows = string.Concat(JsonSerializer.Deserialize<string[]>(await ReadAsync(await browser.PostAsync($"containers?FeedId={feedId}&BulkEdit=True&__AhCallback=containers",
            LicensedWebApplication.PageForm("", "ahTable", ("__AhEventArgument", """{"skip":0,"take":25,"orderBy":"Date","descending":true}"""))), HttpStatusCode.OK))!);
        string Selected(string tag) => System.Text.RegularExpressions.Regex.Match(rows, $"<input [^>]*value=\"([^\"]*:{tag})\"").Groups[1].Value;

        // The promote dialog first posts the selection itself, then the chosen feed.
        var dialog = await ReadAsync(await browser.PostAsync("containers/bulk-promote", LicensedWebApplication.PageForm("", "", ("ids", Selected("1.0.0")))), HttpStatusCode.OK);
        Assert.Contains("1 Docker images", dialog);
        await ReadAsync(await browser.PostAsync("containers/bulk-promote", LicensedWebApplication.PageForm(ButtonId(dialog, "Promote Images"), "click",
            ("ids", Selected("1.0.0")), (Name(dialog, "<select[^>]*>"), targetId.ToString()))), HttpStatusCode.OK);
        Assert.Equal(first, DB.DockerImages_GetImage(targetId, "bulk/app", "1.0.0").Image_Digest);

        var delete = await ReadAsync(await browser.GetAsync("containers/bulk-delete"), HttpStatusCode.OK);
        await ReadAsync(await browser.PostAsync("containers/bulk-delete", LicensedWebApplication.PageForm(ButtonId(delete, "Delete Images"), "click", ("ids", Selected("2.0.0") + ","))), HttpStatusCode.OK);
        Assert.Equal([first], DB.DockerImages_GetImages(feedId, "bulk/app").Select(i => i.Image_Digest));
        Assert.Equal(["1.0.0"], DB.DockerImages_GetTags(feedId, "bulk/app").Select(t => t.Tag_Name));
    }

    [Fact]
    public async Task ManualDownloadRecordAndTagPromotionPages()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig { FeedFeatures = FeedFeatures.PackageDownloadStatistics });
        var (target, targetId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var digest = await PushImageAsync(feed + "/manual/app", "1.0.0");
        var repositoryId = DB.DockerImages_GetRepositoryByName(feedId, "manual/app").DockerRepository_Id;
        using var browser = await app.SignInAsync();

        var url = $"containers/add-download?FeedId={feedId}&RepositoryName=manual/app&Tag=1.0.0";
        var html = await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK);
        await ReadAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(html, "Add Manual Download"), "click",
            ("ah1", "tester"), ("ah2", "127.0.0.5"), ("ah3", "curl/8.0"))), HttpStatusCode.OK);
        Assert.Contains("tester at 127.0.0.5", await ReadAsync(await browser.GetAsync($"containers/tags/{feed}/manual/app/1.0.0/usage"), HttpStatusCode.OK));

        url = $"docker-pages/tags/promote?RepositoryId={repositoryId}&Tag=1.0.0";
        html = await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK);
        var promoted = await ReadAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(html, "Promote"), "click",
            (Name(html, "<select[^>]*>"), targetId.ToString()), (Name(html, "<textarea[^>]*>"), "release"))), HttpStatusCode.OK);
        Assert.DoesNotContain("An error occurred", promoted);
        Assert.Equal(digest, DB.DockerImages_GetImage(targetId, "manual/app", "1.0.0").Image_Digest);
        Assert.Equal(digest, DB.DockerImages_GetImage(feedId, "manual/app", "1.0.0").Image_Digest);
    }

    [Fact]
    public async Task PromotionFollowsTheFeedsPipelineAndStopsWhereItIsTurnedOff()
    {
        var (_, otherId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var (_, pipelineId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig { PromoteToFeedId = pipelineId });
        var (closed, closedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig { PromoteToFeedId = -1 });
        var digest = await PushImageAsync(feed + "/pipe/app", "1.0.0");
        await PushImageAsync(closed + "/pipe/app", "1.0.0");
        using var browser = await app.SignInAsync();

        // The feed's pipeline target wins over a feed posted in the (hidden) list.
        var url = $"docker-pages/tags/promote?RepositoryId={DB.DockerImages_GetRepositoryByName(feedId, "pipe/app").DockerRepository_Id}&Tag=1.0.0";
        var html = await ReadAsync(await browser.GetAsync(url), HttpStatusCode.OK);
        await ReadAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm(ButtonId(html, "Promote"), "click", (Name(html, "<select[^>]*>"), otherId.ToString()))), HttpStatusCode.OK);
        Assert.Equal(digest, DB.DockerImages_GetImage(pipelineId, "pipe/app", "1.0.0").Image_Digest);
        Assert.Null(DB.DockerImages_GetImage(otherId, "pipe/app", "1.0.0"));

        // A feed that turned promotion off refuses the bulk dialog.
        var image = DB.DockerImages_GetImage(closedId, "pipe/app", "1.0.0");
        var dialog = await ReadAsync(await browser.PostAsync("containers/bulk-promote", LicensedWebApplication.PageForm("", "", ("ids", $"{closedId}:{image.DockerImage_Id}:1.0.0"))), HttpStatusCode.OK);
        Assert.Contains("This image registry has disabled package promotion.", dialog);
    }
}
