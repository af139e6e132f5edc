/*
 * Connects to a remote Conda channel and keeps a local cached index of its channeldata.json and
 * each subdir's repodata in step with it. Package lookup, search, download metadata and
 * channel/repo data output are all served from that index. Every read path first awaits
 * UpdateIndexAsync, which returns early while the last fetch is newer than MinUpdateTime.
 * Otherwise it makes conditional requests for channeldata.json and then for every subdir,
 * preferring repodata.json.bz2. Each operation opens its own index through GetIndex and disposes
 * it afterwards. Results are filtered through IsPackageIncluded, and index writes happen under an
 * exclusive lock that is saved on success or discarded on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Projects;
using Privobex.ProGet.Web;
using Privobex.Web;
using Quartz;

#nullable enable

namespace Privobex.ProGet.Feeds.Conda
{
    /// <summary>
    /// Provides access to remote Conda indexes.
    /// </summary>
    public sealed class CondaConnector : Connector<PypiVersion>, IConnector<ICondaPackage, CondaConnector>, ILocalIndexFileConnector
    {
        public const string MainCondaRepoUrl = "https://repo.anaconda.com/pkgs/main/";
        public const string CondaForgeUrl = "https://conda.anaconda.org/conda-forge/";

        public CondaConnector(Data.Tables.Connectors data) : base(data)
        {
        }
        public CondaConnector(string url) : base(url, FeedType.Conda)
        {
        }

        /// <summary>
        /// The configured CondaMinCachePeriod is in minutes and takes priority; for example, 5
        /// gives five minutes. Without it, public repositories wait 60 minutes between fetches and
        /// all others wait 10.
        /// </summary>
        public TimeSpan MinUpdateTime { get { return Config.CondaMinCachePeriod is int m ? new TimeSpan(0, m, 0) : new TimeSpan(0, this.IsPublicRepository ? 60 : 10, 0); } }
        /// <summary>
        /// This is a plain substring test on the URL, so both MainCondaRepoUrl and CondaForgeUrl
        /// count as public, as does any URL containing those host names.
        /// </summary>
        public override bool IsPublicRepository => this.ConnectorUrl.Contains("repo.anaconda.com") || this.ConnectorUrl.Contains("anaconda.org");
        public override bool SupportsMetadataCaching => false;

        static CondaConnector IConnector<ICondaPackage, CondaConnector>.Create(string url, FeedType feedType) => new(url);
        static CondaConnector IConnector<ICondaPackage, CondaConnector>.Create(Data.Tables.Connectors data) => new(data);

        public async Task<Stream?> DownloadPackageAsync(string subdir, string name, string version, string build, CondaArchiveFormat format, CancellationToken cancellationToken = default)
        {
            // Only the two archive formats map to a file extension; any other value throws before
            // a request is built.
            string ext = format switch
            {
                CondaArchiveFormat.TarBz2 => ".tar.bz2",
                CondaArchiveFormat.Conda => ".conda",
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            };

            // Each segment is escaped on its own so the slash between subdir and file name stays
            // literal. For example, subdir "linux-64", name "numpy", version "1.26.4", build
            // "py312_0" and TarBz2 give "linux-64/numpy-1.26.4-py312_0.tar.bz2", which ResolveUrl
            // then resolves.
            string url = this.ResolveUrl(Uri.EscapeDataString(subdir) + "/" + Uri.EscapeDataString(name) + "-" + Uri.EscapeDataString(version) + "-" + Uri.EscapeDataString(build) + ext);

            var request = await this.CreateWebRequestAsync(url).ConfigureAwait(false);
            // Buffering is off so the package body is streamed to the caller rather than read into
            // memory first.
            request.AllowReadStreamBuffering = false;
            try
            {
                var response = await request.GetResponseAsync().ConfigureAwait(false);
                // The response is not disposed here. It goes with its stream into DisposingStream,
                // and the caller owns the returned stream.
                return new PositionStream(new DisposingStream(response.GetResponseStream(), response), response.ContentLength);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 means the package file does not exist, so null is returned; every other
                // web error propagates.
                return null;
            }
        }

        Task<Stream?> IConnector<ICondaPackage, CondaConnector>.DownloadPackageAsync(ICondaPackage package, CancellationToken cancellationToken)
        {
            // The version's OriginalString is used so the file name is built from the version text
            // as recorded in the manifest.
            return this.DownloadPackageAsync(package.Manifest.Subdir, package.Manifest.Name, package.Manifest.Version.OriginalString, package.Manifest.Build, package.Manifest.Format, cancellationToken);
        }
        async Task<ICondaPackage?> IConnector<ICondaPackage, CondaConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
        {
            // GetPackagesAsync narrows only by name and version, but several entries can share
            // those. The first one whose PUrl equals purl is returned, or null if none does.
            await foreach (var pythonPackage in this.GetPackagesAsync(purl.Name, purl.Version, cancellationToken).ConfigureAwait(false))
            {
                if (pythonPackage.PUrl == purl)
                    return pythonPackage;
            }

            return null;
        }
        public async IAsyncEnumerable<ICondaPackage> GetPackagesAsync(PackageNameId? name, string? version = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The index is refreshed before it is opened, so reads see the latest data the
            // throttle allows.
            await UpdateIndexAsync(cancellationToken).ConfigureAwait(false);
            var index = GetIndex();
            try
            {
                // A null name lists the latest packages with no count limit. Otherwise the index
                // is asked for that name, and for the version when one is given.
                var packages = (name is null
                    ? index.GetLatestPackages(int.MaxValue)
                    : index.GetPackage(name.Name, version));

                foreach (var package in packages)
                {
                    if (!this.IsPackageIncluded(package.Manifest.Name))
                        continue;

                    yield return package;
                }
            }
            finally
            {
                // Because this sits in a finally inside an iterator, the index is also disposed
                // when the caller stops enumerating early.
                index?.Dispose();
            }
        }
        async IAsyncEnumerable<ICondaPackage> IConnector<ICondaPackage, CondaConnector>.SearchPackagesAsync(string? query, int? maxCount, int? skip, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await UpdateIndexAsync(cancellationToken).ConfigureAwait(false);
            var index = GetIndex();

            try
            {
                // A blank or whitespace query lists the latest packages, and maxCount applies only
                // to that branch.
                var packages = string.IsNullOrWhiteSpace(query)
                    ? index.GetLatestPackages(maxCount ?? int.MaxValue)
                    : index.SearchPackages(query);

                foreach (var package in packages)
                {
                    if (!this.IsPackageIncluded(package.Manifest.Name))
                        continue;

                    yield return package;
                }
            }
            finally
            {
                index?.Dispose();
            }
        }

        public async ValueTask<DateTime?> GetLastModifiedDateAsync(CancellationToken cancellationToken = default)
        {
            await this.UpdateIndexAsync(cancellationToken).ConfigureAwait(false);

            var index = this.GetIndex();

            try
            {
                // The date is read after UpdateIndexAsync, so it reflects the most recent fetch
                // the throttle allowed.
                return index.LastModifiedDate;
            }
            finally
            {
                index.Dispose();
            }
        }
        public async Task UpdateIndexAsync(CancellationToken cancellationToken = default)
        {
            using (var index = this.GetIndex())
            {
                try
                {
                    // If the index has never been fetched, the update always proceeds. For
                    // example, with MinUpdateTime at 10 minutes and a fetch 4 minutes ago, it
                    // returns without any network request.
                    if (index.LastFetchDate is not null && DateTime.UtcNow.Subtract(index.LastFetchDate.Value) < this.MinUpdateTime)
                        return;

                    string channelDataUrl = this.ResolveUrl("channeldata.json");

                    var channelDataRequest = await this.CreateWebRequestAsync(channelDataUrl).ConfigureAwait(false);
                    channelDataRequest.AllowReadStreamBuffering = false;
                    // A stored modification time turns this into a conditional request, so an
                    // unchanged channel answers 304 with no body.
                    if (index.ChannelFetchInfo?.Modified is not null)
                        channelDataRequest.IfModifiedSince = index.ChannelFetchInfo.Modified.GetValueOrDefault();

                    // GetResponseWith304Async hands back a 304 as a normal response instead of
                    // throwing.
                    var channelDataResponse = await GetResponseWith304Async(channelDataRequest).ConfigureAwait(false);
                    using (channelDataResponse)
                    {
                        IReadOnlyCollection<string> repoSubdirs;
                        if (channelDataResponse.StatusCode == HttpStatusCode.NotModified)
                        {
                            // When channeldata.json is unchanged, the stored subdir list is
                            // reused, but each subdir's repodata is still checked below.
                            repoSubdirs = index.GetSubdirs();
                        }
                        else
                        {
                            using var channelDataStream = channelDataResponse.GetResponseStream();
                            // If BeginChannelDataUpdate returns false, the whole update is
                            // abandoned, including every subdir.
                            if (!index.BeginChannelDataUpdate())
                                return;

                            // The Last-Modified header is stored in UTC so later If-Modified-Since
                            // values compare consistently.
                            repoSubdirs = index.UpdateChannelIndex(channelDataStream, channelDataResponse.LastModified.ToUniversalTime(), cancellationToken);
                        }

                        foreach (var subdir in repoSubdirs)
                        {
                            // Errors in one subdir are logged and swallowed, so the remaining
                            // subdirs still update and the run still saves.
                            try
                            {
                                index.UpdateStatus($"Updating {subdir} directory");

                                // The subdir's stored Modified time becomes If-Modified-Since; a
                                // subdir with no fetch record is requested unconditionally.
                                var fetchInfo = index.RepoFetchInfo.TryGetValue(subdir, out var info) ? info.Modified : null;
                                var response = await this.GetRepoDataAsync(subdir, fetchInfo).ConfigureAwait(false);
                                // A null response means the repodata was not modified, so the
                                // subdir keeps its current index data.
                                if (response is not null)
                                {
                                    try
                                    {
                                        // BeginRepoDataUpdate is called before parsing, and the
                                        // stream is disposed in the finally even if parsing
                                        // throws.
                                        index.BeginRepoDataUpdate(subdir);
                                        index.UpdateRepoIndex(subdir, response.Stream, response.LastModified?.ToUniversalTime(), cancellationToken);
                                    }
                                    finally
                                    {
                                        response.Stream.Dispose();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this.LogError($"Error indexing {subdir} repo: {ex.Message}", ex);
                            }
                        }

                        index.UpdateStatus("Update Complete");
                        // The fetch date is set and the lock released with saving only after every
                        // subdir has been attempted, so a later call within MinUpdateTime skips
                        // the whole run.
                        index.SetLastFetchDate();
                        index.ReleaseExclusiveLock(saveChanges: true);
                    }
                }
                catch when (index.LockTaken)
                {
                    index.ReleaseExclusiveLock(saveChanges: false);
                    throw;
                }
            }
        }
        internal async Task GetChannelDataAsync(ChannelDataBuilder channelDataBuilder, CancellationToken cancellationToken = default)
        {
            await this.UpdateIndexAsync(cancellationToken).ConfigureAwait(false);
            using var index = this.GetIndex();
            // Only packages passing IsPackageIncluded are added to the builder.
            foreach (var package in index.GetChannelData())
            {
                if (this.IsPackageIncluded(package.Name))
                    channelDataBuilder.Add(package);
            }
        }
        internal async Task WriteRepoDataAsync(RepoDataBuilder repoDataBuilder, CancellationToken cancellationToken)
        {
            await this.UpdateIndexAsync(cancellationToken).ConfigureAwait(false);
            using var index = this.GetIndex();
            // The builder's Subdir and Format select which stored repodata entries are read, and
            // each entry is filtered by package name.
            foreach (var package in index.GetRepoData(repoDataBuilder.Subdir, repoDataBuilder.Format))
            {
                if (this.IsPackageIncluded(package.Key.Name))
                    repoDataBuilder.Write(package.Value);
            }
        }

        /// <summary>
        /// Each call opens a separate index instance through CachedIndexFileMan, and every caller
        /// here disposes it.
        /// </summary>
        private IndexedCondaRepository GetIndex()
        {
            return CachedIndexFileMan.OpenIndexFile<CondaConnector, IndexedCondaRepository>(this);
        }

        /// <summary>
        /// Returns null on 304. A 404 for the .bz2 file falls back to plain repodata.json; any
        /// other failure propagates after the response is disposed.
        /// </summary>
        private async Task<RepoDataResponse?> GetRepoDataAsync(string subdir, DateTime? ifModifiedSince)
        {
            // prefer .bz2, then raw
            var compressed = true;
            var request = await this.CreateWebRequestAsync(this.ResolveUrl(subdir + "/repodata.json.bz2")).ConfigureAwait(false);
            request.AllowReadStreamBuffering = false;
            if (ifModifiedSince is not null)
                request.IfModifiedSince = ifModifiedSince.GetValueOrDefault();

            HttpWebResponse? response = null;

            try
            {
                try
                {
                    response = await GetResponseWith304Async(request).ConfigureAwait(false);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    // The 404 response is disposed before the uncompressed URL is tried, and
                    // compressed is cleared so no decompressor is applied.
                    httpResponse.Dispose();
                    compressed = false;
                    request = await this.CreateWebRequestAsync(this.ResolveUrl(subdir + "/repodata.json")).ConfigureAwait(false);
                    request.AllowReadStreamBuffering = false;
                    if (ifModifiedSince is not null)
                        request.IfModifiedSince = ifModifiedSince.GetValueOrDefault();

                    response = await GetResponseWith304Async(request).ConfigureAwait(false);
                }

                if (response.StatusCode == HttpStatusCode.NotModified)
                    return null;

                var stream = response.GetResponseStream();
                try
                {
                    if (compressed)
                        stream = SharpCompress.Compressors.BZip2.BZip2Stream.Create(stream, SharpCompress.Compressors.CompressionMode.Decompress, false, false);

                    // From here the caller owns both the stream and the response, through
                    // DisposingStream.
                    return new RepoDataResponse(new DisposingStream(stream, response), response.LastModified);
                }
                catch
                {
                    // If wrapping fails, the raw stream is closed here, and the outer catch
                    // disposes the response.
                    stream.Dispose();
                    throw;
                }
            }
            catch
            {
                response?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// HttpWebRequest throws a WebException for 304, so that case is caught and its response
        /// returned. Every other status still throws.
        /// </summary>
        private static async Task<HttpWebResponse> GetResponseWith304Async(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotModified)
            {
                return httpResponse;
            }
        }

        /// <summary>
        /// Pairs the repodata body stream with the response's Last-Modified header, which
        /// UpdateIndexAsync stores in UTC.
        /// </summary>
        private sealed class RepoDataResponse
        {
            public RepoDataResponse(Stream stream, DateTime? lastModified)
            {
                this.Stream = stream;
                this.LastModified = lastModified;
            }

            public Stream Stream { get; }
            public DateTime? LastModified { get; }
        }
    }
}
