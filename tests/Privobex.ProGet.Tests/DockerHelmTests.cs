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
/// The container registry (/v2/: token endpoint, blob uploads, manifests, tags); Helm charts, the
/// containers pages and API, and garbage collection are in DockerHelmTests.Pages.cs.
/// </summary>
[Collection("shared configuration")]
public sealed partial class DockerHelmTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    private static readonly AuthenticationHeaderValue AdminBasic = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:Admin")));

    internal const string DockerManifestType = "application/vnd.docker.distribution.manifest.v2+json";
    internal const string OciManifestType = "application/vnd.oci.image.manifest.v1+json";
    internal const string OciIndexType = "application/vnd.oci.image.index.v1+json";

    internal static string Digest(byte[] data) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// A gzipped tar of files, as an image layer and a Helm chart are.
    /// </summary>
    internal static byte[] Tgz(params (string Name, string Text)[] files)
    {
        using var tar = new MemoryStream();
        foreach (var (name, text) in files)
        {
            var content = Encoding.UTF8.GetBytes(text);
            var header = new byte[512];
            Encoding.ASCII.GetBytes(name).CopyTo(header, 0);
            Encoding.ASCII.GetBytes("0000644\0" + "0000000\0" + "0000000\0" + Convert.ToString(content.Length, 8).PadLeft(11, '0') + "\0" + "00000000000\0" + "        0").CopyTo(header, 100);
            Encoding.ASCII.GetBytes("ustar\0" + "00").CopyTo(header, 257);
            Encoding.ASCII.GetBytes(Convert.ToString(header.Sum(b => b), 8).PadLeft(6, '0') + "\0 ").CopyTo(header, 148);
            tar.Write(header);
            tar.Write(content);
            tar.Write(new byte[(512 - (content.Length % 512)) % 512]);
        }
        tar.Write(new byte[1024]);

        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
            gz.Write(tar.ToArray());
        return ms.ToArray();
    }

    internal static byte[] Config(string os) => Encoding.UTF8.GetBytes($$$"""{"architecture":"amd64","os":"{{{os}}}","rootfs":{"type":"layers","diff_ids":[]},"config":{"Cmd":["/hello"]}}""");

    internal static byte[] Manifest(string mediaType, string configType, byte[] config, string layerType, byte[] layer) => Encoding.UTF8.GetBytes(
        $$$"""{"schemaVersion":2,"mediaType":"{{{mediaType}}}","config":{"mediaType":"{{{configType}}}","size":{{{config.Length}}},"digest":"{{{Digest(config)}}}"},"layers":[{"mediaType":"{{{layerType}}}","size":{{{layer.Length}}},"digest":"{{{Digest(layer)}}}"}]}""");

    private HttpClient Client(AuthenticationHeaderValue? auth = null)
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Authorization = auth;
        return http;
    }

    /// <summary>
    /// The token a registry client gets from the realm of the challenge, with the user's credentials.
    /// </summary>
    private async Task<HttpClient> RegistryClientAsync(string scope)
    {
        using var http = this.Client(AdminBasic);
        var token = await http.GetAsync("v2/_auth?service=127.0.0.1&scope=" + Uri.EscapeDataString(scope));
        var text = await token.Content.ReadAsStringAsync();
        Assert.True(token.StatusCode == HttpStatusCode.OK, text);
        var json = JsonDocument.Parse(text).RootElement;
        Assert.Equal(3600, json.GetProperty("expires_in").GetInt32());
        return this.Client(new AuthenticationHeaderValue("Bearer", json.GetProperty("token").GetString()));
    }

    private static async Task<string> ReadAsync(HttpResponseMessage response, HttpStatusCode expected)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: {(int)response.StatusCode} {text}");
        return text;
    }

    /// <summary>
    /// Uploads a blob as docker push does: POST to start, PATCH chunks, PUT with the digest.
    /// </summary>
    private static async Task PushBlobChunkedAsync(HttpClient http, string repository, byte[] blob)
    {
        var start = await http.PostAsync($"v2/{repository}/blobs/uploads/", new ByteArrayContent([]));
        await ReadAsync(start, HttpStatusCode.Accepted);
        Assert.Equal("0-0", start.Headers.GetValues("Range").Single());
        var location = start.Headers.Location!.ToString();

        var half = blob.Length / 2;
        var first = new ByteArrayContent(blob[..half]);
        first.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var patch = await http.PatchAsync(location, first);
        await ReadAsync(patch, HttpStatusCode.Accepted);
        Assert.Equal($"0-{half - 1}", patch.Headers.GetValues("Range").Single());

        var patch2 = await http.PatchAsync(patch.Headers.Location!.ToString(), new ByteArrayContent(blob[half..]));
        await ReadAsync(patch2, HttpStatusCode.Accepted);
        Assert.Equal($"0-{blob.Length - 1}", patch2.Headers.GetValues("Range").Single());

        var put = await http.PutAsync(patch2.Headers.Location + "?digest=" + Uri.EscapeDataString(Digest(blob)), new ByteArrayContent([]));
        await ReadAsync(put, HttpStatusCode.Created);
        Assert.Equal(Digest(blob), put.Headers.GetValues("Docker-Content-Digest").Single());
    }

    /// <summary>
    /// Uploads a blob in one PUT after the POST, as skopeo does.
    /// </summary>
    internal static async Task PushBlobMonolithicAsync(HttpClient http, string repository, byte[] blob)
    {
        var start = await http.PostAsync($"v2/{repository}/blobs/uploads/", new ByteArrayContent([]));
        await ReadAsync(start, HttpStatusCode.Accepted);
        var put = await http.PutAsync(start.Headers.Location + "?digest=" + Uri.EscapeDataString(Digest(blob)), new ByteArrayContent(blob));
        await ReadAsync(put, HttpStatusCode.Created);
    }

    internal static async Task<string> PutManifestAsync(HttpClient http, string repository, string reference, string mediaType, byte[] manifest)
    {
        var content = new ByteArrayContent(manifest);
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        var put = await http.PutAsync($"v2/{repository}/manifests/{reference}", content);
        await ReadAsync(put, HttpStatusCode.Created);
        return put.Headers.GetValues("Docker-Content-Digest").Single();
    }

    private static async Task<HttpResponseMessage> GetManifestAsync(HttpClient http, string repository, string reference)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"v2/{repository}/manifests/{reference}");
        request.Headers.Accept.ParseAdd($"{DockerManifestType}, {OciManifestType}, {OciIndexType}");
        return await http.SendAsync(request);
    }

    [Fact]
    public async Task RegistryChallengesAnonymousAndGivesTokens()
    {
        using var anonymous = this.Client();
        var root = await anonymous.GetAsync("v2/");
        await ReadAsync(root, HttpStatusCode.Unauthorized);
        Assert.Equal("registry/2.0", root.Headers.GetValues("Docker-Distribution-API-Version").Single());
        Assert.Equal($"Bearer realm=\"{app.BaseAddress}v2/_auth\",service=\"127.0.0.1\"", root.Headers.WwwAuthenticate.ToString());

        // Without credentials and with no scope the token endpoint asks for basic credentials; a
        // wrong password is refused.
        Assert.Equal("basic", (await anonymous.GetAsync("v2/_auth")).Headers.WwwAuthenticate.ToString());
        using var wrong = this.Client(new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:nope"))));
        Assert.Contains("DENIED", await ReadAsync(await wrong.GetAsync("v2/_auth?scope=x"), HttpStatusCode.Forbidden));

        using var registry = await this.RegistryClientAsync("registry:catalog:*");
        Assert.Equal("Authenticated as ProGet user: Admin (API)\n", await ReadAsync(await registry.GetAsync("v2/"), HttpStatusCode.OK));

        // A token that does not decrypt counts as no credentials.
        using var forged = this.Client(new("Bearer", "not-a-token"));
        await ReadAsync(await forged.GetAsync("v2/"), HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task PushAndPullAnImage()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var repository = feed + "/tools/hello";
        using var http = await this.RegistryClientAsync($"repository:{repository}:pull,push");

        var layer = Tgz(("hello", "hello from a layer\n"));
        var config = Config("linux");
        await PushBlobChunkedAsync(http, repository, layer);
        await PushBlobMonolithicAsync(http, repository, config);

        await ReadAsync(await http.GetAsync($"v2/{repository}/blobs/{Digest(layer)}"), HttpStatusCode.OK);
        var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"v2/{repository}/blobs/{Digest(layer)}"));
        await ReadAsync(head, HttpStatusCode.OK);
        Assert.Equal(layer.Length, head.Content.Headers.ContentLength);
        var blob = await http.GetAsync($"v2/{repository}/blobs/{Digest(layer)}");
        Assert.Equal(layer, await blob.Content.ReadAsByteArrayAsync());

        // Docker v2 schema 2, OCI image manifest, then an OCI index of both.
        var dockerManifest = Manifest(DockerManifestType, "application/vnd.docker.container.image.v1+json", config, "application/vnd.docker.image.rootfs.diff.tar.gzip", layer);
        var dockerDigest = await PutManifestAsync(http, repository, "1.0.0", DockerManifestType, dockerManifest);
        Assert.Equal(Digest(dockerManifest), dockerDigest);
        var ociManifest = Manifest(OciManifestType, "application/vnd.oci.image.config.v1+json", config, "application/vnd.oci.image.layer.v1.tar+gzip", layer);
        var ociDigest = await PutManifestAsync(http, repository, Digest(ociManifest), OciManifestType, ociManifest);
        var index = Encoding.UTF8.GetBytes($$$"""{"schemaVersion":2,"mediaType":"{{{OciIndexType}}}","manifests":[{"mediaType":"{{{OciManifestType}}}","size":{{{ociManifest.Length}}},"digest":"{{{ociDigest}}}","platform":{"architecture":"amd64","os":"linux"}}]}""");
        var indexDigest = await PutManifestAsync(http, repository, "multi", OciIndexType, index);

        var tags = JsonDocument.Parse(await ReadAsync(await http.GetAsync($"v2/{repository}/tags/list"), HttpStatusCode.OK)).RootElement;
        Assert.Equal(repository, tags.GetProperty("name").GetString());
        Assert.Equal(["1.0.0", "multi"], tags.GetProperty("tags").EnumerateArray().Select(t => t.GetString()!));

        var catalog = JsonDocument.Parse(await ReadAsync(await http.GetAsync("v2/_catalog"), HttpStatusCode.OK)).RootElement;
        Assert.Contains(repository, catalog.GetProperty("repositories").EnumerateArray().Select(r => r.GetString()));

        foreach (var (reference, bytes, type, digest) in new[] { ("1.0.0", dockerManifest, DockerManifestType, dockerDigest), (ociDigest, ociManifest, OciManifestType, ociDigest), ("multi", index, OciIndexType, indexDigest) })
        {
            var get = await GetManifestAsync(http, repository, reference);
            await ReadAsync(get, HttpStatusCode.OK);
            Assert.Equal(type, get.Content.Headers.ContentType!.MediaType);
            Assert.Equal(digest, get.Headers.GetValues("Docker-Content-Digest").Single());
            Assert.Equal(bytes, await get.Content.ReadAsByteArrayAsync());
        }

        // What the database holds: one repository, three images, the layer linked to its blob.
        var image = DB.DockerImages_GetImage(feedId, "tools/hello", "1.0.0");
        Assert.Equal(dockerDigest, image.Image_Digest);
        Assert.Equal(Digest(config), image.ContainerConfigBlob_Digest);
        Assert.Equal(config.Length + layer.Length, image.DockerImage_Size);
        Assert.Equal(1, image.Download_Count);
        Assert.Equal(Digest(layer), Assert.Single(DB.DockerImages_GetImageLayers(image.DockerImage_Id)).Blob_Digest);
        Assert.Equal(3, Assert.Single(DB.DockerImages_GetRepositories(feedId)).Image_Count);
        Assert.Equal("application/vnd.docker.image.rootfs.diff.tar.gzip", DB.DockerBlobs_GetBlob(Digest(layer)).MediaType_Name);

        // Deleting is by digest only; the tag goes with its image.
        Assert.Contains("TAG_INVALID", await ReadAsync(await http.DeleteAsync($"v2/{repository}/manifests/1.0.0"), HttpStatusCode.BadRequest));
        await ReadAsync(await http.DeleteAsync($"v2/{repository}/manifests/{dockerDigest}"), HttpStatusCode.Accepted);
        Assert.Contains("MANIFEST_UNKNOWN", await ReadAsync(await GetManifestAsync(http, repository, "1.0.0"), HttpStatusCode.NotFound));
        Assert.Equal(["multi"], JsonDocument.Parse(await ReadAsync(await http.GetAsync($"v2/{repository}/tags/list"), HttpStatusCode.OK)).RootElement.GetProperty("tags").EnumerateArray().Select(t => t.GetString()!));
    }

    [Fact]
    public async Task RegistryRefusesWhatTheFeedDoesNotAllow()
    {
        var (feed, feedId) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig { EnableStrictVersioning = true, BlockExternalLayers = true });
        var repository = feed + "/rules";
        using var http = await this.RegistryClientAsync($"repository:{repository}:pull,push");

        // A blob whose bytes do not hash to the digest given is not stored.
        var start = await http.PostAsync($"v2/{repository}/blobs/uploads/", new ByteArrayContent([]));
        var wrong = await http.PutAsync(start.Headers.Location + "?digest=" + Digest([1, 2, 3]), new ByteArrayContent([4, 5, 6]));
        Assert.Contains("DIGEST_INVALID", await ReadAsync(wrong, HttpStatusCode.BadRequest));
        Assert.Contains("BLOB_UNKNOWN", await ReadAsync(await http.GetAsync($"v2/{repository}/blobs/{Digest([4, 5, 6])}"), HttpStatusCode.NotFound));
        Assert.Contains("UNKNOWN", await ReadAsync(await http.GetAsync("v2/nosuchfeed/rules/tags/list"), HttpStatusCode.BadRequest));

        var layer = Tgz(("rules", "rules"));
        var config = Config("linux");
        await PushBlobMonolithicAsync(http, repository, layer);
        await PushBlobMonolithicAsync(http, repository, config);
        var manifest = Manifest(DockerManifestType, "application/vnd.docker.container.image.v1+json", config, "application/vnd.docker.image.rootfs.diff.tar.gzip", layer);

        // Strict versioning takes semantic versions only, and keeps the alias tags of the newest.
        var content = new ByteArrayContent(manifest);
        content.Headers.ContentType = new MediaTypeHeaderValue(DockerManifestType);
        Assert.Contains("TAG_INVALID", await ReadAsync(await http.PutAsync($"v2/{repository}/manifests/latest", content), HttpStatusCode.BadRequest));
        var digest = await PutManifestAsync(http, repository, "1.2.0", DockerManifestType, manifest);
        Assert.All(DB.DockerImages_GetTags(feedId, "rules"), t => Assert.Equal(digest, t.Image_Digest));
        Assert.Equal(["1", "1.2", "1.2.0", "latest", "latest-unstable"], DB.DockerImages_GetTags(feedId, "rules").Select(t => t.Tag_Name));
        Assert.Equal("1.2.0", DB.DockerImages_GetImage(feedId, "rules", digest).Canonical_Tag_Name);

        // Layers kept elsewhere (with URLs) are refused.
        var external = Encoding.UTF8.GetString(manifest).Replace("\"layers\":[{", "\"layers\":[{\"urls\":[\"https://example.invalid/layer\"],");
        content = new ByteArrayContent(Encoding.UTF8.GetBytes(external));
        Assert.Contains("external layers", await ReadAsync(await http.PutAsync($"v2/{repository}/manifests/1.3.0", content), HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task ConnectorPassesOnTheRegistrysErrorCode()
    {
        var (feed, _) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        var connector = (DockerConnector)Connector.CreateConnector(FeedType.Docker, new Uri(app.BaseAddress, feed).ToString(), "Admin", "Admin");

        var ex = await Assert.ThrowsAsync<DockerException>(() => connector.GetManifestAsync(DockerRepositoryName.Parse("tools/none"), "1.0.0"));
        Assert.Equal((404, "MANIFEST_UNKNOWN"), (ex.StatusCode, ex.ErrorCode));
        // A missing blob is no failure: the connector answers null, and the next connector is tried.
        Assert.Null(await connector.GetBlobAndMediaTypeAsync(DockerRepositoryName.Parse("tools/none"), DockerDigest.Parse(Digest([7, 8, 9]))));
    }

    [Fact]
    public async Task CrossMountStartsAnUploadAndTheFeedsBlobsServeEveryRepository()
    {
        var (feed, _) = LicensedWebApplication.CreateFeed("Docker", new DockerFeedConfig());
        using var http = await this.RegistryClientAsync($"repository:{feed}/mount/b:pull,push");
        var blob = new byte[] { 4, 2 };
        await PushBlobMonolithicAsync(http, feed + "/mount/a", blob);

        // The registry mounts nothing: it answers 202 with an upload, which the client then fills.
        var start = await http.PostAsync($"v2/{feed}/mount/b/blobs/uploads/?mount={Uri.EscapeDataString(Digest(blob))}&from={feed}/mount/a", new ByteArrayContent([]));
        await ReadAsync(start, HttpStatusCode.Accepted);
        Assert.StartsWith($"/v2/{feed}/mount/b/blobs/uploads/", start.Headers.Location!.ToString());
        await ReadAsync(await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"v2/{feed}/mount/b/blobs/{Digest(blob)}")), HttpStatusCode.OK);
    }
}
