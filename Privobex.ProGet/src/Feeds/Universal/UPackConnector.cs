/*
 * Talks to a remote universal-package feed over HTTP and turns its JSON replies into package data
 * and package objects. The public methods build relative query or download paths, resolve them
 * against the connector's URL and parse the reply with JsonDocument. The explicit IConnector
 * members sit on top of them and wrap each parsed record in the nested RemoteUniversalPackage. A
 * 404 from a lookup or download becomes null or an empty sequence, while other failures reach the
 * caller. Enumerators fetch and parse only once they are iterated.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Privobex.IO;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.UPack;

namespace Privobex.ProGet.Feeds.Universal;

/// <summary>
/// Connector for universal feeds, versioned by SemanticVersion2, that the generic connector code
/// can create and query through IConnector.
/// </summary>
public sealed class UPackConnector : Connector<SemanticVersion2>, IConnector<IUniversalPackage, UPackConnector>
{
    public UPackConnector(Privobex.ProGet.Data.Tables.Connectors data) : base(data)
    {
    }
    /// <summary>
    /// Builds a connector from a bare URL and always fixes the feed type to Universal.
    /// </summary>
    public UPackConnector(string url) : base(url, FeedType.Universal)
    {
    }

    /// <summary>
    /// The feedType argument is not used, because the URL constructor always supplies
    /// FeedType.Universal.
    /// </summary>
    static UPackConnector IConnector<IUniversalPackage, UPackConnector>.Create(string url, FeedType feedType) => new(url);
    static UPackConnector IConnector<IUniversalPackage, UPackConnector>.Create(Privobex.ProGet.Data.Tables.Connectors data) => new(data);

    /// <summary>
    /// The reply may be a JSON array or a single object, and either one is yielded as a sequence.
    /// For example, group "tools", name "app" and count 3 request
    /// "packages?group=tools&amp;name=app&amp;count=3".
    /// </summary>
    public async IAsyncEnumerable<UpackPackageData> GetPackagesDataAsync(string? group, string? name, int? count, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var url = new StringBuilder("packages?");
        if (!string.IsNullOrEmpty(group)) url.Append($"group={Uri.EscapeDataString(group)}&");
        if (!string.IsNullOrEmpty(name)) url.Append($"name={Uri.EscapeDataString(name)}");
        if (count != null) url.Append($"&count={count}");

        using var response = await this.GetCachedResponseAsync(this.ResolveUrl(url.ToString()), cancellationToken).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        using var json = JsonDocument.Parse(stream);

        // A single object at the root still yields one package, so callers always get a sequence.
        if (json.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var package in json.RootElement.EnumerateArray())
            {
                yield return UpackPackageData.Deserialize(package);
            }
        }
        else
        {
            yield return UpackPackageData.Deserialize(json.RootElement);
        }
    }

    /// <summary>
    /// Yields one record per version of the named package, or nothing when the server answers 404.
    /// </summary>
    public async IAsyncEnumerable<UpackVersionData> GetVersionsDataAsync(string? group, string? name, bool includeFileList, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var url = new List<string>();
        if (!string.IsNullOrEmpty(group))
            url.Add("group=" + Uri.EscapeDataString(group));
        if (!string.IsNullOrEmpty(name))
            url.Add("name=" + Uri.EscapeDataString(name));
        if (includeFileList)
            url.Add("includeFileList=true");

        var path = "versions?" + string.Join('&', url);

        // C# forbids yield return inside a try block that has a catch clause, so only the request
        // sits in the try, and the response is read and disposed after it.
        Connector.Response response;
        try
        {
            response = await this.GetCachedResponseAsync(this.ResolveUrl(path.ToString()), cancellationToken).ConfigureAwait(false);
        }
        catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
        {
            yield break;
        }

        using (response)
        using (var stream = response.GetContentStream())
        using (var json = JsonDocument.Parse(stream))
        {
            // The root is expected to be an array here. EnumerateArray throws if the server sends
            // anything else.
            foreach (var version in json.RootElement.EnumerateArray())
            {
                yield return UpackVersionData.Deserialize(version);
            }
        }
    }

    /// <summary>
    /// With a version given, the server replies with one object, which is deserialized straight
    /// from the root. A 404 gives null, and any other WebException propagates.
    /// </summary>
    public async Task<UpackVersionData?> GetVersionDataAsync(string? group, string? name, string? version, bool includeFileList, CancellationToken cancellationToken)
    {
        var url = new List<string>();
        if (!string.IsNullOrEmpty(group))
            url.Add("group=" + Uri.EscapeDataString(@group));
        if (!string.IsNullOrEmpty(name))
            url.Add("name=" + Uri.EscapeDataString(name));
        if (!string.IsNullOrEmpty(version))
            url.Add("version=" + Uri.EscapeDataString(version));
        if (includeFileList)
            url.Add("includeFileList=true");

        var path = "versions?" + string.Join('&', url);

        try
        {
            using var response = await this.GetCachedResponseAsync(this.ResolveUrl(path.ToString()), cancellationToken).ConfigureAwait(false);
            using var stream = response.GetContentStream();
            using var json = JsonDocument.Parse(stream);

            return UpackVersionData.Deserialize(json.RootElement);
        }
        catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Streams the raw body: read buffering is turned off and automatic decompression is disabled,
    /// so the bytes arrive exactly as the server sends them. The caller owns the returned stream
    /// and must dispose it.
    /// </summary>
    public async Task<Stream?> DownloadFileAsync(string downloadUrl, CancellationToken cancellationToken)
    {
        var request = await this.CreateWebRequestAsync(this.ResolveUrl(downloadUrl.ToString())).ConfigureAwait(false);
        request.AllowReadStreamBuffering = false;
        request.AutomaticDecompression = DecompressionMethods.None;

        try
        {
            var response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
            // ContentLength is -1 when the server sends no length, so only a known positive length
            // is attached through PositionStream.
            if (response.ContentLength > 0)
                return new PositionStream(response.GetResponseStream(), response.ContentLength);
            else
                return response.GetResponseStream();
        }
        catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds "download/group/name/version", leaving out the group segment when it is empty. For
    /// example, group "tools", name "app" and version "1.2.0" give "download/tools/app/1.2.0". Each
    /// segment is escaped, so a '/' inside a name becomes %2F and cannot add a path level.
    /// </summary>
    public Task<Stream?> DownloadPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        var str = new StringBuilder("download/");

        if (!string.IsNullOrEmpty(purl.Name.Group))
        {
            str.Append(Uri.EscapeDataString(purl.Name.Group));
            str.Append('/');
        }

        str.Append(Uri.EscapeDataString(purl.Name.Name));
        str.Append('/');
        str.Append(Uri.EscapeDataString(purl.Version));
        return this.DownloadFileAsync(str.ToString(), cancellationToken);
    }

    /// <summary>
    /// Queries the search endpoint and expects a JSON array of package records.
    /// </summary>
    public async IAsyncEnumerable<UpackPackageData> SearchPackagesAsync(string term, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseAsync(this.ResolveUrl("search?term=" + Uri.EscapeDataString(term)), cancellationToken).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        using var json = JsonDocument.Parse(stream);

        foreach (var package in json.RootElement.EnumerateArray())
        {
            yield return UpackPackageData.Deserialize(package);
        }
    }

    Task<Stream?> IConnector<IUniversalPackage, UPackConnector>.DownloadPackageAsync(IUniversalPackage package, CancellationToken cancellationToken) => this.DownloadPackageAsync(package.PUrl, cancellationToken);

    /// <summary>
    /// Looks the version up without a file list and returns null when the feed does not know it.
    /// </summary>
    async Task<IUniversalPackage?> IConnector<IUniversalPackage, UPackConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        if (await this.GetVersionDataAsync(purl.Name.Group, purl.Name.Name, purl.Version, false, cancellationToken).ConfigureAwait(false) is not { } data)
            return null;

        return new RemoteUniversalPackage(this, data);
    }

    /// <summary>
    /// Read-only package view over one JSON record. Fields missing from the record's type stay
    /// null, and dependency groups are always empty.
    /// </summary>
    private sealed class RemoteUniversalPackage : RemotePackage, IUniversalPackage
    {
        private readonly IReadOnlyCollection<RepackageHistory> repackageHistory;

        /// <summary>
        /// Version records carry the hash, publish date, size and repackage history, so this
        /// constructor fills all of them. The hex SHA1 is parsed into bytes only when the record
        /// has one.
        /// </summary>
        public RemoteUniversalPackage(Connector connector, UpackVersionData data) : base(connector)
        {
            this.UPackMetadata = data;
            if (data.Sha1 != null)
                this.SHA1 = HexString.Parse(data.Sha1).ToByteArray();
            this.Downloads = data.Downloads;
            this.Published = data.Published;
            this.Size = data.Size;

            if (data.RepackageHistory != null)
                this.repackageHistory = data.RepackageHistory.Select(r => r.ToRepackageHistory()).Where(r => r != null).ToList()!;
            else
                this.repackageHistory = Array.Empty<RepackageHistory>();
        }
        /// <summary>
        /// Package-level records have no hash, date, size or history, so those stay null or empty.
        /// </summary>
        public RemoteUniversalPackage(Connector connector, UpackPackageData data) : base(connector)
        {
            this.UPackMetadata = data;
            this.Downloads = data.Downloads;
            this.repackageHistory = Array.Empty<RepackageHistory>();
        }

        public UPackJsonData UPackMetadata { get; }
        public override byte[]? SHA1 { get; }
        public override long? Downloads { get; }
        public DateTime? Published { get; }
        public long? Size { get; }
        public override PackageVersionId PUrl => this.UPackMetadata.PUrl;
        public override string? IconUrl => this.UPackMetadata.Icon;
        /// <summary>
        /// Falls back to the plain name when the record has no title.
        /// </summary>
        public string? DisplayName => this.UPackMetadata.Title ?? this.UPackMetadata.Name;
        /// <summary>
        /// Prefers the short description and uses the full description when there is none.
        /// </summary>
        public override string? Summary => this.UPackMetadata.ShortDescription ?? this.UPackMetadata.Description;

        IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => Array.Empty<DisplayableDependencyGroup>();
        ValueTask<IReadOnlyCollection<RepackageHistory>> IPackageMetadata.GetRepackageHistoryAsync(CancellationToken cancellationToken) => new(this.repackageHistory);
    }

    async IAsyncEnumerable<IUniversalPackage?> IConnector<IUniversalPackage, UPackConnector>.GetPackagesAsync(PackageNameId name, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // With a version, a single lookup yields at most one package. Without one, every version
        // the feed lists is yielded.
        if (!string.IsNullOrEmpty(version))
        {
            if (await this.GetVersionDataAsync(name.Group, name.Name, version, false, cancellationToken).ConfigureAwait(false) is { } uasData)
                yield return new RemoteUniversalPackage(this, uasData);

            yield break;
        }

        // The same versions request as GetVersionsDataAsync, so a 404 means the package is unknown
        // and is reported as an empty sequence.
        await foreach (var data in this.GetVersionsDataAsync(name.Group, name.Name, false, cancellationToken).ConfigureAwait(false))
            yield return new RemoteUniversalPackage(this, data);
    }

    /// <summary>
    /// A null query lists packages through the packages endpoint and passes maxCount as its count.
    /// Any other query, including an empty string, goes to the search endpoint.
    /// </summary>
    async IAsyncEnumerable<IUniversalPackage> IConnector<IUniversalPackage, UPackConnector>.SearchPackagesAsync(string? query, int? maxCount, int? skip, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var results = query == null 
            ? this.GetPackagesDataAsync(null, null, maxCount, cancellationToken) 
            : this.SearchPackagesAsync(query, cancellationToken);

        await foreach (var package in results.ConfigureAwait(false))
        {
            yield return new RemoteUniversalPackage(this, package);
        }
    }
}
