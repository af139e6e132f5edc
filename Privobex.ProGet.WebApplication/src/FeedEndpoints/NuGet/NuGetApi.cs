/*
 * Serves a NuGet feed's package endpoint. The HTTP method picks a handler, and the relative URL is
 * parsed into a package ID and an optional version. Each handler checks the caller's privilege on
 * the feed before doing anything. GET and HEAD fetch a package, picking the highest version when
 * none is given, and may strip symbol files, source files or the signature entry from the zip
 * before streaming it. PUT installs one uploaded file as either a regular package or a .snupkg
 * symbol package, and DELETE removes a package by ID and version. Inside ProcessRequestAsync, an
 * HttpException thrown by the parser or a handler becomes a plain-text error response written by
 * WriteError.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Net;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.WebApi;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Entities;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.RequestValidation;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.Snupkgs;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Migration;
using Privobex.ProGet.WebApplication.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Plugins;
using System.Runtime.CompilerServices;
using Privobex.ProGet.Serialization;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal static partial class NuGetApi
{
    /// <summary>
    /// The two flags passed to RequestData.Parse say whether an ID and a version must be present.
    /// GET needs only an ID, PUT needs neither, and DELETE needs both.
    /// </summary>
    public static async Task ProcessRequestAsync(
        AhHttpContext context,
        WebApiContext apiContext,
        NuGetFeed feed,
        string relativeUrl
    )
    {
        try
        {
            switch (context.Request.HttpMethod)
            {
                // HEAD takes exactly the same path as GET, so it gets the same authorization check
                // and package lookup.
                case "HEAD":
                case "GET":
                    {
                        var urlData = RequestData.Parse(true, false, feed, relativeUrl);
                        await GetHandler.ProcessGetRequestAsync(context, apiContext, urlData, feed);
                    }
                    break;
                case "PUT":
                    {
                        var urlData = RequestData.Parse(false, false, feed, relativeUrl);
                        await PutHandler.ProcessPutRequestAsync(context, apiContext, urlData, feed);
                    }
                    break;
                case "DELETE":
                    {
                        var urlData = RequestData.Parse(true, true, feed, relativeUrl);
                        await DeleteHandler.ProcessDeleteRequestAsync(context, apiContext, urlData, feed);
                    }
                    break;

                // HTTP requires a 405 response to carry an Allow header, so it lists the methods
                // the switch accepts.
                default:
                    context.Response.StatusCode = 405;
                    context.Response.AppendHeader("Allow", "GET, HEAD, PUT, DELETE");
                    context.Response.ContentType = "text/plain";
                    context.Response.Output.Write("Only GET, PUT, and DELETE are supported.");
                    break;
            }
        }
        catch (HttpException e)
        {
            // Only HttpException is handled here, and its HttpCode is cast straight to a status
            // code. Any other exception propagates to the caller.
            WriteError(context, feed, (HttpStatusCode)e.HttpCode, e.Message);
        }
    }

    /// <summary>
    /// Clears anything already buffered so the error replaces partial output, sets the status, and
    /// writes message as the body. For 401 it also adds a Basic challenge naming the feed, so
    /// clients can prompt for credentials, plus a header carrying description, or message when
    /// description is null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void WriteError(AhHttpContext context, NuGetFeed feed, HttpStatusCode statusCode, string message, string description = null)
    {
        context.Response.Clear();
        context.Response.StatusCode = (int)statusCode;

        if (statusCode == HttpStatusCode.Unauthorized)
        {
            context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + feed.FeedName + "\"");
            // If appending this extra header throws, it is skipped so the status and body are
            // still written.
            try
            {
                context.Response.AppendHeader("X-ProGet-AuthError", description ?? message);
            }
            catch
            {
                // ignore; just don't send headers.
            }
        }
        context.Response.Output.Write(message);
    }

    /// <summary>
    /// Copies from the stream's current position into a temporary stream sized by stream.Length,
    /// then rewinds the copy. Reading Length requires a seekable source, and the caller must
    /// position it at 0 for a full copy, as Strip does.
    /// </summary>
    private static Stream CreateWritableCopy(Stream stream)
    {
        var copy = TemporaryStream.Create(stream.Length);
        stream.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }

    /// <summary>
    /// Matches what Strip removes when symbols are excluded: anything under src/, or a .pdb
    /// anywhere under lib/, case-insensitively. For example, src/A.cs and lib/net8.0/A.pdb match,
    /// while lib/net8.0/A.dll and a root-level A.pdb do not.
    /// </summary>
    [GeneratedRegex(@"^((src/.*$)|(lib/.*\.pdb$))", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex StripSymbolRegex();

    /// <summary>
    /// Skips RequestData.Parse and goes straight to the GET handler with an already-known ID and
    /// version; a null version selects the highest one there. Unlike ProcessRequestAsync, this
    /// method does not catch HttpException.
    /// </summary>
    public static Task ProcessDownloadRequestAsync(AhHttpContext context, WebApiContext apiContext, string packageId, PackageVersion<NuGetVersion> packageVersion, NuGetFeed feed)
    {
        var urlData = new RequestData(packageId, packageVersion);
        return GetHandler.ProcessGetRequestAsync(context, apiContext, urlData, feed);
    }

    private sealed partial class RequestData(string packageId, PackageVersion<NuGetVersion> packageVersion, string relativeUrl = null)
    {
        /// <summary>
        /// Accepts package, package/{id} or package/{id}/{version}, each with an optional trailing
        /// slash. Group 1 is the ID and group 2 the version, so package/Foo/1.2.3 yields Foo and
        /// 1.2.3.
        /// </summary>
        [GeneratedRegex(@"^package(/(?<1>([^/]+))(/(?<2>[^/]+))?)?/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex UrlRegex1();

        /// <summary>
        /// Same shape without the package prefix: Foo/1.2.3/ yields Foo and 1.2.3, and an empty
        /// string matches with neither group set.
        /// </summary>
        [GeneratedRegex(@"^((?<1>([^/]+))(/(?<2>[^/]+))?)?/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex UrlRegex2();

        public string PackageId { get; } = packageId;
        public PackageVersion<NuGetVersion> PackageVersion { get; } = packageVersion;
        public string RelativeUrl { get; } = relativeUrl;

        /// <summary>
        /// Tries the package-prefixed form first and falls back to the bare form. The disabled-feed
        /// check runs before any group is read, so a disabled feed answers 403 whatever the URL. A
        /// URL matching neither pattern fails the Count and Success checks below and is treated as
        /// having no ID and no version. That gives 400 if either is required, and nulls otherwise.
        /// </summary>
        public static RequestData Parse(bool idRequired, bool versionRequired, NuGetFeed feed, string relativeUrl)
        {
            var relativeUrlPattern = UrlRegex1().Match(relativeUrl);
            if (!relativeUrlPattern.Success)
            {
                relativeUrlPattern = UrlRegex2().Match(relativeUrl);
            }

            if (!feed.IsActive)
                throw new HttpException(403, "Feed has been disabled.");

            string packageId = null;
            PackageVersion<NuGetVersion> version = null;

            var packageGroup = relativeUrlPattern.Groups.Count > 1 ? relativeUrlPattern.Groups[1] : null;
            if (idRequired)
            {
                if (packageGroup == null || !packageGroup.Success)
                    throw new HttpException(400, "Package ID was not specified.");
            }
            if (packageGroup != null && packageGroup.Success)
            {
                packageId = packageGroup.Value;
            }

            var versionGroup = relativeUrlPattern.Groups.Count > 2 ? relativeUrlPattern.Groups[2] : null;
            if (versionRequired)
            {
                if (versionGroup == null || !versionGroup.Success)
                    throw new HttpException(400, "Package version was not specified.");
            }
            if (versionGroup != null && versionGroup.Success)
            {
                try
                {
                    // The version is URL-unescaped first, so 1.0.0%2Bmeta parses as 1.0.0+meta. A
                    // parse exception becomes a 400 carrying its message.
                    version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(versionGroup.Value), null);
                }
                catch (Exception ex)
                {
                    throw new HttpException(400, ex.Message, ex);
                }

                if (!version.Valid)
                    throw new HttpException(400, "Invalid package version was specified.");
            }

            // relativeUrl is kept so PutHandler can tell a symbolpackage push from a regular one.
            return new RequestData(packageId, version, relativeUrl);
        }
    }

    private static class DeleteHandler
    {
        /// <summary>
        /// Anonymous callers lacking the delete privilege get 401 with a challenge, so a client can
        /// retry with credentials; signed-in callers get 403. Parse has already guaranteed both ID
        /// and version for DELETE. No success status is set here.
        /// </summary>
        public static Task ProcessDeleteRequestAsync(AhHttpContext context, WebApiContext apiContext, RequestData urlData, NuGetFeed feed)
        {
            if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DeletePackage, feed.FeedId))
            {
                if (apiContext.IsAnonymous)
                    WriteError(context, feed, HttpStatusCode.Unauthorized, $"You must log in to issue this request because the anonymous user does not have the {ProGetSecuredTask.Feeds_DeletePackage} privilege.", "Unauthorized");
                else
                    WriteError(context, feed, HttpStatusCode.Forbidden, $"You are not authorized to issue this request because the user {apiContext.UsernameForDownloadRecords} does not have the {ProGetSecuredTask.Feeds_DeletePackage} privilege.", "Forbidden");

                return Task.CompletedTask;
            }

            var pUrl = NuGetFeed.CreatePUrl(urlData.PackageId, urlData.PackageVersion);
            return feed.DeletePackageAsync(pUrl);
        }
    }

    private static class GetHandler
    {
        public static async Task ProcessGetRequestAsync(AhHttpContext context, WebApiContext apiContext, RequestData urlData, NuGetFeed feed)
        {
            if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DownloadPackage, feed.FeedId))
            {
                if (apiContext.IsAnonymous)
                    WriteError(context, feed, HttpStatusCode.Unauthorized, $"You must log in to issue this request because the anonymous user does not have the {ProGetSecuredTask.Feeds_DownloadPackage} privilege.", "Unauthorized");
                else
                    WriteError(context, feed, HttpStatusCode.Forbidden, $"You are not authorized to view this feed because the user {apiContext.UsernameForDownloadRecords} does not have the {ProGetSecuredTask.Feeds_DownloadPackage} privilege.", "Forbidden");

                return;
            }

            // Set only after authorization succeeds, so caches keep separate copies per
            // Authorization and Accept-Encoding value.
            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            var versionString = urlData.PackageVersion;

            // With no version, every version of the ID is fetched and the highest by Version is
            // used. If none exist, versionString stays null for the lookup below.
            if (urlData.PackageVersion == null)
            {
                var packages = await feed.GetPackageV3Async(urlData.PackageId);
                versionString = packages.OrderByDescending(p => p.Version).FirstOrDefault()?.Version;
            }


            var package = await feed.GetPackageAsync(NuGetFeed.CreatePUrl(urlData.PackageId, versionString), ignoreBlockedPackages: true);
            if (package == null)
            {
                WriteError(context, feed, HttpStatusCode.NotFound, $"The package {urlData.PackageId} {versionString} on Feed (ID={feed.FeedId}) was not found at {context.Request.Url}.", "Not Found");
                return;
            }

            var packageFileName = package.FileName;

            // Stripping applies only to cache feeds whose matching Strip setting is on; every
            // other feed includes everything. A client opts back in with a query value equal to
            // YNIndicator.Yes. The source flag reads the same includeSymbols parameter as the
            // symbol flag, so that one parameter restores both.
            bool includeSymbols = feed.FeedType != FeedType.Cache || !feed.StripSymbolFiles || string.Equals(context.Request.QueryString["includeSymbols"], YNIndicator.Yes, StringComparison.OrdinalIgnoreCase);
            bool includeSource = feed.FeedType != FeedType.Cache || !feed.StripSourceCode || string.Equals(context.Request.QueryString["includeSymbols"], YNIndicator.Yes, StringComparison.OrdinalIgnoreCase);
            bool includeSignature = feed.FeedType != FeedType.Cache || !feed.StripSignature || string.Equals(context.Request.QueryString["includeSignature"], YNIndicator.Yes, StringComparison.OrdinalIgnoreCase);
            await TransmitPackageAsync(context, apiContext, package, packageFileName, includeSymbols, includeSource, includeSignature, feed);
        }

        /// <summary>
        /// Downloads the package, optionally rewrites it without the excluded entries, streams it
        /// as application/zip, and disposes whichever stream is current at the end.
        /// </summary>
        private static async Task TransmitPackageAsync(AhHttpContext context, WebApiContext apiContext, ICanonicalNuGetPackage package, string packageFileName, bool includeSymbols, bool includeSource, bool includeSignature, NuGetFeed feed)
        {
            var packageStream = await feed.DownloadPackageAsync(package, apiContext);
            try
            {
                if (packageStream == null)
                    throw new HttpException(404, "Package file is missing.");

                // Rewriting runs only when something is excluded and the package is Active, or its
                // connector is a NuGetConnector with StripSymbols set.
                if ((!includeSymbols || !includeSource || !includeSignature) && (package.PackageState == Privobex.ProGet.Feeds.FeedPackageState.Active || ((package.Connector as NuGetConnector)?.StripSymbols ?? false)))
                {
                    // ZipArchive reading and the Length used by CreateWritableCopy need a seekable
                    // stream. A forward-only download is therefore buffered into a temporary
                    // stream first, and the original is disposed.
                    if (!packageStream.CanSeek)
                    {
                        // need a temporary, seekable stream
                        var buffer = new TemporaryStream();
                        await packageStream.CopyToAsync(buffer);
                        buffer.Position = 0;
                        packageStream.Dispose();
                        packageStream = buffer;
                    }

                    // Strip may dispose the stream it receives and return a new one, so
                    // reassigning keeps the finally block disposing the live stream.
                    packageStream = Strip(packageStream, includeSymbols, includeSource, includeSignature);
                }

                // Seekable streams and PositionStream go through TransmitStreamAsync with the file
                // name. Other streams are copied to the output with the content type and
                // attachment header set by hand.
                if (packageStream.CanSeek || packageStream is PositionStream)
                {
                    await context.Response.TransmitStreamAsync(packageStream, packageFileName, "application/zip");
                }
                else
                {
                    context.Response.ContentType = "application/zip";
                    context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + packageFileName + "\"");
                    await packageStream.CopyToAsync(context.Response.OutputStream);
                }
            }
            finally
            {
                // Null-conditional because DownloadPackageAsync can return null, which was turned
                // into a 404 above.
                packageStream?.Dispose();
            }
        }

        /// <summary>
        /// Works in two passes: a read-only pass collects entry names to drop, and only if there
        /// are any is the stream copied and those entries deleted in update mode. leaveOpen keeps
        /// the streams usable after each archive is disposed. The HashSet avoids deleting an entry
        /// twice, for example src/A.cs matched by both the symbol and source rules. With nothing to
        /// drop, the input itself is returned.
        /// </summary>
        private static Stream Strip(Stream packageStream, bool includeSymbols, bool includeSource, bool includeSignature)
        {
            var filesToStrip = new HashSet<string>();

            using (var zipFile = new ZipArchive(packageStream, ZipArchiveMode.Read, true))
            {
                if (!includeSymbols)
                {
                    foreach (var entry in zipFile.Entries)
                    {
                        // Directory entries end with a slash and are never stripped by the symbol
                        // rule.
                        if (entry.FullName.EndsWith('/'))
                            continue;

                        var path = entry.FullName;
                        if (StripSymbolRegex().IsMatch(path))
                            filesToStrip.Add(path);
                    }
                }

                if (!includeSource)
                {
                    foreach (var entry in zipFile.Entries)
                    {
                        // The source rule also accepts backslash-separated names, which the symbol
                        // regex does not.
                        if (entry.FullName.StartsWith("src/", StringComparison.OrdinalIgnoreCase)
                            || entry.FullName.StartsWith(@"src\", StringComparison.OrdinalIgnoreCase))
                        {
                            filesToStrip.Add(entry.FullName);
                        }
                    }
                }

                if (!includeSignature)
                {
                    foreach (var entry in zipFile.Entries)
                    {
                        if (string.Equals(entry.FullName, ".signature.p7s", StringComparison.OrdinalIgnoreCase))
                        {
                            filesToStrip.Add(entry.FullName);
                        }
                    }
                }
            }

            // Rewinding here makes both the unchanged stream and the source of the copy start at
            // the beginning.
            packageStream.Position = 0;

            if (filesToStrip.Count == 0)
                return packageStream;

            var modifiable = CreateWritableCopy(packageStream);
            // The original is released once copied; the caller replaces its reference with the
            // returned copy.
            packageStream.Dispose();

            using (var zipFile = new ZipArchive(modifiable, ZipArchiveMode.Update, true))
            {
                foreach (var path in filesToStrip)
                {
                    zipFile.GetNormalizedEntry(path).Delete();
                }
            }

            // Rewound so the caller transmits the rewritten zip from its start.
            modifiable.Position = 0;
            return modifiable;
        }
    }

    private static class PutHandler
    {
        /// <summary>
        /// Anonymous callers get 401 with a note on how to authenticate, and others get 403. The
        /// shorter anonError or authError reaches the extra auth-error header only on 401.
        /// </summary>
        public static async Task ProcessPutRequestAsync(AhHttpContext context, WebApiContext apiContext, RequestData urlData, NuGetFeed feed)
        {
            if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_AddPackage, feed.FeedId))
            {
                const string by_default_note = "By default, ProGet is not configured to allow unauthenticated users to publish packages to a feed. You will need to either authenticate (by using " + "\"name:pass\" as your API Key) or " + "give the Anonymous User the Feeds_AddPackage privilege.";

                string anonError = "anonymous user not authorized to add packages to this feed",
                       anonMessage = "You are not authorized to add a package to this feed. " + by_default_note;
                string authError = $"{apiContext.UsernameForDownloadRecords} does not have the {ProGetSecuredTask.Feeds_AddPackage} privilege",
                       authMessage = $"You are not authorized to add a package to this feed because the user {apiContext.UsernameForDownloadRecords} does not have the {ProGetSecuredTask.Feeds_AddPackage} privilege.";

                WriteError(context, feed, apiContext.IsAnonymous ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden, apiContext.IsAnonymous ? anonMessage : authMessage, apiContext.IsAnonymous ? anonError : authError);
                return;
            }

            var fileCollection = context.Request.Files;
            // Exactly one uploaded file is required; zero or several give 400.
            if (fileCollection.Count != 1)
            {
                WriteError(context, feed, HttpStatusCode.BadRequest, "There must be exactly one package.");
                return;
            }

            var headerFile = fileCollection[0];
            // The upload stream is disposed when the method returns, after the feed has consumed
            // it or an error was written.
            using var inputStream = headerFile.InputStream;
            try
            {
                // A relative URL beginning with symbolpackage routes the upload to the .snupkg
                // install, which is accepted only when SnupkgEnabled is set.
                if (urlData.RelativeUrl?.StartsWith("symbolpackage") ?? false)
                {
                    if (feed.SnupkgEnabled)
                    {
                        await feed.InstallOrUpdateSnupkgAsync(inputStream, null);
                    }
                    else
                    {
                        WriteError(context, feed, HttpStatusCode.BadRequest, $"Standard format (.snupkg) symbol packages cannot be uploaded unless this feed's Symbol Server is set \"{nameof(SymbolServerType.Standard)}\" or \"{nameof(SymbolServerType.Mixed)}\".");
                        return;
                    }
                }
                else
                {
                    var installOptions = InstallPackageOptions.None;
                    // Callers without the publish-when-approved privilege can still upload, but
                    // the Hold option is added to the install.
                    if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_PublishPackageWhenApproved, feed.FeedId))
                    {
                        installOptions |= InstallPackageOptions.Hold;
                    }

                    await feed.AddPackageAsync(inputStream, installOptions, broadcast: true);
                }

                // 201 is set only if the install call returned without throwing.
                context.Response.StatusCode = 201;
            }
            catch (PackageAlreadyExistsException ex)
            {
                // A duplicate becomes 409. PackageSymbolMismatch adds guidance for clients pushing
                // a separate symbol package.
                var sb = new StringBuilder();
                sb.AppendFormat("The package {0}.{1} already exists and the user {2} does not have the Feeds_OverwritePackage privilege.", ex.PackageId, ex.PackageVersion, apiContext.UsernameForDownloadRecords);

                if (ex.PackageSymbolMismatch)
                {
                    sb.Append(" If you are trying to push a symbol package, note that ProGet only requires the symbol package to be pushed; there is no need for a package with no symbols. See https://vendor.example/support/kb/1036/using-progets-symbol-server for more information.");
                }

                WriteError(context, feed, HttpStatusCode.Conflict, sb.ToString(), "Package Already Exists");
            }
            catch (InvalidPackageException ex)
            {
                // A package the feed rejects as invalid becomes 400, with the validation message
                // appended.
                WriteError(context, feed, HttpStatusCode.BadRequest, "Package validation failed: " + ex.Message, "Package Validation Failed");
            }
        }
    }
}
