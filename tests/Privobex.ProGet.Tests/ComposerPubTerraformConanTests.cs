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
    private static (string Name, int Id) CreateFeed(string type)
    {
        var name = type.ToLowerInvariant() + Guid.NewGuid().ToString("N")[..8];
        return (name, Feed.CreateNewFeed(name, type, new FeedConfig()));
    }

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
        Assert.True(response.IsSuccessStatusCode, text);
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
        var (feed, feedId) = CreateFeed("Composer");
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
        var (feed, feedId) = CreateFeed("Composer");
        using var browser = await app.SignInAsync();
        var url = $"composer-packages/add-package/upload?FeedId={feedId}";
        var refused = await PageAsync(await browser.PostAsync(url, UploadForm("ah2", "ah1", "plain.zip", Zip(("readme.txt", "no manifest")))));
        Assert.Contains("The file you uploaded is not a valid Composer package.", refused);
        Assert.Contains("Package is missing a composer manifest.", refused);
        Assert.Contains("The file you uploaded is not a valid Composer package.", await PageAsync(await browser.PostAsync(url, LicensedWebApplication.PageForm("ah2", "click"))));
        Assert.Empty(DB.FeedPackageVersions_GetPackageVersions(feedId));

        using var http = this.Client();
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"composer/{feed}/p2/acme/missing.json")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"composer/{feed}/download/acme/missing/1.0.0.zip")).StatusCode);
        using var anonymous = this.Client(null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"composer/{feed}/packages.json")).StatusCode);
    }

    #endregion
}
