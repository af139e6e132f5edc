using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.ScheduledTasks.Maven;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Connectors between two Universal feeds of the running server, signed in as Admin behind the
/// licence: the connector pages (create, list, view, delete, attach and detach, filter rules),
/// the feed's endpoint through a connector (list, download and cache, filters, credentials, a
/// remote that is down) and the cache check runner.
/// </summary>
[Collection("shared configuration")]
public sealed class ConnectorsTests : IClassFixture<LicensedWebApplication>
{
    /// <summary>
    /// One header value is shared by every client made by Client(), so each feed request is signed
    /// in as Admin.
    /// </summary>
    private static readonly AuthenticationHeaderValue AdminBasic = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));
    private readonly LicensedWebApplication app;

    public ConnectorsTests(LicensedWebApplication app)
    {
        this.app = app;
        // As `proget run` does at its start: log messages go to the LogMessages table.
        Logger.TryAddMessenger<DatabaseErrorMessenger>();
    }

    // connector pages

    [Fact]
    public async Task CreateListViewAndDeleteAConnector()
    {
        var (source, _) = await CreateFeedWithPackageAsync("remote-pkg", "1.0.0");
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        using var http = await this.app.SignInAsync();

        // The select page must link to the Universal create form.
        Assert.Contains("/connectors/create?FeedType=Universal", await GetPageAsync(http, "connectors/select"));
        var url = "connectors/create?FeedType=Universal";
        var page = await GetPageAsync(http, url);
        var name = "conn-" + Guid.NewGuid().ToString("N")[..6];
        // The form's fields are found by their attributes: the 100-long input takes the name and
        // the 250-long input the URL. The select whose first option is anonymous is set to basic,
        // and the select2 list picks the feed.
        await PostButtonAsync(http, url, "Save", page,
            (InputName(page, @"maxlength=""100"""), name),
            (InputName(page, @"maxlength=""250"""), this.RemoteUrl(source)),
            (Regex.Match(page, @"<select id=""(\w+)""[^>]*>\s*<option value=""anonymous""").Groups[1].Value, "basic"),
            (InputName(page, @"type=""text""[^>]*placeholder=""not required"""), "Admin"),
            (InputName(page, @"type=""password"""), "Admin"),
            (InputName(page, @"type=""number"""), "10"),
            (Regex.Match(page, @"<select id=""(\w+)"" class=""select2""").Groups[1].Value, feedId.ToString()));

        var connector = Assert.Single(DB.Connectors_GetConnectors(), c => c.Connector_Name == name);
        Assert.Equal(("Universal", this.RemoteUrl(source)), (connector.FeedType_Name, connector.Connector_Url));
        // The save both creates the connector and attaches it to the chosen feed, and nothing else
        // is attached.
        Assert.Equal([connector.Connector_Id], DB.Feeds_GetFeedConnectors(feedId).Select(c => c.Connector_Id));
        Assert.Equal("Admin", ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml).UserName);

        Assert.Contains(name, await GetPageAsync(http, "connectors"));
        var view = await GetPageAsync(http, $"connector/connector?ConnectorId={connector.Connector_Id}");
        Assert.Contains(this.RemoteUrl(source), view);
        Assert.Contains(feed, view);

        await PostButtonAsync(http, $"connectors/delete?ConnectorId={connector.Connector_Id}", "Delete Connector");
        Assert.Null(DB.Connectors_GetConnector(connector.Connector_Id));
        // Deleting the connector also drops its attachment to the feed.
        Assert.Empty(DB.Feeds_GetFeedConnectors(feedId));
    }

    [Fact]
    public async Task EditingAMavenConnectorClearsItsExactMatchOption()
    {
        var name = "to-" + Guid.NewGuid().ToString("N")[..8];
        // Nothing is fetched from this URL; only the saved configuration is checked.
        var remote = new Uri(this.app.BaseAddress, "maven2/remote").ToString();
        var connectorId = DB.Connectors_CreateOrUpdateConnector("Maven", name, remote, new ConnectorConfig { ExactMatchOnly = true }.ToXml()).GetValueOrDefault();
        using var http = await this.app.SignInAsync();

        // The Maven box is left unchecked, so the browser does not post it.
        var url = $"connectors/create?ConnectorId={connectorId}&FeedType=Maven";
        var page = await GetPageAsync(http, url);
        await PostButtonAsync(http, url, "Save", page,
            (InputName(page, @"maxlength=""100"""), name),
            (InputName(page, @"maxlength=""250"""), remote),
            (InputName(page, @"type=""number"""), "10"));

        // An unposted checkbox clears the option altogether, so the saved value is null, not
        // false.
        Assert.Null(ConnectorConfig.FromXml(DB.Connectors_GetConnector(connectorId).ConnectorConfiguration_Xml).ExactMatchOnly);
    }

    [Fact]
    public async Task AttachAndDetachAConnector()
    {
        var (source, _) = LicensedWebApplication.CreateFeed();
        var (_, feedId) = LicensedWebApplication.CreateFeed();
        var (_, otherFeedId) = LicensedWebApplication.CreateFeed();
        // The connector starts attached to no feed, so both attachments below come from the pages.
        var connectorId = this.CreateConnector(source);
        using var http = await this.app.SignInAsync();

        // The feed's page offers the connectors of its type; the connector's page offers the feeds.
        var url = $"connectors/add-feed-connector?FeedId={feedId}";
        var page = await GetPageAsync(http, url);
        await PostButtonAsync(http, url, "Save", page, (SelectName(page), connectorId.ToString()));
        url = $"connectors/add-additional-feed-connector?ConnectorId={connectorId}";
        page = await GetPageAsync(http, url);
        await PostButtonAsync(http, url, "Save", page, (SelectName(page), otherFeedId.ToString()));
        Assert.Equal([connectorId], DB.Feeds_GetFeedConnectors(feedId).Select(c => c.Connector_Id));
        Assert.Equal([connectorId], DB.Feeds_GetFeedConnectors(otherFeedId).Select(c => c.Connector_Id));

        await PostButtonAsync(http, $"connectors/delete-feed-connector?FeedId={feedId}&ConnectorId={connectorId}", "Delete Connector");
        Assert.Empty(DB.Feeds_GetFeedConnectors(feedId));
        // Detaching from one feed leaves the other feed's attachment in place.
        Assert.Single(DB.Feeds_GetFeedConnectors(otherFeedId));
    }

    [Fact]
    public async Task FilterRulesAllowAndBlockByNameAndWildcard()
    {
        var (source, _) = await CreateFeedWithPackageAsync("lib-core", "1.0.0");
        await AddPackageAsync(source, "lib-secret", "1.0.0");
        await AddPackageAsync(source, "app-other", "1.0.0");
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var connectorId = this.CreateConnector(source, feedId);
        using var http = await this.app.SignInAsync();

        var url = $"connectors/add-filter-rule?ConnectorId={connectorId}";
        foreach (var (filter, behavior) in new[] { ("lib-core", "allow"), ("lib-*", "block") })
        {
            var page = await GetPageAsync(http, url);
            await PostButtonAsync(http, url, "Save", page, (InputName(page, @"maxlength=""200"""), filter), (SelectName(page), behavior));
        }
        // Filtered packages are kept from downloads and lists alike.
        url = $"connectors/configure-filtering?ConnectorId={connectorId}";
        var filtering = await GetPageAsync(http, url);
        // The filter mode select takes the enum member's name as its value.
        await PostButtonAsync(http, url, "Save", filtering, (SelectName(filtering), nameof(ConnectorFilterMode.FullyExcluded)));
        var config = ConnectorConfig.FromXml(DB.Connectors_GetConnector(connectorId).ConnectorConfiguration_Xml);
        Assert.Equal(["lib-core"], config.AllowFilter);
        Assert.Equal(["lib-*"], config.DenyFilter);
        Assert.Equal(ConnectorFilterMode.FullyExcluded, config.FilterMode);
        // The connectors list shows block rules prefixed with "!".
        Assert.Contains("!lib-*", await GetPageAsync(http, "connectors"));

        using var client = this.Client();
        // The name allowed by itself outranks the blocking wildcard; a name no rule names is allowed.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"upack/{feed}/download/lib-core/1.0.0")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"upack/{feed}/download/lib-secret/1.0.0")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"upack/{feed}/download/app-other/1.0.0")).StatusCode);
    }

    [Fact]
    public async Task BlockDownloadsOnlyShowsTheFilteredPackageButRefusesItsDownload()
    {
        var (source, _) = await CreateFeedWithPackageAsync("lib-secret", "1.0.0");
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var config = new ConnectorConfig { UserName = "Admin", Password = "Admin", DenyFilter = ["lib-*"], FilterMode = ConnectorFilterMode.PreventDownloadsOnly };
        // Downloads-only filtering keeps the package listed but refuses its download.
        DB.Feeds_AddFeedConnector(feedId, DB.Connectors_CreateOrUpdateConnector("Universal", "to-" + source, this.RemoteUrl(source), config.ToXml()).GetValueOrDefault());
        using var http = await this.app.SignInAsync();
        using var client = this.Client();

        var page = await GetPageAsync(http, $"feeds/{feed}");
        // The feed page loads its package list in a second request. Its id is read from the page's
        // AhWeb.PartialRender call and passed back as __AhPartialRender.
        Assert.Contains("lib-secret", await GetPageAsync(http, $"feeds/{feed}?__AhPartialRender=" + Regex.Match(page, @"AhWeb\.PartialRender\('(\w+)'\)").Groups[1].Value));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"upack/{feed}/download/lib-secret/1.0.0")).StatusCode);
    }

    [Fact]
    public async Task BulkEditReplacesTheFilterRules()
    {
        var (source, _) = LicensedWebApplication.CreateFeed();
        var (_, feedId) = LicensedWebApplication.CreateFeed();
        var connectorId = this.CreateConnector(source, feedId);
        using var http = await this.app.SignInAsync();

        // One rule a line, block rules marked with "!"; a lone "!" is skipped.
        var url = $"connectors/edit-filter-rules?ConnectorId={connectorId}";
        var page = await GetPageAsync(http, url);
        var area = Regex.Match(page, @"<textarea id=""(\w+)""").Groups[1].Value;
        await PostButtonAsync(http, url, "Save", page, (area, "lib-core\n!lib-*\n!\n  app-*  "));
        var config = ConnectorConfig.FromXml(DB.Connectors_GetConnector(connectorId).ConnectorConfiguration_Xml);
        // Surrounding spaces are trimmed from each line, and the lone "!" produced no rule on
        // either list.
        Assert.Equal(["lib-core", "app-*"], config.AllowFilter);
        Assert.Equal(["lib-*"], config.DenyFilter);
        // The edit page lists block rules first, then allow rules in their saved order. The
        // textarea content is HTML-encoded, hence the decode before matching.
        Assert.Contains("!lib-*\nlib-core\napp-*", WebUtility.HtmlDecode(await GetPageAsync(http, url)));
    }

    // through a connector

    [Fact]
    public async Task FeedListsTheRemotePackagesAndCachesADownload()
    {
        var (source, _) = await CreateFeedWithPackageAsync("remote-tool", "2.0.0");
        var (feed, feedId) = await CreateFeedWithPackageAsync("own-tool", "1.0.0");
        this.CreateConnector(source, feedId);
        using var client = this.Client();

        var listed = JsonDocument.Parse(await client.GetStringAsync($"upack/{feed}/packages")).RootElement.EnumerateArray()
            .Select(p => (p.GetProperty("name").GetString(), p.GetProperty("version").GetString())).Order().ToList();
        Assert.Equal([("own-tool", "1.0.0"), ("remote-tool", "2.0.0")], listed);

        var download = await client.GetAsync($"upack/{feed}/download/remote-tool/2.0.0");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        // The download must be a real package archive carrying its upack.json.
        using (var zip = new ZipArchive(await download.Content.ReadAsStreamAsync()))
            Assert.Contains(zip.Entries, e => e.FullName == "upack.json");
        // The download through the connector leaves a cached copy in the local feed.
        var cached = Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId), v => v.Package_Name == "remote-tool");
        Assert.True(cached.Cached_Indicator);
    }

    [Fact]
    public async Task ConnectorSendsItsCredentials()
    {
        var (source, _) = await CreateFeedWithPackageAsync("guarded", "1.0.0");
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var connectorId = this.CreateConnector(source, feedId, password: "wrong");
        using var client = this.Client();

        // The remote refuses the wrong password: the feed has only its own (no) packages.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"upack/{feed}/download/guarded/1.0.0")).StatusCode);

        var connector = DB.Connectors_GetConnector(connectorId);
        // Passing the id updates the existing connector, keeping its name and URL, with working
        // credentials.
        DB.Connectors_CreateOrUpdateConnector(connector.FeedType_Name, connector.Connector_Name, connector.Connector_Url, new ConnectorConfig { UserName = "Admin", Password = "Admin" }.ToXml(), connectorId);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"upack/{feed}/download/guarded/1.0.0")).StatusCode);
    }

    [Fact]
    public async Task RemoteDownLogsTheErrorAndTheFeedServesItsOwn()
    {
        var (feed, feedId) = await CreateFeedWithPackageAsync("own-only", "1.0.0");
        // A free port has nothing listening on it, so the connector gets "Connection refused"
        // instead of a timeout.
        var down = $"http://127.0.0.1:{LicensedWebApplication.FreePort()}/upack/nowhere";
        var connectorId = DB.Connectors_CreateOrUpdateConnector("Universal", "down-" + Guid.NewGuid().ToString("N")[..6], down, new ConnectorConfig().ToXml());
        DB.Feeds_AddFeedConnector(feedId, connectorId);
        using var http = await this.app.SignInAsync();

        // The feed's package list, as its page loads it after the page.
        var page = await GetPageAsync(http, $"feeds/{feed}");
        var list = await GetPageAsync(http, $"feeds/{feed}?__AhPartialRender=" + Regex.Match(page, @"AhWeb\.PartialRender\('(\w+)'\)").Groups[1].Value);
        Assert.Contains("own-only", list);
        Assert.Contains("One or more connectors could not be searched: Connection refused", Text(list));
    }

    [Fact]
    public async Task NuGetFeedSearchesTheRemoteAndCachesADownload()
    {
        var (source, feed, feedId) = CreateFeedPair(FeedTypes.NuGet);
        using var client = this.Client();
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await NuGetFeedTests.PushAsync(client, source + "/", NuGetFeedTests.Nupkg("Remote.Lib", "2.0.0"), "Admin:Admin"));
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await NuGetFeedTests.PushAsync(client, feed + "/", NuGetFeedTests.Nupkg("Own.Lib", "1.0.0"), "Admin:Admin"));
        this.CreateConnector(FeedTypes.NuGet, $"nuget/{source}/v3/index.json", feedId);

        var search = await FeedRequests.GetJsonAsync(client, $"nuget/{feed}/v3/search?q=lib");
        Assert.Equal(["Own.Lib", "Remote.Lib"], search.GetProperty("data").EnumerateArray().Select(p => p.GetProperty("id").GetString()).Order());
        var download = await client.GetAsync($"nuget/{feed}/v3/flatcontainer/remote.lib/2.0.0/remote.lib.2.0.0.nupkg");
        await FeedRequests.AssertStatusAsync(HttpStatusCode.OK, download);
        Assert.True(Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId), v => v.Package_Name == "Remote.Lib").Cached_Indicator);
    }

    [Fact]
    public async Task NuGetV2ConnectorListsSearchesAndDownloads()
    {
        var (source, feed, feedId) = CreateFeedPair(FeedTypes.NuGet);
        using var client = this.Client();
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await NuGetFeedTests.PushAsync(client, source + "/", NuGetFeedTests.Nupkg("Remote.Old", "1.0.0"), "Admin:Admin"));
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await NuGetFeedTests.PushAsync(client, source + "/", NuGetFeedTests.Nupkg("Remote.Old", "2.0.0"), "Admin:Admin"));
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await NuGetFeedTests.PushAsync(client, feed + "/", NuGetFeedTests.Nupkg("Own.Old", "1.0.0"), "Admin:Admin"));
        this.CreateConnector(FeedTypes.NuGet, $"nuget/{source}/", feedId);

        var all = await FeedRequests.GetTextAsync(client, $"nuget/{feed}/Packages()?$filter=IsLatestVersion&$top=30");
        // Only titles directly followed by a summary element are taken.
        Assert.Equal(["Own.Old", "Remote.Old"], Regex.Matches(all, "<title type=\"text\">([^<]+)</title><summary").Select(m => m.Groups[1].Value).Order());
        var search = await FeedRequests.GetTextAsync(client, $"nuget/{feed}/Search()?$filter=IsLatestVersion&searchTerm='remote'&targetFramework=''&includePrerelease=false&$skip=0&$top=30");
        // Search with IsLatestVersion returns only the newest remote version, though both versions
        // exist on the remote.
        Assert.Equal(["2.0.0"], Regex.Matches(search, "<d:Version>([^<]+)</d:Version>").Select(m => m.Groups[1].Value));
        var byId = await FeedRequests.GetTextAsync(client, $"nuget/{feed}/FindPackagesById()?id='Remote.Old'&semVerLevel=2.0.0");
        // Looking a package up by id returns every remote version, not only the latest.
        Assert.Equal(["1.0.0", "2.0.0"], Regex.Matches(byId, "<d:Version>([^<]+)</d:Version>").Select(m => m.Groups[1].Value).Order());

        var download = await client.GetAsync($"nuget/{feed}/package/Remote.Old/1.0.0");
        await FeedRequests.AssertStatusAsync(HttpStatusCode.OK, download);
        using (var zip = new ZipArchive(await download.Content.ReadAsStreamAsync()))
            Assert.Contains("<version>1.0.0</version>", new StreamReader(zip.GetEntry("Remote.Old.nuspec")!.Open()).ReadToEnd());
        Assert.True(Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId), v => v.Package_Name == "Remote.Old").Cached_Indicator);
    }

    [Fact]
    public async Task NpmFeedSearchesTheRemoteAndCachesADownload()
    {
        var (source, feed, feedId) = CreateFeedPair(FeedTypes.Npm);
        using var client = this.Client();
        var tgz = NpmBowerFeedTests.Tarball("remote-pad", "2.0.0");
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"npm/{source}/remote-pad", NpmBowerFeedTests.PublishDocument("remote-pad", "2.0.0", tgz)));
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"npm/{feed}/own-pad", NpmBowerFeedTests.PublishDocument("own-pad", "1.0.0", NpmBowerFeedTests.Tarball("own-pad", "1.0.0"))));
        this.CreateConnector(FeedTypes.Npm, $"npm/{source}", feedId);

        var search = await FeedRequests.GetJsonAsync(client, $"npm/{feed}/-/v1/search?text=pad");
        Assert.Equal(["own-pad", "remote-pad"], search.GetProperty("objects").EnumerateArray().Select(o => o.GetProperty("package").GetProperty("name").GetString()).Order());
        var document = await FeedRequests.GetJsonAsync(client, $"npm/{feed}/remote-pad");
        // The tarball link points at the local feed, not the remote, so the download goes through
        // the connector and is cached.
        Assert.Equal(this.app.BaseAddress + $"npm/{feed}/remote-pad/-/remote-pad-2.0.0.tgz", document.GetProperty("versions").GetProperty("2.0.0").GetProperty("dist").GetProperty("tarball").GetString());
        // The tarball is served byte for byte as published to the remote.
        Assert.Equal(tgz, await client.GetByteArrayAsync($"npm/{feed}/remote-pad/-/remote-pad-2.0.0.tgz"));
        Assert.True(Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId), v => v.Package_Name == "remote-pad").Cached_Indicator);
    }

    [Fact]
    public async Task PypiFeedListsTheRemoteAndCachesADownload()
    {
        var (source, feed, feedId) = CreateFeedPair(FeedTypes.Pypi);
        using var client = this.Client();
        var wheel = MavenPypiTests.Wheel("remote-lib", "2.0.0");
        await FeedRequests.AssertStatusAsync(HttpStatusCode.OK, await client.PutAsync($"pypi/{source}/upload/remote_lib-2.0.0-py3-none-any.whl", new ByteArrayContent(wheel)));
        await FeedRequests.AssertStatusAsync(HttpStatusCode.OK, await client.PutAsync($"pypi/{feed}/upload/own_lib-1.0.0-py3-none-any.whl", new ByteArrayContent(MavenPypiTests.Wheel("own-lib", "1.0.0"))));
        this.CreateConnector(FeedTypes.Pypi, $"pypi/{source}/", feedId);

        var index = await FeedRequests.GetTextAsync(client, $"pypi/{feed}/simple/");
        Assert.Contains($"/pypi/{feed}/simple/own-lib/", index);
        Assert.Contains($"/pypi/{feed}/simple/remote-lib/", index);
        var link = Regex.Match(await FeedRequests.GetTextAsync(client, $"pypi/{feed}/simple/remote-lib/"), "href=\"([^\"#]+)").Groups[1].Value;
        // The link is absolute and HTML-encoded; the regex stops before any '#' fragment. Its path
        // is made relative so it resolves against the client's base address and the admin header
        // is sent.
        Assert.Equal(wheel, await client.GetByteArrayAsync(new Uri(WebUtility.HtmlDecode(link)).PathAndQuery.TrimStart('/')));
        Assert.True(Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId), v => v.Package_Name == "remote-lib").Cached_Indicator);
    }

    [Fact]
    public async Task MavenFeedMergesTheRemoteVersionsAndCachesADownload()
    {
        var (source, feed, feedId) = CreateFeedPair(FeedTypes.Maven2);
        using var client = this.Client();
        var jar = Encoding.UTF8.GetBytes("PK remote jar");
        // The remote holds 1.0.0 and the local feed 2.0.0, so the metadata must merge versions
        // from both sides.
        foreach (var (f, version, file) in new[] { (source, "1.0.0", jar), (feed, "2.0.0", "PK own jar"u8.ToArray()) })
        {
            await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"maven2/{f}/com/acme/widget/{version}/widget-{version}.jar", new ByteArrayContent(file)));
            await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"maven2/{f}/com/acme/widget/{version}/widget-{version}.pom", new StringContent($"<project><groupId>com.acme</groupId><artifactId>widget</artifactId><version>{version}</version></project>")));
        }
        this.CreateConnector(FeedTypes.Maven2, $"maven2/{source}", feedId);

        var metadata = await FeedRequests.GetTextAsync(client, $"maven2/{feed}/com/acme/widget/maven-metadata.xml");
        Assert.Equal(["1.0.0", "2.0.0"], Regex.Matches(metadata, "<version>([^<]+)</version>").Select(m => m.Groups[1].Value).Order());
        Assert.Equal(jar, await client.GetByteArrayAsync($"maven2/{feed}/com/acme/widget/1.0.0/widget-1.0.0.jar"));
        // Only the jar that was downloaded is marked cached; the remote pom and the feed's own
        // files are not.
        var cached = Data.Tables.MavenFeedPackageVersions_Extended.EnumerateRows(feedId).Where(v => v.Cached_Indicator).Select(v => (v.Package_Version, v.FileName_Text));
        Assert.Equal([("1.0.0", "widget-1.0.0.jar")], cached);
    }

    [Fact]
    public async Task CranConnectorStoresAndRecordsTheRemoteIndexFile()
    {
        var (source, feed, feedId) = CreateFeedPair(FeedTypes.Cran);
        using var client = this.Client();
        var package = CondaCranTests.SourcePackage("acmer", "1.0.2");
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"cran/{source}/", new ByteArrayContent(package)));
        var connectorId = this.CreateConnector(FeedTypes.Cran, $"cran/{source}", feedId);

        Assert.Contains("Package: acmer", await FeedRequests.GetTextAsync(client, $"cran/{feed}/src/contrib/PACKAGES"));
        Assert.Equal(package, await client.GetByteArrayAsync($"cran/{feed}/src/contrib/acmer_1.0.2.tar.gz"));
        // The index file on disk is keyed by connector id.
        Assert.True(File.Exists(CachedIndexFileMan.GetIndexFilePath(connectorId)));

        // The update recorded this server's index file, unlocked once done, with its last status.
        var row = Assert.Single(DB.ConnectorIndexFiles_GetConnectorIndexFiles(), r => r.Connector_Id == connectorId);
        // After the update the row is unlocked and keeps the status text of its last step.
        Assert.Equal((false, "Updating src/contrib index"), ((bool)row.Locked_Indicator, row.LastStatus_Text));
        using var http = await this.app.SignInAsync();
        var name = DB.Connectors_GetConnector(connectorId).Connector_Name;
        // Index files are listed per connector and per machine, so the row shows this machine's
        // name.
        Assert.Contains($"{name} ({Environment.MachineName}) Updating src/contrib index", Text(await GetPageAsync(http, "connectors/index-files")));
        Assert.Contains("The local index was last updated", await GetPageAsync(http, $"connector/connector?ConnectorId={connectorId}"));
    }

    [Fact]
    public async Task IndexFileRunnerUpdatesEachConnectorByItsOwnLastUpdate()
    {
        using var client = this.Client();
        var connectorIds = new List<int>();
        foreach (var name in new[] { "first", "second" })
        {
            var (source, _, feedId) = CreateFeedPair(FeedTypes.Cran);
            await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"cran/{source}/", new ByteArrayContent(CondaCranTests.SourcePackage(name, "1.0.0"))));
            // Both connectors share this poll rate; only their last updates differ.
            var config = new ConnectorConfig { UserName = "Admin", Password = "Admin", IndexPollRate = 60 };
            var connectorId = DB.Connectors_CreateOrUpdateConnector(FeedTypes.Cran, "to-" + source, new Uri(this.app.BaseAddress, $"cran/{source}").ToString(), config.ToXml()).GetValueOrDefault();
            DB.Feeds_AddFeedConnector(feedId, connectorId);
            connectorIds.Add(connectorId);
        }
        // The first connector's index was just updated; the second's never was, and the runner updates it.
        await ((ILocalIndexFileConnector)Connector.GetConnector(DB.Connectors_GetConnector(connectorIds[0]))).UpdateIndexAsync(CancellationToken.None);
        var first = Assert.Single(DB.ConnectorIndexFiles_GetConnectorIndexFiles(), r => r.Connector_Id == connectorIds[0]).Updated_Date;

        await RunAsync(new Service.TaskRunners.IndexFileUpdateTaskRunner());
        // The runner's subtasks outlive RunAsync, so wait up to ten seconds for the second
        // connector's row to appear unlocked. If it never does, the file check below fails instead
        // of the test hanging.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!DB.ConnectorIndexFiles_GetConnectorIndexFiles().Any(r => r.Connector_Id == connectorIds[1] && !r.Locked_Indicator) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.True(File.Exists(CachedIndexFileMan.GetIndexFilePath(connectorIds[1])));
        // An unchanged date for the first connector shows that the runner judged it by its own
        // recent update. It did not refresh every connector just because one was due.
        Assert.Equal(first, Assert.Single(DB.ConnectorIndexFiles_GetConnectorIndexFiles(), r => r.Connector_Id == connectorIds[0]).Updated_Date);
    }

    [Fact]
    public async Task MavenConnectorDownloadsTheRemoteMavenIndex()
    {
        var (source, feed, feedId) = CreateFeedPair(FeedTypes.Maven2);
        using var client = this.Client();
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"maven2/{source}/com/acme/indexed/1.0.0/indexed-1.0.0.jar", new ByteArrayContent("PK jar"u8.ToArray())));
        await FeedRequests.AssertStatusAsync(HttpStatusCode.Created, await client.PutAsync($"maven2/{source}/com/acme/indexed/1.0.0/indexed-1.0.0.pom", new StringContent("<project><groupId>com.acme</groupId><artifactId>indexed</artifactId><version>1.0.0</version></project>")));
        // The remote feed's index, as its scheduled task builds it.
        var sourceId = Feed.GetFeed(source).FeedId;
        // The schedule never fires during the test. The task only has to exist so an execution can
        // be created for it and run directly.
        DB.Context.Default.ScheduledTasks_CreateScheduledTask(typeCode: "BuildMavenFeedIndex", cron: "0 0 2 * * ?", enabled: true, Feed_Id: sourceId);
        var build = Assert.Single(DB.ScheduledTasks_GetScheduledTasks(), t => t.Feed_Id == sourceId && t.ScheduledTaskType_Code == "BuildMavenFeedIndex");
        await RunExecutionAsync(DB.Executions_CreateExecution(DateTime.UtcNow, "T", scheduledTask_Id: build.ScheduledTask_Id, feedId: sourceId).GetValueOrDefault());
        var connectorId = this.CreateConnector(FeedTypes.Maven2, $"maven2/{source}", feedId);
        using var http = await this.app.SignInAsync();

        var url = $"connectors/maven-index-download?ConnectorId={connectorId}";
        var page = await GetPageAsync(http, url);
        Assert.Contains("No local index file", page);
        var download = Regex.Match(page, @"<a id=""(\w+)""[^>]*>\[download\]</a>").Groups[1].Value;
        // The response is not checked; the queued execution below is what the click must produce.
        await http.PostAsync(url, LicensedWebApplication.PageForm(download, "click"));
        var task = FullMavenConnectorIndexScheduledTask.GetOrCreateTask(DB.Connectors_GetConnector(connectorId));
        // The click must queue exactly one pending execution of the connector's index task. It is
        // then run here instead of waiting for the service.
        await RunExecutionAsync(Assert.Single(DB.Executions_GetExecutions(scheduledTaskId: task.ScheduledTask_Id, executionStatuses: "P")).Execution_Id);
        Assert.Contains("Local index file created", await GetPageAsync(http, url));
    }

    /// <summary>
    /// An execution run as the service's dispatcher runs it; it must succeed. Returns its log.
    /// </summary>
    internal static async Task<string> RunExecutionAsync(int executionId)
    {
        // The execution is marked begun before it runs, as the dispatcher does.
        await DB.Executions_BeginExecutionAsync(executionId);
        using (var active = await Service.Executions.ActiveExecution.CreateAsync(DB.Executions_GetExecution(executionId)))
            await active.ExecuteAsync();
        // Log entries are stored as UTF-8 bytes.
        var log = string.Join("\n", DB.Context.Default.Executions_GetPartialExecutionLog(executionId).Select(e => Encoding.UTF8.GetString(e.LogEntry_Text)));
        // On failure the assert message carries the whole execution log.
        Assert.True(DB.Executions_GetExecution(executionId).ExecutionStatus_Code == "S", log);
        return log;
    }

    // health and cache

    [Fact]
    public async Task MetadataCacheAndTheCacheCheckRunner()
    {
        var (source, _) = await CreateFeedWithPackageAsync("cached-meta", "1.0.0");
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        var connectorId = this.CreateConnector(source, feedId);
        using var http = await this.app.SignInAsync();
        using var client = this.Client();

        var url = $"connectors/configure-metadata-cache?ConnectorId={connectorId}";
        var page = await GetPageAsync(http, url);
        var numbers = Regex.Matches(page, @"<input id=""(\w+)"" type=""number""").Select(m => m.Groups[1].Value).ToList();
        // The cache checkbox has a fixed id, unlike the number inputs, which are taken in page
        // order. The second number shows up as the request count on the connectors page.
        await PostButtonAsync(http, url, "Save", page, ("chkMetadataCacheEnabled", "true"), (numbers[0], "5"), (numbers[1], "100"));
        Assert.Contains("cached-meta", await client.GetStringAsync($"upack/{feed}/packages"));
        // One list request through the connector leaves exactly one cached response.
        var cached = Assert.Single(DB.Connectors_GetCachedResponses(connectorId));
        Assert.Contains("100 requests for", await GetPageAsync(http, "connectors"));
        Assert.Contains($"upack/{source}/packages", await GetPageAsync(http, $"connectors/metadata-cache?ConnectorId={connectorId}"));

        // A fresh response stays; once the cache is turned off the runner purges every response.
        await RunAsync(new Service.TaskRunners.ConnectorCacheCheckRunner());
        // A response still within its time survives a runner pass while the cache is enabled.
        Assert.Single(DB.Connectors_GetCachedResponses(connectorId));
        // Reposting the old page with no fields leaves the checkbox unposted, which turns the
        // metadata cache off. The control ids from the first load still apply.
        await PostButtonAsync(http, url, "Save", page);
        Assert.False(ConnectorConfig.FromXml(DB.Connectors_GetConnector(connectorId).ConnectorConfiguration_Xml).MetadataCacheEnabled);
        await RunAsync(new Service.TaskRunners.ConnectorCacheCheckRunner());
        // The purge runs in a subtask after RunAsync returns, so poll for the empty cache with a
        // ten-second limit instead of asserting at once.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DB.Connectors_GetCachedResponses(connectorId).Count > 0 && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.Empty(DB.Connectors_GetCachedResponses(connectorId));
    }

    [Fact]
    public async Task ConnectorWarningIsLoggedAndShownOnTheConnectorsPage()
    {
        var (source, _) = await CreateFeedWithPackageAsync("stale-meta", "1.0.0");
        var (feed, feedId) = LicensedWebApplication.CreateFeed();
        // With zero minutes every cached response is already stale. The second list request
        // therefore goes to the remote and falls back to the cache only because the remote fails.
        var config = new ConnectorConfig { UserName = "Admin", Password = "Admin", MetadataCacheEnabled = true, MetadataCacheMinutes = 0 };
        var connectorId = DB.Connectors_CreateOrUpdateConnector("Universal", "stale-" + feed, this.RemoteUrl(source), config.ToXml()).GetValueOrDefault();
        DB.Feeds_AddFeedConnector(feedId, connectorId);
        using var client = this.Client();
        Assert.Contains("stale-meta", await client.GetStringAsync($"upack/{feed}/packages"));

        // The remote goes away (same path, another port): the stale cached copy is served, with a warning.
        DB.Connectors_CreateOrUpdateConnector("Universal", "stale-" + feed, $"http://127.0.0.1:{LicensedWebApplication.FreePort()}/upack/{source}", null, connectorId);
        Assert.Contains("stale-meta", await client.GetStringAsync($"upack/{feed}/packages"));

        var message = Assert.Single(DB.LogMessages_GetMessages(top: 10, connectorId: connectorId));
        // The level is compared as an int, the type the log row stores.
        Assert.Equal(($"Unable to GET from connector \"stale-{feed}\"; using cached copy.", (int)MessageLevel.Warning), (message.Message_Text, message.Message_Level));
        using var http = await this.app.SignInAsync();
        Assert.Matches($"stale-{feed} [^|]* 1 message \\(last ", Text(await GetPageAsync(http, "connectors")));
        Assert.Contains("1 message (last ", await GetPageAsync(http, $"connector/connector?ConnectorId={connectorId}"));
    }

    /// <summary>
    /// One run of the runner as the service's task runner manager makes it; its subtasks run on.
    /// </summary>
    private static Task RunAsync(Privobex.TaskRunner runner)
    {
        // TaskRunner.RunAsync is not public, so it is called by reflection with a null first
        // argument and no cancellation. The returned task ends when this run ends, but subtasks it
        // started may still be working, so callers poll the database afterwards.
        return (Task)typeof(Privobex.TaskRunner).GetMethod("RunAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(runner, [null, CancellationToken.None])!;
    }

    private HttpClient Client()
    {
        var http = this.app.CreateClient();
        http.DefaultRequestHeaders.Authorization = AdminBasic;
        return http;
    }

    private string RemoteUrl(string feedName) => new Uri(this.app.BaseAddress, "upack/" + feedName).ToString();

    /// <summary>
    /// A connector of a feed type to a path of this server, attached to the feed.
    /// </summary>
    private int CreateConnector(string feedType, string path, int feedId)
    {
        var config = new ConnectorConfig { UserName = "Admin", Password = "Admin" };
        // Connectors made this way get random names, since one remote path may back several of
        // them.
        var connectorId = DB.Connectors_CreateOrUpdateConnector(feedType, "to-" + Guid.NewGuid().ToString("N")[..8], new Uri(this.app.BaseAddress, path).ToString(), config.ToXml()).GetValueOrDefault();
        DB.Feeds_AddFeedConnector(feedId, connectorId);
        return connectorId;
    }

    /// <summary>
    /// A connector to another feed of this server, made as the connector pages make it, and attached
    /// to the feed when one is given.
    /// </summary>
    private int CreateConnector(string sourceFeed, int? feedId = null, string password = "Admin")
    {
        var config = new ConnectorConfig { UserName = "Admin", Password = password };
        // The name is built from the remote feed's name, so it is unique only while feed names
        // are.
        var connectorId = DB.Connectors_CreateOrUpdateConnector("Universal", "to-" + sourceFeed, this.RemoteUrl(sourceFeed), config.ToXml()).GetValueOrDefault();
        if (feedId != null)
            DB.Feeds_AddFeedConnector(feedId, connectorId);
        return connectorId;
    }

    /// <summary>
    /// A remote feed and a feed of the same type, as the create-feed page makes them.
    /// </summary>
    private static (string Source, string Feed, int FeedId) CreateFeedPair(string feedType)
    {
        var (source, feed) = ("cs" + Guid.NewGuid().ToString("N")[..8], "cf" + Guid.NewGuid().ToString("N")[..8]);
        FeedRequests.CreateFeed(source, feedType);
        return (source, feed, FeedRequests.CreateFeed(feed, feedType));
    }

    private static async Task<(string Name, int Id)> CreateFeedWithPackageAsync(string package, string version)
    {
        var feed = LicensedWebApplication.CreateFeed();
        await AddPackageAsync(feed.Name, package, version);
        return feed;
    }

    internal static async Task AddPackageAsync(string feedName, string name, string version)
    {
        using var buffer = new MemoryStream();
        // The archive must be disposed before the buffer is read, because that writes the zip's
        // closing records. leaveOpen keeps the buffer usable afterwards, and it is rewound to zero
        // before the feed reads it.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("upack.json").Open()))
            w.Write(JsonSerializer.Serialize(new { name, version }));
        // The feed object is disposed once the package is added.
        using var feed = (Feeds.Universal.UPackFeed)Feed.GetFeed(feedName);
        buffer.Position = 0;
        await feed.AddPackageAsync(buffer);
    }

    private static string InputName(string page, string attributes)
    {
        // Control ids are generated, so inputs are found by the first tag carrying the given
        // attributes. An assert gives a clear message when the markup changes.
        var m = Regex.Match(page, @"<input id=""(\w+)""[^>]*" + attributes);
        Assert.True(m.Success, "No input " + attributes);
        return m.Groups[1].Value;
    }

    /// <summary>
    /// A page's text as a browser shows it.
    /// </summary>
    private static string Text(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ");

    private static string SelectName(string page) => Regex.Match(page, @"<select id=""(\w+)""").Groups[1].Value;

    private static async Task<string> PostButtonAsync(HttpClient http, string url, string buttonText, string? page = null, params (string Name, string Value)[] fields)
    {
        page ??= await GetPageAsync(http, url);
        // Buttons are anchors with generated ids. Find the one whose text matches, then post a
        // "click" event on its id together with the field values.
        var button = Regex.Match(page, @"<a id=""(\w+)""[^>]*>" + Regex.Escape(buttonText) + "</a>");
        Assert.True(button.Success, $"No button {buttonText} on {url}: {page}");
        var answer = await ReadOkAsync(await http.PostAsync(url, LicensedWebApplication.PageForm(button.Groups[1].Value, "click", fields)), url);
        // A rejected form still comes back as 200 with the page redrawn, so only the missing
        // validation-error marker shows the save was accepted.
        Assert.DoesNotContain("validation-error", answer);
        return answer;
    }

    private static async Task<string> GetPageAsync(HttpClient http, string url) => await ReadOkAsync(await http.GetAsync(url), url);

    private static async Task<string> ReadOkAsync(HttpResponseMessage response, string url)
    {
        var body = await response.Content.ReadAsStringAsync();
        // The failure message carries the status and the body with its tags stripped.
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {Regex.Replace(body, "<[^>]*>", " ")}");
        return body;
    }
}
