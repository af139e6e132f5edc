using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.Tests;

/// <summary>
/// RubyGems (/rubygems/{feed}/) and Cargo (/cargo/{feed}/) feed endpoints, with the requests gem and
/// cargo send; the packages are made in the test.
/// </summary>
[Collection("shared configuration")]
public sealed class RubyGemsCargoTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    private HttpClient Client(string? apiKey = "Admin:Admin")
    {
        var http = app.CreateClient();
        if (apiKey != null)
            http.DefaultRequestHeaders.Add("X-ApiKey", apiKey);
        return http;
    }

    private static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
            gz.Write(data);
        return ms.ToArray();
    }

    private static byte[] Gunzip(byte[] data)
    {
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        gz.CopyTo(ms);
        return ms.ToArray();
    }

    private static byte[] Tar(params (string Name, byte[] Data)[] files)
    {
        using var ms = new MemoryStream();
        using (var tar = new TarWriter(ms, TarEntryFormat.Ustar, true))
        {
            foreach (var (name, data) in files)
                tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
        }
        return ms.ToArray();
    }

    /// <summary>
    /// A page's multipart postback carrying one file (control ah1, button ah2), as a browser sends it.
    /// </summary>
    private static MultipartFormDataContent UploadForm(string fileName, byte[] file)
    {
        var form = new MultipartFormDataContent { { new StringContent("ah2"), "__AhEventTarget" }, { new StringContent("click"), "__AhEventName" } };
        form.Add(new ByteArrayContent(file), "ah1", fileName);
        return form;
    }

    private static async Task<string> PageAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, System.Text.RegularExpressions.Regex.Match(text, "<main>.*", System.Text.RegularExpressions.RegexOptions.Singleline) is { Success: true } main ? main.Value : text);
        return text;
    }

    #region RubyGems

    /// <summary>
    /// A .gem as `gem build` makes it: a tar of metadata.gz (the gzipped YAML specification) and
    /// data.tar.gz (the files).
    /// </summary>
    private static byte[] Gem(string name, string version, string platform = "ruby", string dependencies = "[]")
    {
        var spec = $"""
            --- !ruby/object:Gem::Specification
            name: {name}
            version: !ruby/object:Gem::Version
              version: {version}
            platform: {platform}
            authors:
            - Ann Author
            bindir: bin
            date: 2024-01-02 00:00:00.000000000 Z
            dependencies: {dependencies}
            email: ann@example.org
            files:
            - lib/{name}.rb
            homepage: https://example.org/{name}
            licenses:
            - MIT
            metadata: {"{}"}
            require_paths:
            - lib
            required_ruby_version: !ruby/object:Gem::Requirement
              requirements:
              - - ">="
                - !ruby/object:Gem::Version
                  version: '0'
            required_rubygems_version: !ruby/object:Gem::Requirement
              requirements:
              - - ">="
                - !ruby/object:Gem::Version
                  version: '0'
            rubygems_version: 3.4.20
            specification_version: 4
            summary: The {name} gem
            test_files: []

            """;
        var data = Gzip(Tar(($"lib/{name}.rb", Encoding.UTF8.GetBytes($"puts '{name} {version}'\n"))));
        return Tar(("metadata.gz", Gzip(Encoding.UTF8.GetBytes(spec))), ("data.tar.gz", data));
    }

    private static Task<HttpResponseMessage> PushGemAsync(HttpClient http, string feed, byte[] gem)
    {
        var content = new ByteArrayContent(gem);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return http.PostAsync($"rubygems/{feed}/api/v1/gems", content);
    }

    [Fact]
    public async Task GemPushIndexesDownloadAndYank()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("RubyGems");
        using var http = this.Client();
        var gem = Gem("sparkle", "1.2.0");

        var push = await PushGemAsync(http, feed, gem);
        Assert.True(push.IsSuccessStatusCode, await push.Content.ReadAsStringAsync());

        Assert.Equal("---\nsparkle\n", await http.GetStringAsync($"rubygems/{feed}/names"));
        var versions = await http.GetStringAsync($"rubygems/{feed}/versions");
        Assert.Matches("^created_at: .*\n---\nsparkle 1.2.0 [0-9a-f]{32}\n$", versions);
        var info = await http.GetStringAsync($"rubygems/{feed}/info/sparkle");
        Assert.StartsWith("---\n1.2.0 |checksum:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(gem)).ToLowerInvariant(), info);

        // The Marshal indexes: gzipped (specs) or zlib-compressed (gemspec.rz) Ruby Marshal 4.8 dumps.
        var specs = Gunzip(await http.GetByteArrayAsync($"rubygems/{feed}/specs.4.8.gz"));
        Assert.Equal(new byte[] { 4, 8 }, specs[..2]);
        Assert.Contains("sparkle", Encoding.UTF8.GetString(specs));
        Assert.Contains("sparkle", Encoding.UTF8.GetString(Gunzip(await http.GetByteArrayAsync($"rubygems/{feed}/latest_specs.4.8.gz"))));
        Assert.DoesNotContain("sparkle", Encoding.UTF8.GetString(Gunzip(await http.GetByteArrayAsync($"rubygems/{feed}/prerelease_specs.4.8.gz"))));
        using (var zlib = new ZLibStream(new MemoryStream(await http.GetByteArrayAsync($"rubygems/{feed}/quick/Marshal.4.8/sparkle-1.2.0.gemspec.rz")), CompressionMode.Decompress))
        {
            var spec = new MemoryStream();
            zlib.CopyTo(spec);
            Assert.Equal(new byte[] { 4, 8 }, spec.ToArray()[..2]);
            Assert.Contains("Gem::Specification", Encoding.UTF8.GetString(spec.ToArray()));
        }

        Assert.Equal(gem, await http.GetByteArrayAsync($"rubygems/{feed}/gems/sparkle-1.2.0.gem"));

        var yank = await http.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"rubygems/{feed}/api/v1/gems/yank") { Content = new FormUrlEncodedContent([new("gem_name", "sparkle"), new("version", "1.2.0")]) });
        Assert.True(yank.IsSuccessStatusCode, await yank.Content.ReadAsStringAsync());
        Assert.False(Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Listed_Indicator);
    }

    [Fact]
    public async Task GemPushWithAKeyThatMayNotOverwriteKeepsTheStoredVersion()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("RubyGems");
        var key = Privobex.ProGet.ApiKeys.ProGetApiKey.GenerateKey();
        Privobex.ProGet.ApiKeys.ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "gem key", null, null, new Privobex.ProGet.ApiKeys.FeedApiKeyOptions([feedId], [], true, true, false, false), null);
        using var http = this.Client(key);
        var gem = Gem("steadfast", "1.0.0");

        Assert.True((await PushGemAsync(http, feed, gem)).IsSuccessStatusCode);
        var changed = Gem("steadfast", "1.0.0", dependencies: "[]\n# changed");
        var again = await PushGemAsync(http, feed, changed);
        Assert.False(again.IsSuccessStatusCode);
        Assert.Equal(gem, await http.GetByteArrayAsync($"rubygems/{feed}/gems/steadfast-1.0.0.gem"));

        // A caller who may overwrite replaces the version.
        using var admin = this.Client();
        Assert.True((await PushGemAsync(admin, feed, changed)).IsSuccessStatusCode);
        Assert.Equal(changed, await http.GetByteArrayAsync($"rubygems/{feed}/gems/steadfast-1.0.0.gem"));
    }

    [Fact]
    public async Task PrereleaseSpecsTakeOnlyPrereleasesFromAConnector()
    {
        var (source, _) = LicensedWebApplication.CreateFeed("RubyGems");
        var (feed, feedId) = LicensedWebApplication.CreateFeed("RubyGems");
        using var http = this.Client();
        Assert.True((await PushGemAsync(http, source, Gem("steady", "3.0.0"))).IsSuccessStatusCode);
        Assert.True((await PushGemAsync(http, source, Gem("edgy", "3.1.0.pre"))).IsSuccessStatusCode);
        var connectorId = DB.Connectors_CreateOrUpdateConnector("RubyGems", "to-" + source, new Uri(app.BaseAddress, $"rubygems/{source}/").ToString(), new ConnectorConfig { UserName = "Admin", Password = "Admin" }.ToXml()).GetValueOrDefault();
        DB.Feeds_AddFeedConnector(feedId, connectorId);

        var prerelease = Encoding.UTF8.GetString(Gunzip(await http.GetByteArrayAsync($"rubygems/{feed}/prerelease_specs.4.8.gz")));
        Assert.Contains("edgy", prerelease);
        Assert.DoesNotContain("steady", prerelease);
    }

    [Fact]
    public async Task AnonymousPushIsRefusedAndYankNeedsDeleteWithNameAndVersion()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("RubyGems");
        using var anonymous = this.Client(null);
        var refused = await PushGemAsync(anonymous, feed, Gem("shy", "0.1.0"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Empty(DB.FeedPackageVersions_GetPackageVersions(feedId));

        using var http = this.Client();
        Assert.True((await PushGemAsync(http, feed, Gem("shy", "0.1.0"))).IsSuccessStatusCode);
        HttpRequestMessage Yank(HttpMethod method, params (string, string)[] fields) => new(method, $"rubygems/{feed}/api/v1/gems/yank") { Content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))) };
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.SendAsync(Yank(HttpMethod.Post, ("gem_name", "shy"), ("version", "0.1.0")))).StatusCode);
        var noVersion = await http.SendAsync(Yank(HttpMethod.Delete, ("gem_name", "shy")));
        Assert.Equal(HttpStatusCode.BadRequest, noVersion.StatusCode);
        Assert.Equal("Missing \"version\" form field.", await noVersion.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.SendAsync(Yank(HttpMethod.Delete, ("gem_name", "shy"), ("version", "9.9.9")))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(Yank(HttpMethod.Delete, ("gem_name", "shy"), ("version", "0.1.0")))).StatusCode);
        Assert.True(Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Listed_Indicator);
    }

    [Fact]
    public async Task PlatformGemIsKeptBesideTheRubyGemOfTheSameVersion()
    {
        var (feed, _) = LicensedWebApplication.CreateFeed("RubyGems");
        using var http = this.Client();
        var plain = Gem("native", "2.0.0");
        var linux = Gem("native", "2.0.0", platform: "x86_64-linux");
        Assert.True((await PushGemAsync(http, feed, plain)).IsSuccessStatusCode);
        Assert.True((await PushGemAsync(http, feed, linux)).IsSuccessStatusCode);

        Assert.Equal(plain, await http.GetByteArrayAsync($"rubygems/{feed}/gems/native-2.0.0.gem"));
        Assert.Equal(linux, await http.GetByteArrayAsync($"rubygems/{feed}/gems/native-2.0.0-x86_64-linux.gem"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"rubygems/{feed}/gems/native-2.0.0-java.gem")).StatusCode);
        var info = (await http.GetStringAsync($"rubygems/{feed}/info/native")).Split('\n');
        Assert.Contains(info, l => l.StartsWith("2.0.0 |"));
        Assert.Contains(info, l => l.StartsWith("2.0.0-x86_64-linux |"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"rubygems/{feed}/info/missing")).StatusCode);
    }

    [Fact]
    public async Task DependenciesApiAnswersOnlyWhenTheFeedTurnsItOn()
    {
        var (off, _) = LicensedWebApplication.CreateFeed("RubyGems");
        var (on, _) = LicensedWebApplication.CreateFeed("RubyGems", new Feeds.RubyGems.RubyGemsFeedConfig { EnableDependenciesApi = true });
        using var http = this.Client();
        var gem = Gem("needy", "1.0.0", dependencies: """

            - !ruby/object:Gem::Dependency
              name: helper
              requirement: !ruby/object:Gem::Requirement
                requirements:
                - - "~>"
                  - !ruby/object:Gem::Version
                    version: '1.2'
              type: :runtime
              prerelease: false
            """.Replace("\n", "\n            "));
        Assert.True((await PushGemAsync(http, off, gem)).IsSuccessStatusCode);
        Assert.True((await PushGemAsync(http, on, gem)).IsSuccessStatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"rubygems/{off}/api/v1/dependencies?gems=needy")).StatusCode);
        var dependencies = await http.GetByteArrayAsync($"rubygems/{on}/api/v1/dependencies?gems=needy");
        Assert.Equal(new byte[] { 4, 8 }, dependencies[..2]);
        var text = Encoding.UTF8.GetString(dependencies);
        Assert.Contains("needy", text);
        Assert.Contains("helper", text);
        Assert.Contains("~> 1.2", text);
    }

    [Fact]
    public async Task GemPagesShowPushAndUploadAddsTheGem()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("RubyGems");
        using var browser = await app.SignInAsync();
        Assert.Contains($"gems/add-gem/push?FeedId={feedId}", await PageAsync(await browser.GetAsync($"gems/add-gem?FeedId={feedId}")));
        Assert.Contains($"rubygems/{feed}", await PageAsync(await browser.GetAsync($"gems/add-gem/push?FeedId={feedId}")));
        var url = $"gems/add-gem/upload?FeedId={feedId}";
        Assert.Contains("type=\"file\" name=\"ah1\"", await PageAsync(await browser.GetAsync(url)));
        var gem = Gem("uploaded", "0.9.0");
        await PageAsync(await browser.PostAsync(url, UploadForm("uploaded-0.9.0.gem", gem)));
        Assert.Equal("uploaded", Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Name);
        using var http = this.Client();
        Assert.Equal(gem, await http.GetByteArrayAsync($"rubygems/{feed}/gems/uploaded-0.9.0.gem"));
        Assert.Contains("uploaded", await PageAsync(await browser.GetAsync($"gems/edit?FeedId={feedId}&GemName=uploaded")));
    }

    #endregion
    #region Cargo

    /// <summary>
    /// A .crate as `cargo package` makes it: a .tar.gz of name-version/ with Cargo.toml and the sources.
    /// </summary>
    private static byte[] Crate(string name, string version, string extraToml = "")
    {
        var toml = $"""
            [package]
            name = "{name}"
            version = "{version}"
            edition = "2021"
            description = "The {name} crate"
            license = "MIT"
            {extraToml}
            """;
        return Gzip(Tar(($"{name}-{version}/Cargo.toml", Encoding.UTF8.GetBytes(toml)), ($"{name}-{version}/src/lib.rs", Encoding.UTF8.GetBytes("pub fn answer() -> u32 { 42 }\n"))));
    }

    /// <summary>
    /// The body of `cargo publish`: the JSON metadata and the crate, each after its length (32-bit, little-endian).
    /// </summary>
    private static ByteArrayContent PublishBody(string name, string version, byte[] crate)
    {
        var json = Encoding.UTF8.GetBytes($$"""{"name":"{{name}}","vers":"{{version}}","deps":[],"features":{},"authors":[],"description":"The {{name}} crate","license":"MIT","badges":{},"links":null}""");
        using var ms = new MemoryStream();
        ms.Write(BitConverter.GetBytes((uint)json.Length));
        ms.Write(json);
        ms.Write(BitConverter.GetBytes((uint)crate.Length));
        ms.Write(crate);
        return new ByteArrayContent(ms.ToArray());
    }

    /// <summary>
    /// Cargo sends its registry token as the whole Authorization header.
    /// </summary>
    private HttpClient CargoClient(string? token = "Admin:Admin")
    {
        var http = app.CreateClient();
        if (token != null)
            http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
        return http;
    }

    [Fact]
    public async Task CargoPublishIndexDownloadYankAndUnyank()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Cargo");
        using var http = this.CargoClient();
        var crate = Crate("sprocket", "0.3.1", "\n[dependencies]\nserde = { version = \"1.0\", features = [\"derive\"] }");

        using var config = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync($"cargo/{feed}/config.json"));
        Assert.Equal($"{app.BaseAddress}cargo/{feed}/crates", config.RootElement.GetProperty("dl").GetString());
        Assert.Equal($"{app.BaseAddress}cargo/{feed}", config.RootElement.GetProperty("api").GetString());

        var publish = await http.PutAsync($"cargo/{feed}/api/v1/crates/new", PublishBody("sprocket", "0.3.1", crate));
        Assert.True(publish.IsSuccessStatusCode, await publish.Content.ReadAsStringAsync());
        Assert.Equal("""{"ok":true}""", await publish.Content.ReadAsStringAsync());

        async Task<System.Text.Json.JsonElement> IndexEntry()
        {
            var index = await http.GetAsync($"cargo/{feed}/sp/ro/sprocket");
            var text = await index.Content.ReadAsStringAsync();
            Assert.True(index.IsSuccessStatusCode, text);
            return System.Text.Json.JsonDocument.Parse(Assert.Single(text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))).RootElement;
        }
        var entry = await IndexEntry();
        Assert.Equal("sprocket", entry.GetProperty("name").GetString());
        Assert.Equal("0.3.1", entry.GetProperty("vers").GetString());
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(crate)), entry.GetProperty("cksum").GetString(), ignoreCase: true);
        var dep = Assert.Single(entry.GetProperty("deps").EnumerateArray());
        Assert.Equal("serde", dep.GetProperty("name").GetString());
        Assert.Equal("1.0", dep.GetProperty("req").GetString());
        Assert.Equal("normal", dep.GetProperty("kind").GetString());
        Assert.Equal("derive", Assert.Single(dep.GetProperty("features").EnumerateArray()).GetString());
        Assert.False(entry.GetProperty("yanked").GetBoolean());

        Assert.Equal(crate, await http.GetByteArrayAsync($"cargo/{feed}/crates/sprocket/0.3.1/download"));
        Assert.Equal(crate.Length, Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Size);

        var yank = await http.DeleteAsync($"cargo/{feed}/api/v1/crates/sprocket/0.3.1/yank");
        Assert.True(yank.IsSuccessStatusCode, await yank.Content.ReadAsStringAsync());
        Assert.True((await IndexEntry()).GetProperty("yanked").GetBoolean());
        Assert.False(Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Listed_Indicator);
        var unyank = await http.PutAsync($"cargo/{feed}/api/v1/crates/sprocket/0.3.1/unyank", null);
        Assert.True(unyank.IsSuccessStatusCode, await unyank.Content.ReadAsStringAsync());
        Assert.False((await IndexEntry()).GetProperty("yanked").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsync($"cargo/{feed}/api/v1/crates/sprocket/owners", new StringContent("""{"users":["ann"]}"""))).StatusCode);
    }

    [Fact]
    public async Task CargoAnonymousPublishIsAskedToLogInAndUnknownCratesAreNotFound()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Cargo");
        using var anonymous = this.CargoClient(null);

        using var config = System.Text.Json.JsonDocument.Parse(await anonymous.GetStringAsync($"cargo/{feed}/config.json"));
        Assert.True(config.RootElement.GetProperty("auth-required").GetBoolean());

        var refused = await anonymous.PutAsync($"cargo/{feed}/api/v1/crates/new", PublishBody("gadget", "1.0.0", Crate("gadget", "1.0.0")));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.StartsWith("Cargo login_url=\"", string.Join(",", refused.Headers.GetValues("www-authenticate")));
        using var error = System.Text.Json.JsonDocument.Parse(await refused.Content.ReadAsStringAsync());
        Assert.NotEmpty(error.RootElement.GetProperty("errors")[0].GetProperty("detail").GetString()!);
        Assert.Empty(DB.FeedPackageVersions_GetPackageVersions(feedId));

        using var http = this.CargoClient();
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.PostAsync($"cargo/{feed}/api/v1/crates/new", PublishBody("gadget", "1.0.0", Crate("gadget", "1.0.0")))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"cargo/{feed}/ga/dg/gadget")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"cargo/{feed}/crates/gadget/1.0.0/download")).StatusCode);
    }

    [Fact]
    public async Task CargoDependencyResolutionSettingSendsDependenciesToTheFeed()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Cargo");
        using var http = this.CargoClient();
        Assert.True((await http.PutAsync($"cargo/{feed}/api/v1/crates/new", PublishBody("abc", "0.1.0", Crate("abc", "0.1.0")))).IsSuccessStatusCode);
        Assert.True((await http.PutAsync($"cargo/{feed}/api/v1/crates/new", PublishBody("user", "0.2.0", Crate("user", "0.2.0", "\n[dependencies]\nabc = \"0.1\"\nrand = \"0.8\"")))).IsSuccessStatusCode);

        // Index paths by name length: 1/{n}, 2/{n}, 3/{first letter}/{n}, {2}/{2}/{n}.
        Assert.Contains("\"abc\"", await http.GetStringAsync($"cargo/{feed}/3/a/abc"));
        async Task<Dictionary<string, string?>> Registries()
        {
            using var entry = System.Text.Json.JsonDocument.Parse((await http.GetStringAsync($"cargo/{feed}/us/er/user")).Trim());
            return entry.RootElement.GetProperty("deps").EnumerateArray().ToDictionary(d => d.GetProperty("name").GetString()!, d => d.GetProperty("registry").GetString());
        }
        // By default a dependency the feed holds resolves through the feed; any other goes to crates.io.
        var registries = await Registries();
        Assert.Null(registries["abc"]);
        Assert.Equal("https://github.com/rust-lang/crates.io-index", registries["rand"]);

        using var browser = await app.SignInAsync();
        var url = $"administration/feeds/cargo/set-dependency-resolution?FeedId={feedId}";
        Assert.Contains("<option value=\"A\">Override the registry", await browser.GetStringAsync(url));
        var save = await browser.PostAsync(url, LicensedWebApplication.PageForm("ah2", "click", ("ah1", "A")));
        Assert.True(save.IsSuccessStatusCode, await save.Content.ReadAsStringAsync());
        var saved = (Feeds.Cargo.CargoFeedConfig)Feed.GetFeedOrNull(feed)!.FeedConfig;
        Assert.True(saved.OverrideAllDependencyResolutionThroughFeed);
        Assert.True(saved.ForceUnspecifiedDependencyResolutionThroughFeed);
        Assert.All((await Registries()).Values, Assert.Null);
    }

    [Fact]
    public async Task CargoFeedKeyPublishesReadsTheIndexDownloadsButDoesNotOverwrite()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Cargo");
        var key = Privobex.ProGet.ApiKeys.ProGetApiKey.GenerateKey();
        Privobex.ProGet.ApiKeys.ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "cargo key", null, null, new Privobex.ProGet.ApiKeys.FeedApiKeyOptions([feedId], [], true, true, false, false), null);
        using var http = this.CargoClient(key);
        var crate = Crate("keyed", "1.0.0");

        Assert.True((await http.PutAsync($"cargo/{feed}/api/v1/crates/new", PublishBody("keyed", "1.0.0", crate))).IsSuccessStatusCode);
        Assert.Contains("\"vers\":\"1.0.0\"", await http.GetStringAsync($"cargo/{feed}/ke/ye/keyed"));
        Assert.Equal(crate, await http.GetByteArrayAsync($"cargo/{feed}/crates/keyed/1.0.0/download"));
        var again = await http.PutAsync($"cargo/{feed}/api/v1/crates/new", PublishBody("keyed", "1.0.0", Crate("keyed", "1.0.0", "# changed")));
        Assert.False(again.IsSuccessStatusCode);
        using (var error = System.Text.Json.JsonDocument.Parse(await again.Content.ReadAsStringAsync()))
            Assert.Equal("The package keyed.1.0.0 already exists and the current user or service does not have the Feeds_OverwritePackage privilege.", error.RootElement.GetProperty("errors")[0].GetProperty("detail").GetString());
        Assert.Equal(crate, await http.GetByteArrayAsync($"cargo/{feed}/crates/keyed/1.0.0/download"));
        Assert.Equal(crate.Length, Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Size);
    }

    [Fact]
    public async Task CargoPagesShowPublishAndUploadAddsTheCrate()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Cargo");
        using var browser = await app.SignInAsync();
        Assert.Contains($"cargo-packages/add-package/publish?FeedId={feedId}", await PageAsync(await browser.GetAsync($"cargo-packages/add-package?FeedId={feedId}")));
        Assert.Contains($"cargo/{feed}", await PageAsync(await browser.GetAsync($"cargo-packages/add-package/publish?FeedId={feedId}")));
        var url = $"cargo-packages/add-package/upload?FeedId={feedId}";
        Assert.Contains("type=\"file\" name=\"ah1\"", await PageAsync(await browser.GetAsync(url)));
        var crate = Crate("uploaded", "0.9.0");
        await PageAsync(await browser.PostAsync(url, UploadForm("uploaded-0.9.0.crate", crate)));
        Assert.Equal("uploaded", Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Name);
        using var http = this.CargoClient();
        Assert.Equal(crate, await http.GetByteArrayAsync($"cargo/{feed}/crates/uploaded/0.9.0/download"));
    }

    #endregion
}
