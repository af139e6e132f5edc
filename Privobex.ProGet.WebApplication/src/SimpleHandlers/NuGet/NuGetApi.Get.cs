/*
 * Serves package downloads. It checks the DownloadPackage privilege and finds either the requested
 * version or the latest one. It refuses packages blocked by vulnerability or license rules. It
 * then sends the stored file, or a copy fetched through the package's connector, with symbol and
 * source entries optionally stripped, and records statistics afterwards. Errors before the
 * transfer are written straight into the response, while HandlerException is left to the
 * dispatcher. An ObjectDisposedException during transfer or recording ends the request without
 * changing the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGet
{
    internal static partial class NuGetApi
    {
        /// <summary>
        /// Unlike the PUT and DELETE handlers, this path never calls AuthenticateUser, so it relies
        /// only on the privileges of the user already attached to the request.
        /// </summary>
        private static class GetHandler
        {
            public static async Task ProcessGetRequestAsync(HttpContext context, RequestData urlData)
            {
                using (var feed = NuGetFeed.GetNuGetFeed(urlData.Feed.Feed_Name))
                {
                    bool isAuthorized = WebUserContext.IsAuthorizedForTask(IndividualFeedRolePrivileges.DownloadPackage, feed.FeedId);
                    if (!isAuthorized)
                    {
                        // Answers 401 with a Basic challenge naming the feed, so a client can
                        // retry with credentials; the header is added after WriteError, which
                        // clears the buffered output.
                        WriteError(context, 401, $"You are not authorized to view this feed because the user {WebUserContext.UserInfo.Name} does not have the Feeds_DownloadPackage privilege.");
                        context.Response.AddHeader("WWW-Authenticate", $"Basic realm=\"ProGet Feed {feed.FeedName}\"");
                        return;
                    }

                    // With no version in the URL, an OData filter picks the feed's latest version,
                    // limited to one row; with a version, the lookup matches Id and the original
                    // version text. Single quotes are doubled to escape the literal, e.g. O'Brien
                    // becomes 'O''Brien'.
                    var package = (await feed.QueryAsync(
                        urlData.PackageVersion == null ?
                            new NuGetQueryOptions
                            {
                                Filter = $"(Id eq '{urlData.PackageId.Replace("'", "''")}') and IsLatestVersion",
                                Top = 1
                            } : new NuGetQueryOptions
                            {
                                PropertyValues =
                                {
                                    { "Id", urlData.PackageId },
                                    { "Version", urlData.PackageVersion.OriginalString },
                                }
                            }
                    )).FirstOrDefault();

                    if (package == null)
                    {
                        WriteError(context, 404, "The package was not found.");
                        return;
                    }

                    // The block checks use the resolved package, so a request for the latest
                    // version is judged on the version actually found; both answer 400.
                    if (await feed.IsBlockedDueToVulnerabilityAsync(package.Id, package.Version))
                    {
                        WriteError(context, 400, "This package cannot be downloaded because it has known security vulnerabilities.");
                        return;
                    }

                    var licenseBlock = await feed.GetLicenseRuleBlockReasonAsync(package.LicenseUrl);
                    if (licenseBlock != null)
                    {
                        WriteError(context, 400, licenseBlock);
                        return;
                    }

                    // Uses the version text from the URL when given, else the resolved version,
                    // e.g. Foo with no URL version and latest 2.1.0 gives Foo.2.1.0.nupkg.
                    var packageFileName = $"{package.Id}.{urlData.PackageVersion?.OriginalString ?? package.Version.OriginalString}.nupkg";
                    // Symbols are kept unless the package is not cached, the feed is a ProGet feed
                    // that strips symbols, and includeSymbols does not equal Domains.YN.Yes
                    // (compared case-insensitively); connector packages can still be stripped by
                    // the global setting inside TransmitPackageAsync.
                    bool includeSymbols = package.IsCached
                        || feed.FeedType != FeedType.ProGet
                        || !feed.StripSymbolFiles
                        || string.Equals(context.Request.QueryString["includeSymbols"], Domains.YN.Yes, StringComparison.OrdinalIgnoreCase);

                    try
                    {
                        // The download is recorded only after the transfer completes; if
                        // transmission throws, nothing is counted.
                        await TransmitPackageAsync(context, package, packageFileName, includeSymbols, feed);
                        await RecordPackageDownloadAsync(context, package, feed);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }

            /// <summary>
            /// Local packages are read from the package store, and a cached local package that is
            /// missing there falls through to the connector; non-local packages go straight to the
            /// connector. A local, non-cached package missing from the store raises a 500.
            /// </summary>
            private static async Task TransmitPackageAsync(HttpContext context, ProGetFeedPackage package, string packageFileName, bool includeSymbols, NuGetFeed feed)
            {
                bool tryConnector = true;

                if (package.IsLocalPackage)
                {
                    tryConnector = false;
                    using (var stream = await feed.OpenPackageAsync(package.Id, package.Version, OpenPackageOptions.None))
                    {
                        if (stream != null)
                        {
                            if (!includeSymbols)
                            {
                                using (var strippedStream = StripSymbols(stream))
                                {
                                    await context.Response.TransmitStreamAsync(strippedStream, packageFileName, "application/zip");
                                }
                            }
                            else
                            {
                                await context.Response.TransmitStreamAsync(stream, packageFileName, "application/zip");
                            }
                            return;
                        }

                        if (package.IsCached)
                        {
                            // if the package is cached and cannot be found, try using the connector instead
                            tryConnector = true;
                        }
                        else
                        {
                            throw new HandlerException(HttpStatusCode.InternalServerError, "Cannot find the package in the package store.");
                        }
                    }
                }

                if (tryConnector)
                {
                    // The whole remote package is buffered into a temporary stream sized from
                    // PackageSize, so it can be cached and stripped, and so a connector failure is
                    // reported before any bytes reach the client.
                    using (var packageStream = TemporaryStream.Create(package.PackageSize))
                    using (var webClient = new ConnectorWebClient(package))
                    {
                        try
                        {
                            using (var srcStream = await webClient.OpenReadTaskAsync(package.DownloadUrl))
                                await srcStream.CopyToAsync(packageStream);
                        }
                        catch
                        {
                            // Any failure while downloading becomes a 503 naming the connector
                            // URL, looked up from the package's ProGetConnectorId property, or the
                            // word "connector" if no connector is found.
                            var connector = DB.Connectors_GetConnector(package.GetPropertyValueOrDefault<int?>("ProGetConnectorId"));
                            throw new HandlerException(HttpStatusCode.ServiceUnavailable, "Cannot download package from " + (connector?.Connector_Url ?? "connector"));
                        }

                        // A caching failure is only logged as a warning; the client still receives
                        // the downloaded package.
                        if (feed.CacheConnectors)
                        {
                            // Rewinds because the copy left the position at the end of the buffer.
                            packageStream.Position = 0;
                            try
                            {
                                await feed.InstallPackageAsync(packageStream, InstallPackageOptions.DoNotPublish);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(MessageLevel.Warning, $"There was an error caching the remote package {package.Id}: {ex.Message}", "Connectors", ex.StackTrace);
                            }
                        }

                        // Rewinds again because installation may have read the buffer.
                        packageStream.Position = 0;

                        // For connector packages, stripping also depends on the global
                        // StripSymbolsFromConnectorPackages setting, not on the feed's setting.
                        if (!includeSymbols && ProGetConfig.Feeds.StripSymbolsFromConnectorPackages)
                        {
                            using (var strippedStream = StripSymbols(packageStream))
                            {
                                await context.Response.TransmitStreamAsync(strippedStream, packageFileName, "application/zip");
                            }
                        }
                        else
                        {
                            await context.Response.TransmitStreamAsync(packageStream, packageFileName, "application/zip");
                        }
                    }
                }
            }

            /// <summary>
            /// Works in two passes. A read-only pass, with leaveOpen set, collects the matching
            /// entry names and skips directory entries (names ending in '/'). If anything matched,
            /// the entries are deleted from a writable copy. The caller owns the result: it is
            /// either the input stream rewound, or a new stream, in which case the input has
            /// already been disposed.
            /// </summary>
            private static Stream StripSymbols(Stream packageStream)
            {
                var filesToRemove = new List<string>();
                using (var ms = new ZipArchive(packageStream, ZipArchiveMode.Read, true))
                {
                    foreach (var entry in ms.Entries)
                    {
                        if (!entry.FullName.EndsWith("/"))
                        {
                            var name = entry.FullName;
                            if (StripSymbolRegex.IsMatch(name))
                            {
                                filesToRemove.Add(name);
                            }
                        }
                    }
                }

                // Rewinds so that both the unchanged return and the copy start at the beginning of
                // the archive.
                packageStream.Position = 0;

                if (filesToRemove.Count == 0)
                    return packageStream;

                // Update mode needs a readable, writable and seekable stream, so the entries are
                // deleted from a temporary copy rather than from the source stream.
                var updatedMemoryStream = CreateWritableCopy(packageStream);
                packageStream.Dispose();
                // leaveOpen keeps the copy usable after disposing the archive, and that disposal
                // is what writes the updated central directory.
                using (var ms = new ZipArchive(updatedMemoryStream, ZipArchiveMode.Update, true))
                {
                    foreach (var name in filesToRemove)
                    {
                        var entry = ms.GetEntry(name);
                        entry.Delete();
                    }
                }

                updatedMemoryStream.Position = 0;

                return updatedMemoryStream;
            }

            /// <summary>
            /// Makes up to three independent records through one data context. It increments the
            /// per-package count for local packages, adds a statistics row when statistics are
            /// enabled, and adds a deployment record when that setting is on and the request
            /// carries deployment data.
            /// </summary>
            private static async Task RecordPackageDownloadAsync(HttpContext context, ProGetFeedPackage package, NuGetFeed feed)
            {
                using (var db = new Data.DB.Context())
                {
                    if (package.IsLocalPackage)
                    {
                        await db.NuGetPackages_IncrementDownloadCountAsync(feed.FeedId, package.Id, package.Version.ToString());
                    }

                    if (ProGetConfig.Feeds.PackageStatisticsEnabled)
                    {
                        // A missing user falls back to the anonymous user's name, and a missing
                        // host address or user agent is stored as an empty string.
                        await db.PackageDownloads_AddDownloadAsync(
                            feed.FeedName,
                            package.Id,
                            package.Version.ToString(),
                            WebUserContext.UserInfo?.Name ?? UserDirectoryBase.AnonymousUser.Name,
                            context.Request.UserHostAddress ?? "",
                            context.Request.UserAgent ?? ""
                        );
                    }

                    if (ProGetConfig.Feeds.RecordPackageDeployments)
                    {
                        // When no deployment data is found (null), nothing is recorded.
                        var dep = PackageDeploymentData.FromContext(context);
                        if (dep != null)
                        {
                            await db.Packages_RecordPackageDeploymentAsync(
                                feed.FeedId,
                                package.Id,
                                null,
                                package.Version.OriginalString,
                                dep.Application,
                                dep.Url,
                                dep.Target,
                                dep.Date,
                                dep.UserName,
                                dep.Description
                            );
                        }
                    }
                }
            }
        }
    }
}
