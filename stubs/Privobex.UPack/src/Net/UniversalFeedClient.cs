// Stands in for Privobex.UPack.Net.UniversalFeedClient from the maker's UPack library: lists and
// downloads packages of a universal feed. Over HTTP it speaks the feed API that the server's
// UPackFeedHandler serves ("versions?group=&name=" and "download/{group}/{name}/{version}"); a
// file:// endpoint is a directory of .upack files, each read through its upack.json.
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Privobex.UPack.Net;

public sealed class UniversalFeedClient
{
    private readonly HttpClient? http;

    /// <summary>
    /// The url may also be a local directory path.
    /// </summary>
    public UniversalFeedClient(string url)
        : this(new UniversalFeedEndpoint(url, true), new DefaultApiTransport())
    {
    }
    public UniversalFeedClient(UniversalFeedEndpoint endpoint, DefaultApiTransport transport)
    {
        this.Endpoint = endpoint;
        if (!endpoint.IsLocalDirectory)
            this.http = transport.CreateHttpClient(endpoint.Uri);
    }

    public UniversalFeedEndpoint Endpoint { get; }

    /// <summary>
    /// An unknown package (a 404 from the feed) gives an empty list; entries without a valid
    /// version are skipped.
    /// </summary>
    public async Task<IReadOnlyList<RemoteUniversalPackageVersion>> ListPackageVersionsAsync(UniversalPackageId id, CancellationToken cancellationToken = default)
    {
        if (this.http == null)
            return this.ListLocalPackages().Select(p => p.Package).Where(p => Matches(p, id)).ToList();

        return await this.GetVersionsAsync($"versions?group={Uri.EscapeDataString(id.Group)}&name={Uri.EscapeDataString(id.Name)}", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// All versions of all packages in the group, or in the whole directory feed when no group is
    /// given.
    /// </summary>
    public async IAsyncEnumerable<RemoteUniversalPackageVersion> EnumeratePackageVersionsAsync(string? group = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var versions = this.http == null
            ? this.ListLocalPackages().Select(p => p.Package).Where(p => group == null || string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase)).ToList()
            : await this.GetVersionsAsync($"versions?group={Uri.EscapeDataString(group ?? "")}", cancellationToken).ConfigureAwait(false);

        foreach (var version in versions)
            yield return version;
    }

    private async Task<IReadOnlyList<RemoteUniversalPackageVersion>> GetVersionsAsync(string query, CancellationToken cancellationToken)
    {
        using var response = await this.http!.GetAsync(this.GetUrl(query), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return [];

        response.EnsureSuccessStatusCode();
        using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), cancellationToken: cancellationToken).ConfigureAwait(false);
        return json.RootElement.EnumerateArray().Select(v => RemoteUniversalPackageVersion.FromJson(v)).OfType<RemoteUniversalPackageVersion>().ToList();
    }

    /// <summary>
    /// Returns null when the feed does not have the package; the caller disposes the stream.
    /// </summary>
    public async Task<Stream?> GetPackageStreamAsync(UniversalPackageId id, UniversalPackageVersion version, CancellationToken cancellationToken = default)
    {
        if (this.http == null)
        {
            var local = this.ListLocalPackages().FirstOrDefault(p => Matches(p.Package, id) && p.Package.Version == version);
            return local.Path != null ? File.OpenRead(local.Path) : null;
        }

        // The group is one escaped segment, as the server splits the path on '/' and unescapes
        // each part.
        var path = "download/" + (id.Group.Length > 0 ? Uri.EscapeDataString(id.Group) + "/" : "") + Uri.EscapeDataString(id.Name) + "/" + Uri.EscapeDataString(version.ToString());
        var response = await this.http.GetAsync(this.GetUrl(path), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool Matches(RemoteUniversalPackageVersion p, UniversalPackageId id) => string.Equals(p.Group, id.Group, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Name, id.Name, StringComparison.OrdinalIgnoreCase);

    private Uri GetUrl(string relative) => new(this.Endpoint.Uri.AbsoluteUri.TrimEnd('/') + "/" + relative);

    private IEnumerable<(RemoteUniversalPackageVersion Package, string Path)> ListLocalPackages()
    {
        foreach (var fileName in Directory.EnumerateFiles(this.Endpoint.Uri.LocalPath, "*.upack"))
        {
            using var zip = ZipFile.OpenRead(fileName);
            var manifest = zip.GetEntry("upack.json");
            if (manifest == null)
                continue;

            using var stream = manifest.Open();
            using var json = JsonDocument.Parse(stream);
            // A package file's time stands for its publish date, as upack.json has none.
            if (RemoteUniversalPackageVersion.FromJson(json.RootElement, File.GetLastWriteTimeUtc(fileName)) is { } package)
                yield return (package, fileName);
        }
    }
}
