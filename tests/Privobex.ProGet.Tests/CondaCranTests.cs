using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Tests.MavenPypiTests;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The Conda (/conda/{feed}/) and CRAN (/cran/{feed}/) feed endpoints behind the licence, spoken to
/// with the requests conda and R send, and with the uploads the feeds' push pages tell a user to
/// make with curl (Basic credentials Admin:Admin).
/// </summary>
[Collection("shared configuration")]
public sealed class CondaCranTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // ---- Conda: upload with curl, then conda reads the channel and downloads

    [Fact]
    public async Task CondaUploadTarBz2AndCondaPackagesThenCondaReadsTheChannelAndDownloads()
    {
        await CreateFeedAsync(app, "conda-feed", "conda");
        using var http = BasicClient(app);
        var tarBz2 = TarBz2(Info("acme-lib", "1.0.0", "py_0", "noarch"));
        var conda = CondaFile(Info("acme-lib", "1.0.0", "h1234_0", "linux-64"));
        await UploadAsync(http, "conda/conda-feed/", tarBz2);
        await UploadAsync(http, "conda/conda-feed/", conda);

        var channel = JObject.Parse(await GetOkAsync(http, "conda/conda-feed/channeldata.json"));
        // Both uploads together give two subdirs, listed in sorted order.
        Assert.Equal(["linux-64", "noarch"], channel["subdirs"]!.Values<string>());
        Assert.Equal("1.0.0", (string?)channel["packages"]!["acme-lib"]!["version"]);
        // The summary is read from info/about.json inside the archive, not from index.json.
        Assert.Equal("An acme library", (string?)channel["packages"]!["acme-lib"]!["summary"]);

        var noarch = JObject.Parse(await GetOkAsync(http, "conda/conda-feed/noarch/repodata.json"));
        var entry = noarch["packages"]!["acme-lib-1.0.0-py_0.tar.bz2"]!;
        // Both hashes are taken over the whole uploaded file exactly as it was sent.
        Assert.Equal(Hex(SHA256.HashData(tarBz2)), (string?)entry["sha256"]);
        Assert.Equal(Hex(MD5.HashData(tarBz2)), (string?)entry["md5"]);
        // Only the .tar.bz2 went to noarch, so its "packages.conda" map stays empty while the
        // .tar.bz2 is listed under "packages".
        Assert.Empty(noarch["packages.conda"]!);
        var linux = JObject.Parse(await GetOkAsync(http, "conda/conda-feed/linux-64/repodata.json"));
        Assert.Equal(["acme-lib-1.0.0-h1234_0.conda"], ((JObject)linux["packages.conda"]!).Properties().Select(p => p.Name));
        Assert.Equal(["python >=3.8"], linux["packages.conda"]!["acme-lib-1.0.0-h1234_0.conda"]!["depends"]!.Values<string>());
        // The .bz2 index must decompress to the same JSON as the plain linux-64 repodata.json, so
        // conda gets identical content whichever of the two it fetches.
        using (var bz2 = SharpCompress.Compressors.BZip2.BZip2Stream.Create(new MemoryStream(await http.GetByteArrayAsync("conda/conda-feed/linux-64/repodata.json.bz2")), SharpCompress.Compressors.CompressionMode.Decompress, false, false))
            Assert.True(JToken.DeepEquals(linux, JObject.Parse(new StreamReader(bz2).ReadToEnd())));

        Assert.Equal(tarBz2, await http.GetByteArrayAsync("conda/conda-feed/noarch/acme-lib-1.0.0-py_0.tar.bz2"));
        Assert.Equal(conda, await http.GetByteArrayAsync("conda/conda-feed/linux-64/acme-lib-1.0.0-h1234_0.conda"));
        var feedId = DB.Feeds_GetFeed(null, "conda-feed")!.Feed_Id;
        // Each upload makes its own row even with the same name and version, because build string
        // and subdir differ; both rows have build_number 0 from Info.
        Assert.Equal([0, 0], DB.Conda_GetPackages(feedId, "acme-lib").Select(r => r.Build_Number));
    }

    // ---- CRAN: upload a source package with curl, then R's install.packages reads the index and downloads

    [Fact]
    public async Task CranUploadASourcePackageThenRReadsPackagesAndDownloads()
    {
        await CreateFeedAsync(app, "cran-feed", "cran");
        using var http = BasicClient(app);
        var package = SourcePackage("acmer", "1.0.2");
        await UploadAsync(http, "cran/cran-feed/", package);

        // install.packages: PACKAGES.rds first (not served), then PACKAGES.gz, then the tarball
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("cran/cran-feed/src/contrib/PACKAGES.rds")).StatusCode);
        var index = await GetOkAsync(http, "cran/cran-feed/src/contrib/PACKAGES");
        Assert.Contains("Package: acmer\n", index);
        Assert.Contains("Version: 1.0.2\n", index);
        Assert.Contains("Imports: stats", index);
        using (var gz = new GZipStream(new MemoryStream(await http.GetByteArrayAsync("cran/cran-feed/src/contrib/PACKAGES.gz")), CompressionMode.Decompress))
            Assert.Equal(index, new StreamReader(gz).ReadToEnd());
        Assert.Equal(package, await http.GetByteArrayAsync("cran/cran-feed/src/contrib/acmer_1.0.2.tar.gz"));
        // A version that was never uploaded returns 404 rather than some other tarball.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("cran/cran-feed/src/contrib/acmer_9.9.tar.gz")).StatusCode);

        var feedId = DB.Feeds_GetFeed(null, "cran-feed")!.Feed_Id;
        Assert.Equal("1.0.2", Assert.Single(Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended.EnumerateRows(feedId, "cran")).Package_Version);
    }

    // ---- the add-package pages of Conda and CRAN feeds open signed in; their upload pages add a package

    [Fact]
    public async Task CondaAndCranAddPackagePagesOpenSignedIn()
    {
        var conda = await CreateFeedAsync(app, "conda-pages", "conda");
        var cran = await CreateFeedAsync(app, "cran-pages", "cran");
        using var http = await app.SignInAsync();
        foreach (var url in new[] { $"packages/add-conda-package?FeedId={conda}", $"conda-packages/add-package/upload?FeedId={conda}", $"conda-packages/push-curl?FeedId={conda}",
            $"cran-packages/add-package?FeedId={cran}", $"cran-packages/add-package/upload?FeedId={cran}", $"cran-packages/push-r?FeedId={cran}" })
            await GetOkAsync(http, url);

        // Upload pages are given a file name along with the bytes, unlike the curl PUT.
        await UploadOnPageAsync(http, $"conda-packages/add-package/upload?FeedId={conda}", "acme-lib-1.1.0-py_0.tar.bz2", TarBz2(Info("acme-lib", "1.1.0", "py_0", "noarch")));
        Assert.Equal("1.1.0", Assert.Single(DB.Conda_GetPackages(conda, "acme-lib")).Package_Version);
        await UploadOnPageAsync(http, $"cran-packages/add-package/upload?FeedId={cran}", "acmer_1.1.0.tar.gz", SourcePackage("acmer", "1.1.0"));
        Assert.Equal("1.1.0", Assert.Single(Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended.EnumerateRows(cran, "cran")).Package_Version);
    }

    // ---- the OSS metadata cache pages: a provider made on the edit page, its cached entries listed, then deleted

    [Fact]
    public async Task MetadataProviderIsCreatedListedWithItsCachedPackagesAndDeleted()
    {
        using var http = await app.SignInAsync();
        Assert.Contains("https://cran.r-project.org/", await GetOkAsync(http, "administration/ossmetadatacache"));

        var edit = await GetOkAsync(http, "administration/ossmetadatacache/edit");
        // Form fields are found by tag: the name attribute of the first select, input or textarea
        // that carries an id.
        string Name(string tag) => System.Text.RegularExpressions.Regex.Match(edit, $"<{tag} id=[^>]*name=\"([^\"]+)\"").Groups[1].Value;
        // The id of the Create link, "ah" followed by digits, is posted as the source of the click
        // event.
        var create = System.Text.RegularExpressions.Regex.Match(edit, "<a id=\"(ah\\d+)\"[^>]*>Create</a>").Groups[1].Value;
        var created = await http.PostAsync("administration/ossmetadatacache/edit", LicensedWebApplication.PageForm(create, "click", (Name("select"), "npm"), (Name("input"), "http://localhost:1/npm/"), (Name("textarea"), "acme-*")));
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        // Single relies on no other provider existing when this test creates one.
        var provider = Assert.Single(DB.RMetadata_GetProviders());
        Assert.Equal(("npm", "http://localhost:1/npm/"), (provider.PackageType_Name, provider.Url_Text));
        Assert.Equal(["acme-*"], provider.RMetadataProvider_Configuration.Value.SearchPatterns!);

        var nameId = DB.PackageNameIds_GetOrCreatePackageNameId("npm", null, "acme-widget", null);
        // The cached package is written directly with SQL as one package with two versions; $1 is
        // the name id and $2 the provider id, and the CTE makes both inserts run as one statement.
        await ExecuteSqlAsync("""
            WITH P AS (INSERT INTO "RMetadataPackages" ("LastSearch_Date", "LastSearchResult_Code", "Latest_Version", "PackageName_Id", "RMetadataProvider_Id") VALUES (now(), 'F', '1.1.0', $1, $2))
            INSERT INTO "RMetadataPackageVersions" ("Package_Version", "PackageName_Id", "RMetadataProvider_Id") VALUES ('1.0.0', $1, $2), ('1.1.0', $1, $2);
            """, nameId!.Value, provider.RMetadataProvider_Id);
        // Result_Count is 1 because it counts cached packages, not their two versions.
        Assert.Equal(1, Assert.Single(DB.RMetadata_GetProviders()).Result_Count);
        Assert.Contains("acme-widget", await GetOkAsync(http, $"administration/ossmetadatacache/list?Id={provider.RMetadataProvider_Id}"));

        // The ajax handler is named by the page type's assembly-qualified name cut before ",
        // Version", followed by the method, as in "Namespace.OssMetadataCachePage,
        // Assembly::DeleteProvider".
        var delete = new HttpRequestMessage(HttpMethod.Post, "administration/ossmetadatacache?__AhAjax=" + Uri.EscapeDataString(typeof(Privobex.ProGet.WebApplication.Pages.Administration.RMetadata.OssMetadataCachePage).AssemblyQualifiedName!.Split(", Version")[0] + "::DeleteProvider"))
        {
            Content = new FormUrlEncodedContent([new("rMetadataProviderId", provider.RMetadataProvider_Id.ToString())]),
        };
        delete.Headers.Add("Origin", app.BaseAddress.GetLeftPart(UriPartial.Authority));
        var deleted = await http.SendAsync(delete);
        Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
        Assert.Empty(DB.RMetadata_GetProviders());
        // Deleting the provider also takes its cached versions with it.
        Assert.Empty(DB.RMetadata_GetPackageVersions(provider.RMetadataProvider_Id));
    }

    /// <summary>
    /// A source package as R CMD build makes it: {name}/DESCRIPTION and the R code in a .tar.gz.
    /// </summary>
    internal static byte[] SourcePackage(string name, string version)
    {
        var gz = new MemoryStream();
        // leaveOpen keeps gz usable, and the tar writer is disposed before gzip, so the tar end
        // records and the gzip footer are both written before ToArray.
        using (var gzip = new GZipStream(gz, CompressionLevel.Optimal, true))
        using (var tar = new TarWriter(gzip))
        {
            // Each DESCRIPTION field ends in a newline, and "Imports: stats" is what the PACKAGES
            // index is checked for.
            var description = $"Package: {name}\nType: Package\nTitle: Acme Tools\nVersion: {version}\nAuthor: Acme\nMaintainer: Acme <acme@example.invalid>\nDescription: Tools.\nLicense: MIT\nImports: stats\nNeedsCompilation: no\n";
            foreach (var (entry, text) in new[] { ($"{name}/DESCRIPTION", description), ($"{name}/NAMESPACE", "export(hello)\n"), ($"{name}/R/hello.R", "hello <- function() 'hello'\n") })
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, entry) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        return gz.ToArray();
    }

    private static string Info(string name, string version, string build, string subdir) => new JObject
    {
        ["name"] = name,
        ["version"] = version,
        ["build"] = build,
        ["build_number"] = 0,
        ["subdir"] = subdir,
        ["depends"] = new JArray("python >=3.8"),
        ["license"] = "MIT",
        ["timestamp"] = 1700000000000,
    }.ToString();

    private static byte[] InfoTar(string indexJson)
    {
        var tar = new MemoryStream();
        // ToArray follows disposal of the writer, so the archive's end records are included.
        using (var writer = new TarWriter(tar, TarEntryFormat.Pax, true))
        {
            foreach (var (name, text) in new[] { ("info/index.json", indexJson), ("info/about.json", "{\"summary\":\"An acme library\",\"home\":\"https://example.invalid/acme\"}"), ("info/files", "lib/acme.py\n") })
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        return tar.ToArray();
    }

    /// <summary>
    /// A .tar.bz2 package as conda-build makes it: the info/ files in a bzip2-compressed tar.
    /// </summary>
    private static byte[] TarBz2(string indexJson)
    {
        var output = new MemoryStream();
        // ToArray follows disposal, so the final bzip2 block is included in the result.
        using (var bzip2 = SharpCompress.Compressors.BZip2.BZip2Stream.Create(output, SharpCompress.Compressors.CompressionMode.Compress, false, true))
            bzip2.Write(InfoTar(indexJson));
        return output.ToArray();
    }

    /// <summary>
    /// A .conda package: a zip holding metadata.json and the info-*.tar.zst and pkg-*.tar.zst parts.
    /// </summary>
    private static byte[] CondaFile(string indexJson)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // metadata.json declares package format version 2.
            using (var metadata = new StreamWriter(archive.CreateEntry("metadata.json", CompressionLevel.NoCompression).Open()))
                metadata.Write("{\"conda_pkg_format_version\": 2}");
            // Both parts hold the same info tar, and their entry names are fixed to the one .conda
            // package these tests upload.
            foreach (var part in new[] { "pkg", "info" })
            {
                using var entry = archive.CreateEntry($"{part}-acme-lib-1.0.0-h1234_0.tar.zst", CompressionLevel.NoCompression).Open();
                // The zstd stream is closed before its zip entry, so the frame is complete inside
                // the entry.
                using (var zstd = new ZstdSharp.CompressionStream(entry))
                    zstd.Write(InfoTar(indexJson));
            }
        }
        return zip.ToArray();
    }

    /// <summary>
    /// The upload the feed's push page shows: the package file as the body of a PUT to the feed.
    /// </summary>
    private static async Task UploadAsync(HttpClient http, string url, byte[] body)
    {
        // The body is the bare package file, with no form or file name, so the feed takes name,
        // version and subdir from the archive's info/index.json.
        var response = await http.PutAsync(url, new ByteArrayContent(body));
        Assert.True(response.IsSuccessStatusCode, $"PUT {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }
}
