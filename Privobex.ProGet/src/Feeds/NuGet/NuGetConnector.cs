/*
 * Adapts a remote NuGet-style package source to the connector interfaces the rest of the program
 * uses, talking either to a V3 service index or to a V2 OData feed. The URL given at construction
 * sets the mode. An address ending in index.json gets a V3 client, plus a V2 client that is built
 * on first use from the V2 URL the index advertises. Any other address gets a V2 client directly.
 * Each V3-shaped method uses the V3 client when present and otherwise rebuilds the same answer
 * from V2 queries, filtering by IsPackageIncluded. V2 query failures are logged and returned
 * inside the result instead of thrown.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Licenses;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.NuGet;

public sealed class NuGetConnector : Connector<NuGetVersion>, IV2PackageSource, IDisposable, IConnector<ICanonicalNuGetPackage, NuGetConnector>
{
    public const string PowerShellGalleryUrl = "https://www.powershellgallery.com/api/v2";
    public const string ChocolateyGalleryUrl = "https://chocolatey.org/api/v2";
    /// <summary>
    /// FixUrlForNuGetOrg rewrites plain nuget.org addresses to this V3 index URL unless they end in
    /// "#v2".
    /// </summary>
    public const string NuGetGalleryUrl = "https://api.nuget.org/v3/index.json";
    /// <summary>
    /// Assigned only when the connector URL ends in index.json; every V3-shaped method branches on
    /// this being null to choose between the V3 path and the V2 fallback.
    /// </summary>
    private readonly NuGetV3Client v3Client;
    /// <summary>
    /// Always assigned. In V3 mode it is filled on first use by connecting the V3 client, so calls
    /// served entirely by the V3 client never trigger that work. The synchronous factory blocks on
    /// the asynchronous one.
    /// </summary>
    private readonly LazyAsync<NuGetFeedClient> v2Client;

    public NuGetConnector(Data.Tables.Connectors data) : base(FixUrlForNuGetOrg(data))
    {
        // Only this constructor reads StripSymbols and OmitInvaldVersions from configuration; the
        // URL-only constructor leaves both false.
        var feedConfig = ConnectorConfig.FromXml(data.ConnectorConfiguration_Xml);
        this.StripSymbols = feedConfig.StripSymbols;
        this.OmitInvaldVersions = feedConfig.OmitInvalidVersions;
        if (data.Connector_Url.EndsWith("index.json", StringComparison.OrdinalIgnoreCase))
        {
            this.v3Client = new NuGetV3Client(data.Connector_Url, this);
            this.v2Client = new LazyAsync<NuGetFeedClient>(
                () => this.GetV2FeedClientFromV3ClientAsync(TimeSpan.FromSeconds(30), this.GetCachedTextReaderAsync).GetAwaiter().GetResult(),
                () => this.GetV2FeedClientFromV3ClientAsync(TimeSpan.FromSeconds(30), this.GetCachedTextReaderAsync)
            );
        }
        else
        {
            // The V2 client is built eagerly and wrapped so callers always go through
            // v2Client.ValueAsync, whatever the mode.
            var client = GetV2FeedClient(data.Connector_Url, TimeSpan.FromSeconds(30), this.GetCachedTextReaderAsync, this.OmitInvaldVersions);
            this.v2Client = new LazyAsync<NuGetFeedClient>(() => client, () => Task.FromResult(client));
        }
    }
    /// <summary>
    /// The string is not shared with the base, so the URL is corrected again for the local checks;
    /// both calls give the same result.
    /// </summary>
    public NuGetConnector(string url) : base(FixUrlForNuGetOrg(url), FeedType.NuGet)
    {
        url = FixUrlForNuGetOrg(url);
        if (url.EndsWith("index.json", StringComparison.OrdinalIgnoreCase))
        {
            this.v3Client = new NuGetV3Client(url, this);
            this.v2Client = new LazyAsync<NuGetFeedClient>(
                () => this.GetV2FeedClientFromV3ClientAsync(TimeSpan.FromSeconds(30), null).GetAwaiter().GetResult(),
                () => this.GetV2FeedClientFromV3ClientAsync(TimeSpan.FromSeconds(30), null)
            );
        }
        else
        {
            // OmitInvaldVersions is still false here because this constructor never sets it.
            var client = GetV2FeedClient(url, TimeSpan.FromSeconds(30), this.GetCachedTextReaderAsync, this.OmitInvaldVersions);
            this.v2Client = new LazyAsync<NuGetFeedClient>(() => client, () => Task.FromResult(client));
        }
    }

    public bool StripSymbols { get; }
    public bool OmitInvaldVersions { get; }
    public new NuGetFeed Feed => (NuGetFeed)base.Feed;
    /// <summary>
    /// Plain substring matching, so any URL that contains one of these host names anywhere, even in
    /// its path or query, counts as public.
    /// </summary>
    public override bool IsPublicRepository => 
        this.ConnectorUrl.Contains("nuget.org")
        || this.ConnectorUrl.Contains("powershellgallery.com")
        || this.ConnectorUrl.Contains("chocolatey.org");


    /// <summary>
    /// These overloads let the V3 and V2 package types be passed as method groups to Where and
    /// FirstOrDefault; both check only the package id.
    /// </summary>
    private bool IsPackageIncluded(NuGetPackageV3 package) => this.IsPackageIncluded(package.Id);
    private bool IsPackageIncluded(NuGetPackageV2 package) => this.IsPackageIncluded(package.Id);

    /// <summary>
    /// Both paths keep the upstream TotalCount even after excluded packages are filtered out, so
    /// the count can exceed the items returned.
    /// </summary>
    public async Task<ISequenceSubset<NuGetPackageV3SearchResult>> SearchV3Async(string query, int skip, int? take, bool prerelease)
    {
        if (this.v3Client != null)
        {
            var result = await this.v3Client.SearchAsync(query, skip, take, prerelease).ConfigureAwait(false);
            return new SimpleResultSet<NuGetPackageV3SearchResult>(
                result.Where(this.IsPackageIncluded),
                result.TotalCount
            );
        }
        else
        {
            // A PowerShell-type feed with an empty query gets a download-count-ordered listing
            // instead of a search; skip and take are not applied on that path.
            var result = string.IsNullOrEmpty(query) && this.FeedType == FeedType.PowerShell
                ? await this.QueryAsync(new NuGetQueryOptions { OrderBy = "DownloadCount desc" }).ConfigureAwait(false)
                : await this.SearchAsync(new NuGetQueryOptions { Skip = skip, Top = take }, query, string.Empty, prerelease).ConfigureAwait(false);
            
            // The V2 results are already filtered by QueryAsync or SearchAsync; each is only
            // rewrapped as a V3 search result pointing at its download URL.
            return new SimpleResultSet<NuGetPackageV3SearchResult>(
                result.Select(p => new NuGetPackageV3SearchResult(p, this, p.DownloadUrl)),
                result.TotalCount
            );
        }
    }

    /// <summary>
    /// Lazily yields every included version record for the id. An excluded id yields nothing, and
    /// no request is made for it.
    /// </summary>
    public async IAsyncEnumerable<NuGetPackageV3> GetPackageMetadataV3Async(string id)
    {
        if (this.IsPackageIncluded(id))
        {
            if (this.v3Client != null)
            {
                IReadOnlyCollection<NuGetPackageV3> packages;

                try
                {
                    packages = await this.v3Client.GetPackageMetadataAsync(id).ConfigureAwait(false);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse hr && hr.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 from the V3 metadata lookup means the id is unknown upstream and
                    // becomes an empty sequence rather than an error.
                    packages = [];
                }

                foreach (var package in packages)
                {
                    if (this.IsPackageIncluded(package))
                        yield return package;
                }
            }
            else
            {
                // FindPackagesByIdAsync turns on FollowNextLinks, so every page of the V2 result
                // is read before the loop converts each entry.
                var result = await this.FindPackagesByIdAsync(new NuGetQueryOptions(), id).ConfigureAwait(false);
                foreach (var p in result)
                {
                    if (this.IsPackageIncluded(p))
                        yield return new NuGetPackageV3(p, this, p.DownloadUrl);
                }
            }
        }
    }
    /// <summary>
    /// Yields only version values. In V2 mode they come from the full by-id listing, the same one
    /// used for metadata.
    /// </summary>
    public async IAsyncEnumerable<PackageVersion<NuGetVersion>> GetPackageVersionsV3Async(string id)
    {
        if (this.IsPackageIncluded(id))
        {
            if (this.v3Client != null)
            {
                await foreach (var v in this.v3Client.GetPackageVersionsAsync(id).ConfigureAwait(false))
                    yield return v;
            }
            else
            {
                var result = await this.FindPackagesByIdAsync(new NuGetQueryOptions(), id).ConfigureAwait(false);
                foreach (var p in result.Select(p => p.Version))
                    yield return p;
            }
        }
    }
    /// <summary>
    /// Returns null for an excluded id. In V2 mode it also returns null when no matching package or
    /// download URL is found, or when the download fails.
    /// </summary>
    public async Task<Stream?> DownloadPackageV3Async(string id, PackageVersion<NuGetVersion> version)
    {
        if (!this.IsPackageIncluded(id))
            return null;

        if (this.v3Client != null)
        {
            return await this.v3Client.DownloadPackageAsync(id, version).ConfigureAwait(false);
        }
        else
        {
            // The V2 lookup filters on exact Id and the normalized version string, and uses the
            // first match; the same pattern recurs in the methods below.
            var result = await this.QueryAsync(new NuGetQueryOptions { PropertyValues = { { "Id", id }, { "Version", version.ToNormalizedUniqueString() } } }).ConfigureAwait(false);
            var package = result.FirstOrDefault();
            if (package == null)
                return null;
            return await this.GetDownloadStreamAsync(package.DownloadUrl);
        }
    }
    /// <summary>
    /// The V2 path downloads the whole package archive and reads the nuspec from it, since the V2
    /// query results carry no manifest object.
    /// </summary>
    public async Task<NuGetPackageMetadata?> DownloadPackageManifestV3Async(string id, PackageVersion<NuGetVersion> version)
    {
        if (!this.IsPackageIncluded(id))
            return null;

        if (this.v3Client != null)
        {
            return await this.v3Client.DownloadPackageManifestAsync(id, version).ConfigureAwait(false);
        }
        else
        {
            var result = await this.QueryAsync(new NuGetQueryOptions { PropertyValues = { { "Id", id }, { "Version", version.ToNormalizedUniqueString() } } }).ConfigureAwait(false);
            var package = result.FirstOrDefault();
            if (package == null)
                return null;

            // Unlike GetDownloadStreamAsync, OpenPackageAsync does not catch request failures, so
            // an HTTP error surfaces to the caller here.
            using var packageStream = await this.OpenPackageAsync(package).ConfigureAwait(false);
            if (packageStream == null)
                return null;
            using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read);

            // The expected name is the lower-cased id plus ".nuspec", compared case-insensitively
            // with each entry's full path. For example, id "My.Lib" matches "my.lib.nuspec" at the
            // archive root but not "content/my.lib.nuspec".
            var specFileName = id.ToLowerInvariant() + ".nuspec";
            foreach (var entry in archive.Entries)
            {
                // assumes root
                if (entry.FullName.Equals(specFileName, StringComparison.OrdinalIgnoreCase))
                {
                    using var nuspecStream = entry.Open();
                    return NuGetPackageMetadata.ReadFromNuspecFile(nuspecStream);
                }
            }
        }

        // Reached when the archive has no root-level nuspec with the expected name.
        return null;
    }

    /// <summary>
    /// Filtering is applied once after either branch, while TotalCount is taken unchanged from the
    /// source.
    /// </summary>
    public async Task<ISequenceSubset<string>> GetPackageIdAutocompleteResultsV3Async(string query, int skip, int? take, bool prerelease)
    {
        ISequenceSubset<string> packages;
        if (this.v3Client != null)
        {
            packages = await this.v3Client.GetPackageIdAutocompleteResultsAsync(query, skip, take, prerelease).ConfigureAwait(false);
        }
        else
        {
            // Search results from V2 are already filtered, so the later Where only has an effect
            // on the V3 branch.
            var result = await this.SearchAsync(new NuGetQueryOptions { Skip = skip, Top = take }, query, string.Empty, prerelease).ConfigureAwait(false);
            packages = new SimpleResultSet<string>(
                result.Select(p => p.Id),
                result.TotalCount
            );
        }

        return new SimpleResultSet<string>(
            packages.Where(this.IsPackageIncluded),
            packages.TotalCount
        );
    }
    public async IAsyncEnumerable<PackageVersion<NuGetVersion>> GetPackageVersionsAutocompleteResultsV3Async(string id, bool prerelease)
    {
        if (this.IsPackageIncluded(id))
        {
            if (this.v3Client != null)
            {
                await foreach (var p in this.v3Client.GetPackageVersionsAutocompleteResultsAsync(id, prerelease).ConfigureAwait(false))
                    yield return p;
            }
            else
            {
                var result = await this.FindPackagesByIdAsync(new NuGetQueryOptions(), id).ConfigureAwait(false);
                // V2 has no version-autocomplete call, so prerelease versions are removed here on
                // the client side when prerelease is false.
                var allowedVersions = result.Select(p => p.Version).Where(v => prerelease || !v.IsPrerelease);
                foreach (var v in allowedVersions)
                    yield return v;
            }
        }
    }

    /// <summary>
    /// In V2 mode the catalog entry is built from the matching V2 package's properties instead of
    /// being fetched.
    /// </summary>
    public async Task<NuGetPackageV3CatalogEntry?> GetCatalogEntryAsync(string id, PackageVersion<NuGetVersion> version)
    {
        if (!this.IsPackageIncluded(id))
            return null;

        if (this.v3Client != null)
        {
            return await this.v3Client.GetCatalogEntryAsync(id, version).ConfigureAwait(false);
        }
        else
        {
            var result = await this.QueryAsync(new NuGetQueryOptions { PropertyValues = { { "Id", id }, { "Version", version.ToNormalizedUniqueString() } } }).ConfigureAwait(false);
            var package = result.FirstOrDefault();
            if (package == null)
                return null;

            return new NuGetPackageV3CatalogEntry(package, this, package.DownloadUrl);
        }
    }


    /// <summary>
    /// Waits for the lazy V2 client, runs the query, wraps each package as a RemoteFeedPackage
    /// tagged with this connector's id, drops excluded ids and keeps the upstream TotalCount.
    /// SearchAsync, GetUpdatesAsync and FindPackagesByIdAsync follow the same shape.
    /// </summary>
    public async Task<IPackageQueryResults<ProGetFeedPackageV2>> QueryAsync(NuGetQueryOptions options)
    {
        try
        {
            var client = await this.v2Client.ValueAsync.ConfigureAwait(false);
            var data = await client.QueryAsync(UpdateFilter(options)).ConfigureAwait(false);
            return new CheckedQueryResults<ProGetFeedPackageV2>(
                data.Select(p => new RemoteFeedPackage(p, this)).Where(p => this.IsPackageIncluded(p)),
                data.TotalCount
            );
        }
        catch (Exception ex)
        {
            this.LogException(ex);
            // Any exception, including one from building the lazy client, is logged and carried in
            // the result object instead of being thrown.
            return new CheckedQueryResults<ProGetFeedPackageV2>(ex);
        }
    }
    /// <summary>
    /// Same wrapping and error handling as QueryAsync, using the feed's V2 search call.
    /// </summary>
    public async Task<IPackageQueryResults<ProGetFeedPackageV2>> SearchAsync(NuGetQueryOptions options, string searchTerm, string targetFramework, bool includePrerelease)
    {
        try
        {
            var client = await this.v2Client.ValueAsync.ConfigureAwait(false);
            var data = await client.SearchAsync(UpdateFilter(options), searchTerm, targetFramework, includePrerelease).ConfigureAwait(false);
            return new CheckedQueryResults<ProGetFeedPackageV2>(
                data.Select(p => new RemoteFeedPackage(p, this)).Where(p => this.IsPackageIncluded(p)),
                data.TotalCount
            );
        }
        catch (Exception ex)
        {
            this.LogException(ex);
            return new CheckedQueryResults<ProGetFeedPackageV2>(ex);
        }
    }
    /// <summary>
    /// Same wrapping and error handling as QueryAsync; the comma-style argument strings pass
    /// through to the V2 client unchanged.
    /// </summary>
    public async Task<IPackageQueryResults<ProGetFeedPackageV2>> GetUpdatesAsync(NuGetQueryOptions options, string packageIds, string versions, string targetFrameworks, bool includePrerelease, bool includeAllVersions, string versionConstraints)
    {
        try
        {
            var client = await this.v2Client.ValueAsync.ConfigureAwait(false);
            var data = await client.GetUpdatesAsync(UpdateFilter(options), packageIds, versions, targetFrameworks, includePrerelease, includeAllVersions, versionConstraints).ConfigureAwait(false);
            return new CheckedQueryResults<ProGetFeedPackageV2>(
                data.Select(p => new RemoteFeedPackage(p, this)).Where(p => this.IsPackageIncluded(p)),
                data.TotalCount
            );
        }
        catch (Exception ex)
        {
            this.LogException(ex);
            return new CheckedQueryResults<ProGetFeedPackageV2>(ex);
        }
    }
    /// <summary>
    /// Same as QueryAsync, except that this is the only V2 call that follows next-page links, so it
    /// returns every version of the id.
    /// </summary>
    public async Task<IPackageQueryResults<ProGetFeedPackageV2>> FindPackagesByIdAsync(NuGetQueryOptions options, string id)
    {
        try
        {
            var client = await this.v2Client.ValueAsync.ConfigureAwait(false);
            var data = await client.FindPackagesByIdAsync(UpdateFilter(options, followNextLinks: true), id).ConfigureAwait(false);
            return new CheckedQueryResults<ProGetFeedPackageV2>(
                data.Select(p => new RemoteFeedPackage(p, this)).Where(p => this.IsPackageIncluded(p)),
                data.TotalCount
            );
        }
        catch (Exception ex)
        {
            this.LogException(ex);
            return new CheckedQueryResults<ProGetFeedPackageV2>(ex);
        }
    }
    /// <summary>
    /// Fetches a package with its own HttpWebRequest. Basic authentication is sent only when a user
    /// name is set and the password is non-null; otherwise the process's default credentials are
    /// used.
    /// </summary>
    public async Task<Stream> OpenPackageAsync(ProGetFeedPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(package);

        var request = WebRequest.CreateHttp(package.DownloadUrl);
        // The user agent is built from the assembly version of the configuration type and the OS
        // version string.
        request.UserAgent = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})";
        if (!string.IsNullOrEmpty(this.UserName) && this.Password != null)
        {
            request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + GetBasicAuthToken());
        }
        else
        {
            request.UseDefaultCredentials = true;
        }
        // The connector's Timeout TimeSpan is converted to whole milliseconds for the request.
        request.Timeout = (int)this.Timeout.TotalMilliseconds;
        var response = await request.GetResponseAsync().ConfigureAwait(false);
        return response.GetResponseStream();
    }

    /// <summary>
    /// Returns release notes and repository information, taken from the V3 manifest or from the
    /// matching V2 package record.
    /// </summary>
    public async Task<ExtendedNuGetPackageInfo?> GetExtendedPackageInfoAsync(string id, PackageVersion<NuGetVersion> version)
    {
        if (!this.IsPackageIncluded(id))
            return null;

        if (this.v3Client != null)
        {
            var manifest = await this.v3Client.DownloadPackageManifestAsync(id, version).ConfigureAwait(false);
            if (manifest == null)
                return null;

            return new ExtendedNuGetPackageInfo(manifest.ReleaseNotes, manifest.Repository);
        }
        else
        {
            var result = await this.QueryAsync(new NuGetQueryOptions { PropertyValues = { { "Id", id }, { "Version", version.ToNormalizedUniqueString() } } }).ConfigureAwait(false);
            var package = result.FirstOrDefault();
            if (package == null)
                return null;

            return new ExtendedNuGetPackageInfo(package.ReleaseNotes, package.Repository);
        }
    }

    /// <summary>
    /// Returns null for an empty URL and for any failure during the request, so callers cannot tell
    /// a missing package from a network error.
    /// </summary>
    private async Task<Stream?> GetDownloadStreamAsync(string remoteContentUrl)
    {
        if (string.IsNullOrEmpty(remoteContentUrl))
            return null;

        try
        {
            var response = await this.GetDirectResponseAsync(remoteContentUrl).ConfigureAwait(false);
            // When the response declares a length, PositionStream reports it; DisposingStream ties
            // disposal of the response to disposal of the stream the caller receives.
            if (response.ContentLength >= 0)
                return new PositionStream(new DisposingStream(response.GetContentStream(), response), response.ContentLength);
            else
                return new DisposingStream(response.GetContentStream(), response);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds gzip decompression and, when both a user name and password are set, network credentials
    /// to the base class's request used for metadata calls.
    /// </summary>
    protected override async Task<HttpWebRequest> CreateWebRequestAsync(string url)
    {
        var req = await base.CreateWebRequestAsync(url).ConfigureAwait(false);
        req.AutomaticDecompression = DecompressionMethods.GZip;
        if (!string.IsNullOrEmpty(this.UserName) && this.Password != null)
            req.Credentials = new NetworkCredential(this.UserName, this.Password);

        return req;
    }

    /// <summary>
    /// Shared factory for V2 clients; UseLegacyVersioning is always off, and responses are read
    /// through the supplied reader function.
    /// </summary>
    private static NuGetFeedClient GetV2FeedClient(string url, TimeSpan timeout, Func<string, Task<TextReader>> getResponseAsync, bool omitInvaldVersions)
    {
        return new NuGetFeedClient(url, getResponseAsync)
        {
            Timeout = timeout,
            UseLegacyVersioning = false,
            OmitInvalidVersions = omitInvaldVersions
        };
    }
    /// <summary>
    /// Connects the V3 client first, because V2ApiUrl is read from the service index. Returns null
    /// when the index advertises no V2 endpoint.
    /// </summary>
    private async Task<NuGetFeedClient?> GetV2FeedClientFromV3ClientAsync(TimeSpan timeout, Func<string, Task<TextReader>>? getResponseAsync)
    {
        // Only reached from the V3-mode constructors' lazy factories, where v3Client has been
        // assigned.
        await this.v3Client!.ConnectAsync().ConfigureAwait(false);
        if(!string.IsNullOrEmpty(this.v3Client.V2ApiUrl))
        {
            return GetV2FeedClient(this.v3Client.V2ApiUrl, timeout, getResponseAsync!, this.OmitInvaldVersions);
        }
        return null;
    }

    /// <summary>
    /// Builds the log details according to the exception type, and for deprecated V2 queries also
    /// records that fact on the owning feed's configuration.
    /// </summary>
    private void LogException(Exception exception)
    {
        string? details;
        string? errorCategory = null;
        
        if (exception is NuGetConnectorException odata2Error)
        {
            // Connector errors log the request URL followed by the inner exception's full text.
            details = "Request URL: " + odata2Error.RequestUrl + Environment.NewLine + Environment.NewLine + exception.InnerException.ToString();
        }
        else if (exception is NuGetV2ConnectorApiDeprecatedException bad2Error)
        {
            details = "Request URL: " + bad2Error.RequestUrl + Environment.NewLine + Environment.NewLine + bad2Error.Message + Environment.NewLine + Environment.NewLine + exception.InnerException.ToString();
            errorCategory = "NuGet V2 Bad Requests";

            // The flag is set only when the connector belongs to a feed and is not already set,
            // and only when the feed has not hidden the message; once stored, later errors skip
            // the database write.
            if (this.FeedId is not null)
            {
                var feedTable = FeedCache.GetFeed(this.FeedId.Value);
                // A blank configuration, or one that does not deserialize to NuGetFeedConfig, is
                // replaced by a default configuration before the flag is set.
                var feedConfig = string.IsNullOrWhiteSpace(feedTable.FeedConfiguration_Xml) ? null : Persistence.DeserializeFromPersistedObjectXml(feedTable.FeedConfiguration_Xml) as NuGetFeedConfig;
                feedConfig ??= new NuGetFeedConfig();
                if (!feedConfig.HideV2DeprecatedQueriesUsedMessage && !feedConfig.V2DeprecatedQueriesUsed)
                {
                    feedConfig.V2DeprecatedQueriesUsed = true;
                    DB.Feeds_SetFeedProperty(
                        this.FeedId,
                        feedConfig: Persistence.SerializeToPersistedObjectXml(feedConfig)
                    );
                    // The cache is cleared after saving so that later reads of the feed see the
                    // updated flag.
                    FeedCache.Invalidate();
                }
            }
        }
        else
        {
            details = exception.ToString();
        }
        // Every branch ends in a single error entry, with a category only for deprecated V2
        // queries.
        LogSink.Log(this, MessageLevel.Error, $"Connector {this.ConnectorName} error: {exception.Message}", details, errorCategory, exception: exception);
    }

    /// <summary>
    /// Returns the caller's own options object unless next-link following is requested; in that
    /// case it returns a copy, so the caller's instance is never changed.
    /// </summary>
    private static NuGetQueryOptions UpdateFilter(NuGetQueryOptions options, bool followNextLinks = false)
    {
        if(followNextLinks)
            options = new NuGetQueryOptions(options) { FollowNextLinks = true };

        return options;
    }

    /// <summary>
    /// Mutates the connector record itself and returns the same instance, so the caller's record
    /// also holds the rewritten URL.
    /// </summary>
    private static Connectors FixUrlForNuGetOrg(Connectors c)
    {
        c.Connector_Url = FixUrlForNuGetOrg(c.Connector_Url);
        return c;
    }
    private static string FixUrlForNuGetOrg(string url)
    {
        try
        {
            var u = new Uri(url);
            if (u.Host.Equals("nuget.org", StringComparison.OrdinalIgnoreCase) || u.Host.Equals("www.nuget.org", StringComparison.OrdinalIgnoreCase))
            {
                if (url.EndsWith("#v2"))
                    return "http://nuget.org/api/v2";
                else
                    return NuGetGalleryUrl;
            }
        }
        catch { }

        return url;
    }

    /// <summary>
    /// V2 listing entry for a remote package: it copies the upstream properties minus the three
    /// names describing local state, matched without regard to case, and stamps the connector id.
    /// </summary>
    private sealed class RemoteFeedPackage : ProGetFeedPackageV2
    {
        private static readonly FrozenSet<string> ExcludedProperties = new[]
        {
            "IsLocalPackage",
            "IsCached",
            "ProGetConnectorId"
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

        public RemoteFeedPackage(NuGetPackageV2 package, NuGetConnector? connector) : base(GetRemoteProperties(package, connector?.ConnectorId))
        {
        }

        private static IEnumerable<NuGetPackagePropertyInfo> GetRemoteProperties(NuGetPackageV2 package, int? connectorId)
        {
            var properties = 
                package
                .GetAllProperties()
                .Where(p => !ExcludedProperties.Contains(p.PropertyName));

            // Without a connector no ProGetConnectorId property is added, because the upstream
            // value was already removed by the exclusion set.
            if (connectorId is not null)
                properties = properties.Concat([new NuGetPackagePropertyInfo("ProGetConnectorId", connectorId)]);

            return properties;
        }
    }
    /// <summary>
    /// Canonical package view backed by a V3 package record; most members forward to that record.
    /// </summary>
    private sealed class RemoteCanonicalPackage : RemotePackage, ICanonicalNuGetPackage
    {
        public RemoteCanonicalPackage(NuGetPackageV3 package, NuGetConnector connector)  : base(connector)
        {
            this.NuGetPackage = package;
        }

        /// <summary>
        /// The package identifier always uses the NuGet feed type and the normalized version,
        /// whatever kind of feed the connector serves.
        /// </summary>
        public override PackageVersionId PUrl => new PackageVersionId(
            new PackageNameId(FeedType.NuGet, this.NuGetPackage.Id),
            this.NuGetPackage.Version.ToNormalizedUniqueString()
        );
        public new NuGetFeed Feed => ((NuGetConnector)this.Connector).Feed;
        public NuGetPackageV3 NuGetPackage { get; }
        public override string Summary => this.NuGetPackage.Summary;
        /// <summary>
        /// Chocolatey descriptions are treated as plain text; all other feed types get preformatted
        /// text.
        /// </summary>
        public override FormattedText? Description => new FormattedText(this.NuGetPackage.Description, this.Feed.FeedType == FeedType.Chocolatey ? TextFormat.Plain : TextFormat.Preformatted);
        public override bool Listed => this.NuGetPackage.Listed;
        public override long? Downloads => this.NuGetPackage.Downloads;
        public override string? IconUrl => this.NuGetPackage.IconUrl;
        public override string Name => this.NuGetPackage.Id;
        public override byte[] SHA512 => this.NuGetPackage.SHA512;
        public override byte[] SHA1 => this.NuGetPackage.SHA1;
        /// <summary>
        /// A package counts as deprecated when any deprecation record exists; the reason shown is
        /// the first one listed, or null.
        /// </summary>
        public override bool Deprecated => this.NuGetPackage.Deprecation != null;
        public override string? DeprecationReason => this.NuGetPackage.Deprecation?.Reasons?.FirstOrDefault();
        long? IPackageMetadata.Size => this.NuGetPackage.Size;
        PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => this.NuGetPackage.GetLicenseDeclaration();
        DateTime? IPackageMetadata.Published => this.NuGetPackage.Published;

        bool IPackageMetadata.TryGetProperty(string name, out object? value)
        {
            // Blocks on the asynchronous property lookup; a null value is reported as a missing
            // property.
            value = this.NuGetPackage.GetPropertyAsync(name).GetAwaiter().GetResult();
            return value != null;
        }
    }

    void IDisposable.Dispose()
    {
    }

    /// <summary>
    /// In V3 mode it fetches all metadata for the id and picks the included record with exactly the
    /// requested version; a 404 gives null. In V2 mode it uses an exact Id and version query.
    /// </summary>
    async Task<ICanonicalNuGetPackage?> IConnector<ICanonicalNuGetPackage, NuGetConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        var id = purl.Name.Name;
        var version = PackageVersion<NuGetVersion>.Parse(purl.Version);
        NuGetPackageV3? package = null;
        
        if (this.v3Client != null)
        {
            try
            {
                var metadata = await this.v3Client.GetPackageMetadataAsync(id).ConfigureAwait(false);
                package = metadata.Where(this.IsPackageIncluded).FirstOrDefault(p => p.Version == version);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse hr && hr.StatusCode == HttpStatusCode.NotFound)
            {
            }
        }
        else
        {
            var result = await this.QueryAsync(new NuGetQueryOptions { PropertyValues = { { "Id", id }, { "Version", version.ToNormalizedUniqueString() } } }).ConfigureAwait(false);

            var p = result.FirstOrDefault(this.IsPackageIncluded);
            if (p != null)
                package = new NuGetPackageV3(p, this, p.DownloadUrl);
        }

        return package != null ? new RemoteCanonicalPackage(package, this) : null;
    }
    /// <summary>
    /// A null or empty version yields every included version of the name; otherwise only records
    /// whose version equals the parsed one.
    /// </summary>
    async IAsyncEnumerable<ICanonicalNuGetPackage> IConnector<ICanonicalNuGetPackage, NuGetConnector>.GetPackagesAsync(PackageNameId name, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var wantedVersion = string.IsNullOrEmpty(version) ? null : PackageVersion<NuGetVersion>.Parse(version);

        await foreach (NuGetPackageV3 p in this.GetPackageMetadataV3Async(name.Name).ConfigureAwait(false))
        {
            if (wantedVersion == null || wantedVersion == p.Version)
            {
                yield return new RemoteCanonicalPackage(p, this);
            }
        }
    }
    /// <summary>
    /// Uses the remote content URL from the V3 record, so failures come back as null as in
    /// GetDownloadStreamAsync.
    /// </summary>
    Task<Stream?> IConnector<ICanonicalNuGetPackage, NuGetConnector>.DownloadPackageAsync(ICanonicalNuGetPackage package, CancellationToken cancellationToken) 
        => this.GetDownloadStreamAsync(package.NuGetPackage.RemoteContentUrl);
    /// <summary>
    /// Prerelease packages are always included, and a missing skip means starting at the first
    /// result.
    /// </summary>
    async IAsyncEnumerable<ICanonicalNuGetPackage> IConnector<ICanonicalNuGetPackage, NuGetConnector>.SearchPackagesAsync(string query, int? maxCount, int? skip, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var p in await this.SearchV3Async(query, skip ?? 0, maxCount, true).ConfigureAwait(false))
            yield return new RemoteCanonicalPackage(p, this);
    }
    /// <summary>
    /// The feedType argument is not used; the URL-only constructor decides between V2 and V3 from
    /// the URL.
    /// </summary>
    static NuGetConnector IConnector<ICanonicalNuGetPackage, NuGetConnector>.Create(string url, FeedType feedType)
    {
        return new NuGetConnector(url);
    }
    /// <summary>
    /// Builds from the stored record, so StripSymbols and OmitInvaldVersions come from its
    /// configuration XML.
    /// </summary>
    static NuGetConnector IConnector<ICanonicalNuGetPackage, NuGetConnector>.Create(Connectors data)
    {
        return new NuGetConnector(data);
    }
}
