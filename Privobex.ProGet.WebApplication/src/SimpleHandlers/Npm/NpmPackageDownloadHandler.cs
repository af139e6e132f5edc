/*
 * Serves npm tarball downloads for paths of the form "/<name>/-/<name>-<version>.tgz" or
 * "/@<scope>/<name>/-/<name>-<version>.tgz". After the download permission and the feed's license
 * rules are checked, a locally stored package has its download recorded and is streamed from the
 * feed. Otherwise each connector that includes the package is asked in turn for remote metadata,
 * and the first that yields a tarball URL has the file relayed to the client, cached into the feed
 * on the way when the feed is set to cache connectors. Returning false lets NpmHandler try its
 * next sub-handler.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.IO;
using Privobex.ProGet.Common;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Extensibility.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Npm
{
    internal sealed class NpmPackageDownloadHandler : NpmFeedHandlerBase
    {
        protected override async Task<bool> TryProcessRequestAsync(HttpContext context, NpmFeed feed, string relativeUrl)
        {
            // Null means the path is not a tarball path, so returning false leaves it for another
            // sub-handler.
            var packageInfo = TryGetPackageName(relativeUrl);
            if (packageInfo == null)
                return false;

            // The permission check comes only after the path shape has matched, so URLs meant for
            // other sub-handlers are not checked against the download task here.
            ValidateTasks(feed.FeedId, SecuredTask.Feeds_DownloadPackage);

            var packageName = new NpmPackageId(packageInfo.Name, packageInfo.Scope);
            var packageVersion = NpmVersion.Parse(packageInfo.Version);

            var metadata = await feed.TryGetPackageAsync(packageName, packageVersion);
            // A package the feed does not know falls through with false, and NpmHandler ends with
            // 404 if nothing else claims the request.
            if (metadata == null)
                return false;

            // The first license with a block reason stops the download with a 400 carrying that
            // reason.
            foreach (var license in metadata.Licenses)
            {
                var blockReason = await feed.GetLicenseRuleBlockReasonAsync(license);
                if (blockReason != null)
                    throw new HandlerException(400, blockReason);
            }

            if (metadata.IsLocal)
            {
                // The download is counted here, so the open call below is told DoNotRecordDownload
                // to keep it from being counted twice.
                await RecordPackageDownloadAsync(context, packageInfo, feed, packageVersion);

                using (var package = await feed.OpenPackageAsync(packageName, packageVersion, OpenPackageOptions.DoNotRecordDownload))
                    await context.Response.TransmitStreamAsync(package, "package.tgz", "application/octet-stream");
            }
            else
            {
                var nameText = packageName.ToString();
                // Only connectors whose filter includes this package name are asked, in the feed's
                // connector order.
                var connectors = feed.Connectors.Where(c => c.IsPackageIncluded(nameText));

                foreach (var connector in connectors)
                {
                    var remoteMetadata = await connector.GetRemotePackageMetadataAsync(packageName.Scope, packageName.Name, packageVersion.ToString());
                    if (remoteMetadata == null)
                        continue;

                    var tarballUrl = GetTarballUrl(remoteMetadata);
                    if (string.IsNullOrEmpty(tarballUrl))
                        continue;

                    var request = connector.CreateWebRequest(tarballUrl);
                    // Turning off decompression passes the tgz bytes on exactly as received, so
                    // they agree with the Content-Length copied from the remote response.
                    request.AutomaticDecompression = DecompressionMethods.None;

                    using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    using (var responseStream = response.GetResponseStream())
                    {
                        // Output is not buffered, so bytes reach the client while they are still
                        // arriving.
                        context.Response.BufferOutput = false;
                        context.Response.ContentType = "application/octet-stream";
                        context.Response.AppendHeader("Content-Length", response.ContentLength.ToString());

                        if (feed.CacheConnectors)
                        {
                            // The whole download is copied into a temporary stream first so that
                            // it can be read twice: once for the cache and once for the client.
                            using (var tempStream = TemporaryStream.Create(response.ContentLength))
                            {
                                await responseStream.CopyToAsync(tempStream);

                                tempStream.Position = 0;

                                // A failed cache write is swallowed so that the client still
                                // receives the file.
                                try
                                {
                                    await feed.CachePackageAsync(tempStream);
                                }
                                catch
                                {
                                }

                                tempStream.Position = 0;
                                await tempStream.CopyToAsync(context.Response.OutputStream);
                            }
                        }
                        else
                        {
                            await responseStream.CopyToAsync(context.Response.OutputStream);
                        }
                    }

                    // The first connector that yields a tarball URL ends the search. A failed
                    // remote request is not caught here and reaches NpmHandler's catch as a 500.
                    return true;
                }
            }

            // Reached for a local package after it was sent, or when no connector could serve the
            // file, in which case the request falls through.
            return metadata.IsLocal;
        }

        private static async Task RecordPackageDownloadAsync(HttpContext context, PackageInfo packageInfo, NpmFeed feed, NpmVersion version)
        {
            using (var db = new Context())
            {
                // The per-version count always goes to the npm package table. The statistics row
                // is written only when package statistics are enabled, with the anonymous user's
                // name when nobody is signed in and empty strings for a missing host address or
                // user agent.
                if (version != null)
                {
                    await db.NpmPackages_IncrementDownloadCountAsync(feed.FeedId, packageInfo.Name, packageInfo.Scope, version.ToString());
                }

                if (ProGetConfig.Feeds.PackageStatisticsEnabled)
                {
                    await db.PackageDownloads_AddDownloadAsync(
                        feed.FeedName,
                        packageInfo.FullName,
                        packageInfo.Version.ToString(),
                        WebUserContext.UserInfo?.Name ?? UserDirectoryBase.AnonymousUser.Name,
                        context.Request.UserHostAddress ?? "",
                        context.Request.UserAgent ?? ""
                    );
                }
            }
        }

        /// <summary>
        /// Reads "dist.tarball" from the remote metadata and returns null when "dist" is absent or
        /// is not an object.
        /// </summary>
        private static string GetTarballUrl(JObject metadata)
        {
            var dist = metadata.Property("dist");
            if (dist != null)
            {
                var distObj = dist.Value as JObject;
                if (distObj != null)
                {
                    return (string)distObj.Property("tarball");
                }
            }

            return null;
        }

        private static PackageInfo TryGetPackageName(string relativeUrl)
        {
            // For example, "/@types/node/-/node-18.0.0.tgz" splits into "@types", "node", "-" and
            // "node-18.0.0.tgz", which gives scope "types", name "node" and file name
            // "node-18.0.0.tgz".
            var parts = relativeUrl.TrimStart('/').Split(new[] { '/' });
            if (parts.Length == 0)
                return null;

            var scope = string.Empty;
            string name;
            string fileName;

            // A scoped path needs exactly four segments and an unscoped path three, with a literal
            // "-" in the segment before the file name. Any other shape returns null.
            if (parts[0].StartsWith("@"))
            {
                if (parts.Length != 4 || parts[2] != "-")
                    return null;

                scope = Uri.UnescapeDataString(parts[0].TrimStart('@'));
                name = Uri.UnescapeDataString(parts[1]);
                fileName = Uri.UnescapeDataString(parts[3]);
            }
            else
            {
                if (parts.Length != 3 || parts[1] != "-")
                    return null;

                name = Uri.UnescapeDataString(parts[0]);
                fileName = Uri.UnescapeDataString(parts[2]);
            }

            // The file name must start with the package name plus a hyphen, and names beginning
            // with "-" are rejected.
            if (name.StartsWith("-") || !fileName.StartsWith(name + "-"))
                return null;

            fileName = fileName.Substring(name.Length + 1);
            // The remainder must be non-empty, must not start with "-", and must end in ".tgz" in
            // any letter case. Stripping the suffix then turns "18.0.0.tgz" into the version
            // "18.0.0".
            if (fileName.Length == 0 || fileName.StartsWith("-") || !fileName.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
                return null;

            fileName = fileName.Substring(0, fileName.Length - ".tgz".Length);

            return new PackageInfo(scope, name, fileName);
        }

        /// <summary>
        /// Holds the unescaped pieces of a tarball path. Scope is empty for an unscoped package.
        /// </summary>
        private sealed class PackageInfo
        {
            public PackageInfo(string scope, string name, string version)
            {
                this.Name = name;
                this.Scope = scope;
                this.Version = version;
            }

            public string Name { get; }
            public string Scope { get; }
            public string Version { get; }
            public string FullName
            {
                get
                {
                    if (string.IsNullOrEmpty(this.Scope)) return this.Name;

                    return "@" + this.Scope + "/" + this.Name;
                }
            }
        }
    }
}
