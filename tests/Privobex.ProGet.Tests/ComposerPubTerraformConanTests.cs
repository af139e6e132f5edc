using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Composer (/composer/{feed}/), Pub (/pub/{feed}/), Terraform (/terraform/{feed}/) and Conan
/// (/conan/{feed}/) feed endpoints, with the requests their clients send; the packages are made in
/// the test.
/// </summary>
[Collection("shared configuration")]
public sealed class ComposerPubTerraformConanTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{

    private HttpClient Client(string? apiKey = "Admin:Admin")
    {
        var http = app.CreateClient();
        if (apiKey != null)
            http.DefaultRequestHeaders.Add("X-ApiKey", apiKey);
        return http;
    }

    private static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in files)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(text);
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The answer of a page, with the error box of a failed one as the message.
    /// </summary>
    private static async Task<string> PageAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, System.Text.RegularExpressions.Regex.Match(text, "<main>.*", System.Text.RegularExpressions.RegexOptions.Singleline) is { Success: true } main ? main.Value : text);
        return text;
    }

    /// <summary>
    /// A page's multipart postback carrying one file, as a browser sends it.
    /// </summary>
    private static MultipartFormDataContent UploadForm(string button, string fileField, string fileName, byte[] file)
    {
        var form = new MultipartFormDataContent { { new StringContent(button), "__AhEventTarget" }, { new StringContent("click"), "__AhEventName" } };
        var content = new ByteArrayContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(content, fileField, fileName);
        return form;
    }

    #region Composer

    private static byte[] ComposerZip(string vendor, string name, string version) => Zip(
        ("composer.json", """{"name":"VENDOR/NAME","version":"VERSION","description":"The NAME library","type":"library","license":["MIT"],"keywords":["tools"],"authors":[{"name":"Ann Author","email":"ann@example.org"}],"require":{"php":">=8.1"},"autoload":{"psr-4":{"Acme\\":"src/"}}}""".Replace("VENDOR", vendor).Replace("NAME", name).Replace("VERSION", version)),
        ("src/Tool.php", "<?php namespace Acme; class Tool {}\n"));

    [Fact]
    public async Task ComposerUploadMetadataAndDownload()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Composer");
        using var browser = await app.SignInAsync();
        var zip = ComposerZip("acme", "toolkit", "1.4.0");

        // The upload page posts its form with the file, as a browser does.
        var url = $"composer-packages/add-package/upload?FeedId={feedId}";
        Assert.Contains("type=\"file\" name=\"ah1\"", await PageAsync(await browser.GetAsync(url)));
        var upload = await PageAsync(await browser.PostAsync(url, UploadForm("ah2", "ah1", "toolkit-1.4.0.zip", zip)));
        Assert.DoesNotContain("not a valid Composer package", upload);
        var stored = Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId));
        Assert.Equal(("acme", "toolkit", "1.4.0"), (stored.PackageGroup_Name, stored.Package_Name, stored.Package_Version));

        // composer install: packages.json, then the p2 metadata, then the dist zip.
        using var http = this.Client();
        using var root = JsonDocument.Parse(await http.GetStringAsync($"composer/{feed}/packages.json"));
        var metadataUrl = root.RootElement.GetProperty("metadata-url").GetString()!;
        Assert.Equal($"{app.BaseAddress}composer/{feed}/p2/%package%.json", metadataUrl);
        using var metadata = JsonDocument.Parse(await http.GetStringAsync(metadataUrl.Replace("%package%", "acme/toolkit")));
        var version = Assert.Single(metadata.RootElement.GetProperty("packages").GetProperty("acme/toolkit").EnumerateArray());
        Assert.Equal("1.4.0", version.GetProperty("version").GetString());
        Assert.Equal("1.4.0.0", version.GetProperty("version_normalized").GetString());
        Assert.Equal(">=8.1", version.GetProperty("require").GetProperty("php").GetString());
        Assert.Equal("src/", version.GetProperty("autoload").GetProperty("psr-4").GetProperty("Acme\\").GetString());
        var dist = version.GetProperty("dist").GetProperty("url").GetString()!;
        Assert.Equal(zip, await http.GetByteArrayAsync(dist));

        Assert.Equal(["acme/toolkit"], JsonDocument.Parse(await http.GetStringAsync($"composer/{feed}/list.json")).RootElement.GetProperty("packageNames").EnumerateArray().Select(e => e.GetString()));
        using var advisories = JsonDocument.Parse(await http.GetStringAsync($"composer/{feed}/security-advisories?packages[]=acme/toolkit"));
        Assert.Empty(advisories.RootElement.GetProperty("advisories").GetProperty("acme/toolkit").EnumerateArray());
    }

    [Fact]
    public async Task ComposerUploadWithoutManifestIsRefusedAndUnknownPackagesAreNotFound()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Composer");
        using var browser = await app.SignInAsync();
        var url = $"composer-packages/add-package/upload?FeedId={feedId}";
        var refused = await PageAsync(await browser.PostAsync(url, UploadForm("ah2", "ah1", "plain.zip", Zip(("readme.txt", "no manifest")))));
        Assert.Contains("The file you uploaded is not a valid Composer package.", refused);
        Assert.Contains("Package is missing a composer manifest.", refused);
        Assert.Contains("The file you uploaded is not a valid Composer package.", await PageAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm("ah2", "click"))));
        Assert.Empty(DB.FeedPackageVersions_GetPackageVersions(feedId));

        using var http = this.Client();
        var missing = await http.GetAsync($"composer/{feed}/p2/acme/missing.json");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        using (var error = JsonDocument.Parse(await missing.Content.ReadAsStringAsync()))
            Assert.Equal("Package not found", error.RootElement.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"composer/{feed}/download/acme/missing/1.0.0.zip")).StatusCode);
        using var anonymous = this.Client(null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"composer/{feed}/packages.json")).StatusCode);
    }

    [Fact]
    public async Task ComposerUploadPageTakesAUserWhoMayAddPackages()
    {
        var (_, feedId) = LicensedWebApplication.CreateFeed("Composer");
        DB.Users_CreateOrUpdateUser("composer-adder", "composer-adder", null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword("composer-adder", "pw");
        DB.Security_AddPrivilege(null, "composer-adder", "U", DB.Security_CreateOrUpdateRole(null, "Add composer-upload", null, "1,2,4"), feedId, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();
        using var adder = await app.SignInAsync("composer-adder", "pw");

        // The add picker offers browser upload to this user, so the upload page takes the file.
        Assert.Contains("composer-packages/add-package/upload", await PageAsync(await adder.GetAsync($"composer-packages/add-package?FeedId={feedId}")));
        await PageAsync(await adder.PostAsync($"composer-packages/add-package/upload?FeedId={feedId}", UploadForm("ah2", "ah1", "added-1.0.0.zip", ComposerZip("acme", "added", "1.0.0"))));
        Assert.Equal("added", Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Name);
        // Adding is not replacing: the same version again is refused, as pgutil refuses it.
        Assert.Contains("not a valid Composer package", await PageAsync(await adder.PostAsync($"composer-packages/add-package/upload?FeedId={feedId}", UploadForm("ah2", "ah1", "added-1.0.0.zip", ComposerZip("acme", "added", "1.0.0")))));
    }

    #endregion
    #region Pub

    private static byte[] TarGz(params (string Name, string Text)[] files)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
        using (var tar = new System.Formats.Tar.TarWriter(gz, System.Formats.Tar.TarEntryFormat.Ustar, true))
        {
            foreach (var (name, text) in files)
                tar.WriteEntry(new System.Formats.Tar.UstarTarEntry(System.Formats.Tar.TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        return ms.ToArray();
    }

    /// <summary>
    /// A package archive as `dart pub publish` makes it: a .tar.gz with pubspec.yaml at its root.
    /// </summary>
    private static byte[] PubArchive(string name, string version) => TarGz(
        ("pubspec.yaml", $"name: {name}\nversion: {version}\ndescription: The {name} package for testing.\nenvironment:\n  sdk: '>=3.0.0 <4.0.0'\ndependencies:\n  path: ^1.8.0\n"),
        ($"lib/{name}.dart", "int answer() => 42;\n"));

    /// <summary>
    /// dart pub sends its token as a bearer token.
    /// </summary>
    private HttpClient PubClient(string? token = "Admin:Admin")
    {
        var http = app.CreateClient();
        if (token != null)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.pub.v2+json"));
        return http;
    }

    private static MultipartFormDataContent PubUpload(byte[] archive)
    {
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(archive);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", "package.tar.gz");
        return form;
    }

    [Fact]
    public async Task PubPublishInfoAndDownload()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Pub");
        using var http = this.PubClient();
        var archive = PubArchive("widgets", "1.0.2");

        // dart pub publish: ask where to upload, upload the archive there, follow the answer to finalize.
        using var newVersion = JsonDocument.Parse(await http.GetStringAsync($"pub/{feed}/api/packages/versions/new"));
        var uploadUrl = newVersion.RootElement.GetProperty("url").GetString()!;
        Assert.Equal($"{app.BaseAddress}pub/{feed}/api/packages/upload", uploadUrl);
        Assert.Empty(newVersion.RootElement.GetProperty("fields").EnumerateObject());
        var upload = await http.PostAsync(uploadUrl, PubUpload(archive));
        Assert.True(HttpStatusCode.NoContent == upload.StatusCode, await upload.Content.ReadAsStringAsync());
        var finalize = upload.Headers.Location!;
        Assert.Equal($"{app.BaseAddress}pub/{feed}/api/packages/upload/finalize", finalize.ToString());
        Assert.Contains("Package has been published.", await http.GetStringAsync(finalize));

        using var list = JsonDocument.Parse(await PageAsync(await http.GetAsync($"pub/{feed}/api/packages")));
        var listed = Assert.Single(list.RootElement.GetProperty("packages").EnumerateArray());
        Assert.Equal("widgets", listed.GetProperty("name").GetString());
        Assert.Equal($"{app.BaseAddress}pub/{feed}/api/packages/widgets/versions/1.0.2", listed.GetProperty("latest").GetProperty("url").GetString());

        using var info = JsonDocument.Parse(await http.GetStringAsync($"pub/{feed}/api/packages/widgets"));
        var latest = info.RootElement.GetProperty("latest");
        Assert.Equal("1.0.2", latest.GetProperty("version").GetString());
        Assert.Equal("^1.8.0", latest.GetProperty("pubspec").GetProperty("dependencies").GetProperty("path").GetString());
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(archive)), latest.GetProperty("archive_sha256").GetString(), ignoreCase: true);
        Assert.Single(info.RootElement.GetProperty("versions").EnumerateArray());
        using var version = JsonDocument.Parse(await http.GetStringAsync($"pub/{feed}/api/packages/widgets/versions/1.0.2"));
        var archiveUrl = version.RootElement.GetProperty("archive_url").GetString()!;

        Assert.Equal(archive, await http.GetByteArrayAsync(archiveUrl));
        Assert.Equal("1.0.2", Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Version);
    }

    [Fact]
    public async Task PubRefusesAnonymousPublishAnUploadWithoutOneFileAndUnknownVersions()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Pub");
        using var anonymous = this.PubClient(null);
        var refused = await anonymous.GetAsync($"pub/{feed}/api/packages/versions/new");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.StartsWith("Bearer realm=\"pub\"", refused.Headers.WwwAuthenticate.ToString());
        using (var error = JsonDocument.Parse(await refused.Content.ReadAsStringAsync()))
            Assert.Equal("Unauthorized", error.RootElement.GetProperty("error").GetProperty("code").GetString());

        using var http = this.PubClient();
        var noFile = await http.PostAsync($"pub/{feed}/api/packages/upload", new MultipartFormDataContent { { new StringContent("x"), "other" } });
        Assert.Equal(HttpStatusCode.BadRequest, noFile.StatusCode);
        Assert.Contains("Expected file form field.", await noFile.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync($"pub/{feed}/api/packages/upload", PubUpload(PubArchive("gears", "0.1.0")))).StatusCode);
        var missing = await http.GetAsync($"pub/{feed}/api/packages/gears/versions/9.9.9");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        using (var error = JsonDocument.Parse(await missing.Content.ReadAsStringAsync()))
            Assert.Equal("Could not find `version \"9.9.9\"`.", error.RootElement.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"pub/{feed}/api/packages/nothing")).StatusCode);
        Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId));
    }

    [Fact]
    public async Task PubPagesShowPublishAndUploadAddsThePackage()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Pub");
        using var browser = await app.SignInAsync();
        Assert.Contains($"pub-packages/add-package/publish?FeedId={feedId}", await PageAsync(await browser.GetAsync($"pub-packages/add-package?FeedId={feedId}")));
        Assert.Contains($"pub/{feed}", await PageAsync(await browser.GetAsync($"pub-packages/add-package/publish?FeedId={feedId}")));
        var url = $"pub-packages/add-package/upload?FeedId={feedId}";
        Assert.Contains("type=\"file\" name=\"ah1\"", await PageAsync(await browser.GetAsync(url)));
        var archive = PubArchive("uploaded", "0.9.0");
        await PageAsync(await browser.PostAsync(url, UploadForm("ah2", "ah1", "uploaded-0.9.0.tar.gz", archive)));
        Assert.Equal("uploaded", Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId)).Package_Name);

        // The other types' add-package pages lead to their upload pages.
        foreach (var (type, page) in new[] { ("Composer", "composer-packages"), ("Terraform", "terraform-packages"), ("Conan", "conan-packages") })
        {
            var (_, id) = LicensedWebApplication.CreateFeed(type);
            var add = await PageAsync(await browser.GetAsync($"{page}/add-package?FeedId={id}"));
            if (type != "Conan")
                Assert.Contains($"{page}/add-package/upload?FeedId={id}", add);
        }
    }

    #endregion
    #region Terraform

    /// <summary>
    /// The upload page's postback: namespace, module name, provider, version, summary and the zip
    /// of the module's files.
    /// </summary>
    private static MultipartFormDataContent TerraformUploadForm(string ns, string name, string provider, string version, byte[] zip)
    {
        var form = UploadForm("ah7", "ah6", "module.zip", zip);
        foreach (var (field, value) in new[] { ("ah1", ns), ("ah2", name), ("ah3", provider), ("ah4", version), ("ah5", "The " + name + " module") })
            form.Add(new StringContent(value), field);
        return form;
    }

    [Fact]
    public async Task TerraformUploadVersionsAndDownload()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Terraform");
        using var browser = await app.SignInAsync();
        var url = $"terraform-packages/add-package/upload?FeedId={feedId}";
        Assert.Contains("placeholder=\"e.g. my-company\" name=\"ah1\"", await PageAsync(await browser.GetAsync(url)));
        var module = Zip(("main.tf", "variable \"cidr\" {}\n"), ("modules/sub/outputs.tf", "output \"id\" { value = 1 }\n"));
        var upload = await PageAsync(await browser.PostAsync(url, TerraformUploadForm("acme", "network", "aws", "1.3.0", module)));
        Assert.DoesNotContain("There was an error processing the file.", upload);
        var stored = Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId));
        Assert.Equal(("acme", "network.aws", "1.3.0"), (stored.PackageGroup_Name, stored.Package_Name, stored.Package_Version));

        // terraform init: service discovery, the module's versions, the download answer, then the archive it points to.
        using var http = app.CreateClient();
        Assert.Equal("/terraform", JsonDocument.Parse(await http.GetStringAsync(".well-known/terraform.json")).RootElement.GetProperty("modules.v1").GetString());
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "Admin:Admin");
        var moduleUrl = $"terraform/{feed}__acme/network/aws/";
        using var versions = JsonDocument.Parse(await PageAsync(await http.GetAsync(moduleUrl + "versions")));
        Assert.Equal("1.3.0", Assert.Single(Assert.Single(versions.RootElement.GetProperty("modules").EnumerateArray()).GetProperty("versions").EnumerateArray()).GetProperty("version").GetString());
        var download = await http.GetAsync(moduleUrl + "1.3.0/download");
        Assert.Equal(HttpStatusCode.NoContent, download.StatusCode);
        var get = download.Headers.GetValues("X-Terraform-Get").Single();
        Assert.StartsWith("./content.zip?ticket=", get);

        // The archive is fetched without the token: the ticket in its URL stands for it.
        using var anonymous = app.CreateClient();
        var content = await anonymous.GetAsync(new Uri(new Uri(app.BaseAddress, moduleUrl + "1.3.0/download"), get));
        using var zip = new ZipArchive(new MemoryStream(Assert.IsType<byte[]>(await content.Content.ReadAsByteArrayAsync())));
        Assert.True(content.IsSuccessStatusCode);
        Assert.Equal(["main.tf", "modules/sub/outputs.tf"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Equal("variable \"cidr\" {}\n", new StreamReader(zip.GetEntry("main.tf")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task TerraformRefusesAnonymousCallersUnknownModulesAndBadNames()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Terraform");
        using var anonymous = app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"terraform/{feed}__acme/network/aws/versions")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"terraform/{feed}__acme/network/aws/1.0.0/content.zip?ticket=forged")).StatusCode);

        using var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "Admin:Admin");
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"terraform/{feed}__acme/network/aws/1.0.0/download")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"terraform/nofeed{feedId}__acme/network/aws/versions")).StatusCode);

        using var browser = await app.SignInAsync();
        var refused = await PageAsync(await browser.PostAsync($"terraform-packages/add-package/upload?FeedId={feedId}", TerraformUploadForm("acme", "net.work", "aws", "1.0.0", Zip(("main.tf", "")))));
        Assert.Contains("May only contain numbers (0-9), upper- and lower-case letters (a-Z), dashes (-), underscores (_).", refused);
        Assert.Empty(DB.FeedPackageVersions_GetPackageVersions(feedId));
    }

    #endregion
    #region Conan

    [Fact]
    public async Task ConanUploadRevisionsAndDownload()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Conan");
        using var http = app.CreateClient();
        var api = $"conan/{feed}/";

        // conan remote login: basic credentials traded for a bearer token; the feed is closed to anonymous callers.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(api + "v1/ping")).StatusCode);
        var authenticate = new HttpRequestMessage(HttpMethod.Get, api + "v2/users/authenticate");
        authenticate.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));
        var token = await PageAsync(await http.SendAsync(authenticate));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.True((await http.GetAsync(api + "v2/users/check_credentials")).IsSuccessStatusCode);
        var ping = await http.GetAsync(api + "v1/ping");
        Assert.True(ping.IsSuccessStatusCode, await ping.Content.ReadAsStringAsync());
        Assert.Equal("complex_search,revisions", ping.Headers.GetValues("X-Conan-Server-Capabilities").Single());

        // conan upload: the recipe's files under its revision, then the binary package's files under its own.
        const string rrev = "0a1b2c3d4e5f60718293a4b5c6d7e8f9";
        const string pid = "aaa512d39cdcc429568ecc7d142b91605ed40640";
        const string prev = "f9e8d7c6b5a4938271605f4e3d2c1b0a";
        var recipe = $"{api}v2/conans/zlibx/1.3.1/_/_/revisions/{rrev}/";
        var package = $"{recipe}packages/{pid}/revisions/{prev}/";
        var conanfile = "from conan import ConanFile\nclass Zlib(ConanFile):\n    name = \"zlibx\"\n    license = \"Zlib\"\n    description = \"A compression library\"\n";
        var binary = Encoding.UTF8.GetBytes("binary package bytes");
        foreach (var (url, body) in new[] { (recipe + "files/conanfile.py", Encoding.UTF8.GetBytes(conanfile)), (recipe + "files/conanmanifest.txt", Encoding.UTF8.GetBytes("1700000000\nconanfile.py: 0123\n")), (package + "files/conaninfo.txt", Encoding.UTF8.GetBytes("[settings]\nos=Linux\n")), (package + "files/conan_package.tgz", binary) })
        {
            var put = await http.PutAsync(url, new ByteArrayContent(body));
            Assert.True(HttpStatusCode.Created == put.StatusCode, url + ": " + await put.Content.ReadAsStringAsync());
        }

        // conan install: the latest recipe revision, its files, the package's latest revision, its files.
        using (var latest = JsonDocument.Parse(await PageAsync(await http.GetAsync(api + "v2/conans/zlibx/1.3.1/_/_/latest"))))
            Assert.Equal(rrev, latest.RootElement.GetProperty("revision").GetString());
        using (var revisions = JsonDocument.Parse(await PageAsync(await http.GetAsync(api + "v2/conans/zlibx/1.3.1/_/_/revisions"))))
            Assert.Equal(rrev, Assert.Single(revisions.RootElement.GetProperty("revisions").EnumerateArray()).GetProperty("revision").GetString());
        using (var files = JsonDocument.Parse(await PageAsync(await http.GetAsync(recipe + "files"))))
            Assert.Equal(["conanfile.py", "conanmanifest.txt"], files.RootElement.GetProperty("files").EnumerateObject().Select(f => f.Name).Order());
        Assert.Equal(conanfile, await PageAsync(await http.GetAsync(recipe + "files/conanfile.py")));
        using (var latestPackage = JsonDocument.Parse(await PageAsync(await http.GetAsync($"{recipe}packages/{pid}/latest"))))
            Assert.Equal(prev, latestPackage.RootElement.GetProperty("revision").GetString());
        using (var files = JsonDocument.Parse(await PageAsync(await http.GetAsync(package + "files"))))
            Assert.Equal(["conan_package.tgz", "conaninfo.txt"], files.RootElement.GetProperty("files").EnumerateObject().Select(f => f.Name).Order());
        var download = await http.GetAsync(package + "files/conan_package.tgz");
        Assert.Equal(binary, await download.Content.ReadAsByteArrayAsync());
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(binary)), download.Headers.GetValues("X-Checksum-Sha1").Single(), ignoreCase: true);

        using (var search = JsonDocument.Parse(await PageAsync(await http.GetAsync(api + "v2/conans/search?q=zlib*"))))
            Assert.Contains("zlibx/1.3.1", Assert.Single(search.RootElement.GetProperty("results").EnumerateArray()).GetString());
        Assert.Equal(4, DB.FeedPackageVersions_GetPackageVersions(feedId).Count);
    }

    [Fact]
    public async Task ConanDeleteRevisionPageRemovesOneRecipeRevisionAndMalformedUrlsAreRefused()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Conan");
        using var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        var reference = $"conan/{feed}/v2/conans/tiny/0.1/acme/stable/";
        Assert.Equal(HttpStatusCode.Created, (await http.PutAsync(reference + "revisions/abc123/files/conanfile.py", new StringContent("class Tiny: pass\n"))).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await http.PutAsync(reference + "revisions/abc123/packages/def456/revisions/789abc/files/conaninfo.txt", new StringContent("[settings]\n"))).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await http.PutAsync(reference + "revisions/abc124/files/conanfile.py", new StringContent("class Tiny: version = 2\n"))).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(reference + "revisions/abc123/packages/def456/other")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(reference + "revisions/abc123/manifest")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(reference + "revisions/abc123/files/missing.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"conan/{feed}/v2/conans/other/1.0/_/_/latest")).StatusCode);

        using var browser = await app.SignInAsync();
        var url = $"conan-packages/delete-revision?FeedId={feedId}&Name=tiny&User=acme&Channel=stable&Version=0.1&Revision=abc123";
        var page = await PageAsync(await browser.GetAsync(url));
        Assert.DoesNotContain("latest revision", page);
        var button = System.Text.RegularExpressions.Regex.Match(page, "<a id=\"(ah[0-9]+)\"[^>]*>Delete Revision").Groups[1].Value;
        var delete = await browser.PostAsync(url, LicensedWebApplication.PageForm(button, "click"));
        Assert.True(delete.IsSuccessStatusCode, await delete.Content.ReadAsStringAsync());

        var left = Assert.Single(DB.FeedPackageVersions_GetPackageVersions(feedId));
        Assert.Equal("abc124", new PUrlQualifier(left.Qualifier_Text)["rrev"]);
        using var latest = JsonDocument.Parse(await PageAsync(await http.GetAsync(reference + "latest")));
        Assert.Equal("abc124", latest.RootElement.GetProperty("revision").GetString());
    }

    #endregion
}
