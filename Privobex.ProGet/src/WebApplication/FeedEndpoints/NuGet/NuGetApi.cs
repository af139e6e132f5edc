/*
 * Serves the NuGet push, download and delete endpoints of a feed. ProcessRequestAsync picks a
 * handler by HTTP method, after RequestData.Parse has pulled the package ID and optional version
 * out of the relative URL. Each method has its own rules about which of those parts must be
 * present. Each handler checks its own privilege first and reports failures through WriteError,
 * which clears the response and, for 401, adds a Basic challenge. Downloads resolve the newest
 * version when none is given, then may rewrite the package zip to drop symbols, source or the
 * signature before streaming it. Uploads accept exactly one file and route .snupkg pushes
 * separately, and an HttpException thrown along the way becomes an error response.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensions;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using File = System.IO.File;
using StringReader = System.IO.StringReader;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal static partial class NuGetApi
{
    public static async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NuGetFeed feed, string relativeUrl)
    {
        static RequestData createUrlData(AhHttpContext context, NuGetFeed feed, string relativeUrl, bool idRequired, bool versionRequired)
        {
            return RequestData.Parse(idRequired, versionRequired, feed, relativeUrl);
        }

        try
        {
            switch (context.Request.HttpMethod)
            {
                // GET and HEAD need a package ID but no version; without a version GetHandler
                // serves the newest one.
                case "HEAD":
                case "GET":
                    var urlData = createUrlData(context, feed, relativeUrl, true, false);
                    await GetHandler.ProcessGetRequestAsync(context, apiContext, urlData, feed);
                    break;
                case "PUT":
                    // PUT takes nothing from the URL, so neither ID nor version is required.
                    urlData = createUrlData(context, feed, relativeUrl, false, false);
                    await PutHandler.ProcessPutRequestAsync(context, apiContext, urlData, feed);
                    break;
                case "DELETE":
                    // DELETE must name both parts, e.g. package/Foo/1.2.3.
                    urlData = createUrlData(context, feed, relativeUrl, true, true);
                    await DeleteHandler.ProcessDeleteRequestAsync(context, apiContext, urlData, feed);
                    break;
                // Any other method gets 405 with an Allow header listing the supported methods.
                default:
                    context.Response.StatusCode = 405;
                    context.Response.AppendHeader("Allow", "GET, HEAD, PUT, DELETE");
                    context.Response.ContentType = "text/plain";
                    context.Response.Output.Write("Only GET, PUT, and DELETE are supported.");
                    break;
            }
        }
        catch (HttpException ex)
        {
            // HttpException from Parse (403 for a disabled feed, 400 for a missing or bad ID or
            // version) or from the handlers (404 for a missing file) becomes an error body with
            // that status code.
            WriteError(context, feed, (HttpStatusCode)ex.HttpCode, ex.Message);
        }
    }

    /// <summary>
    /// Clears whatever the response already holds before setting the status, so it can be called
    /// after headers were appended, such as Vary in GetHandler. For 401 it adds a Basic challenge
    /// naming the feed and an X-ProGet-AuthError header carrying the description, or the message
    /// when there is none. The message is always written as the body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void WriteError(AhHttpContext context, NuGetFeed feed, HttpStatusCode statusCode, string message, string? description = null)
    {
        context.Response.Clear();
        context.Response.StatusCode = (int)statusCode;
        if (statusCode == HttpStatusCode.Unauthorized)
        {
            context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + feed.FeedName + '\"');
            // A failure to add the diagnostic header is swallowed so the status and body are still
            // written.
            try
            {
                context.Response.AppendHeader("X-ProGet-AuthError", description ?? message);
            }
            catch
            {
            }
        }

        context.Response.Output.Write(message);
    }

    /// <summary>
    /// Copies from the source's current position into a TemporaryStream sized from its length and
    /// rewinds the copy, so the caller must rewind the source first. Strip uses it to get a stream
    /// that ZipArchive can open in Update mode.
    /// </summary>
    private static Stream CreateWritableCopy(Stream stream)
    {
        var newStream = TemporaryStream.Create(stream.Length);
        stream.CopyTo(newStream);
        newStream.Position = 0;
        return newStream;
    }
    /// <summary>
    /// Builds RequestData directly from an ID and version that are already known, so no URL
    /// matching runs and Parse's disabled-feed check is not applied here. The privilege check and
    /// package lookup still happen in GetHandler.
    /// </summary>
    public static Task ProcessDownloadRequestAsync(AhHttpContext context, WebApiContext apiContext, string packageId, PackageVersion<NuGetVersion> packageVersion, NuGetFeed feed)
    {
        return GetHandler.ProcessGetRequestAsync(context, apiContext, new RequestData(packageId, packageVersion), feed);
    }

    /// <summary>
    /// Matches entries under src/ or any .pdb under lib/, ignoring case; e.g. lib/net8.0/Foo.pdb
    /// and src/Foo.cs match, lib/net8.0/Foo.dll does not.
    /// </summary>
    [GeneratedRegex("^((src/.*$)|(lib/.*\\.pdb$))", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex StripSymbolRegex();

    private sealed partial class RequestData
    {
        /// <summary>
        /// Holds the parsed URL parts; RelativeUrl is kept so PutHandler can recognise symbol
        /// package pushes.
        /// </summary>
        public RequestData(string packageId, PackageVersion<NuGetVersion>? packageVersion, string? relativeUrl = null)
        {
            this.PackageId = packageId;
            this.PackageVersion = packageVersion;
            this.RelativeUrl = relativeUrl;
        }

        /// <summary>
        /// Accepts package, package/{id} and package/{id}/{version}, each with an optional trailing
        /// slash; group 1 is the ID and group 2 the version.
        /// </summary>
        [GeneratedRegex("^package(/(?<1>([^/]+))(/(?<2>[^/]+))?)?/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex UrlRegex1();
        /// <summary>
        /// Fallback for URLs without the package prefix, {id} or {id}/{version}; an empty string
        /// also matches, with neither group set.
        /// </summary>
        [GeneratedRegex("^((?<1>([^/]+))(/(?<2>[^/]+))?)?/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex UrlRegex2();

        public string? PackageId { get; }
        public PackageVersion<NuGetVersion>? PackageVersion { get; }
        public string? RelativeUrl { get; }

        /// <summary>
        /// Tries the package-prefixed form first, then the bare form. The disabled-feed check comes
        /// before any ID or version check, so a disabled feed answers 403 even for a malformed URL.
        /// </summary>
        public static RequestData Parse(bool idRequired, bool versionRequired, NuGetFeed feed, string relativeUrl)
        {
            var match = UrlRegex1().Match(relativeUrl);
            if (!match.Success)
                match = UrlRegex2().Match(relativeUrl);

            if (!feed.Data.Active_Indicator)
                throw new HttpException(403, "Feed has been disabled.");

            string? packageId = null;
            PackageVersion<NuGetVersion>? packageVersion = null;

            // A group may be missing or unsuccessful when neither pattern matched, so both the
            // count and Success are checked before a value is used. When idRequired is false, a
            // missing ID just leaves PackageId null.
            var packageIdGroup = match.Groups.Count > 1 ? match.Groups[1] : null;
            if (idRequired)
            {
                if (packageIdGroup == null || !packageIdGroup.Success)
                    throw new HttpException(400, "Package ID was not specified.");
            }
            if (packageIdGroup != null && packageIdGroup.Success)
                packageId = packageIdGroup.Value;

            var packageVersionGroup = match.Groups.Count > 2 ? match.Groups[2] : null;
            if (versionRequired)
            {
                if (packageVersionGroup == null || !packageVersionGroup.Success)
                    throw new HttpException(400, "Package version was not specified.");
            }
            if (packageVersionGroup != null && packageVersionGroup.Success)
            {
                try
                {
                    // The version segment is URL-decoded first, so 1.0.0%2Bbuild becomes
                    // 1.0.0+build. A parse exception becomes a 400 carrying the parser's message.
                    packageVersion = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(packageVersionGroup.Value), null);
                }
                catch (Exception ex)
                {
                    throw new HttpException(400, ex.Message, ex);
                }

                // A version that parses but is not Valid is rejected as well.
                if (!packageVersion.Valid)
                    throw new HttpException(400, "Invalid package version was specified.");
            }

            // The null-forgiving operators only quiet the compiler; either value is still null
            // when it was optional and absent.
            return new RequestData(packageId!, packageVersion!, relativeUrl);
        }
    }

    private static class DeleteHandler
    {
        /// <summary>
        /// Requires Feeds_DeletePackage on this feed: anonymous callers get 401 with a login
        /// challenge, signed-in users get 403. Otherwise the package is deleted by the purl built
        /// from the parsed ID and version, both of which Parse guarantees for DELETE.
        /// </summary>
        public static Task ProcessDeleteRequestAsync(AhHttpContext context, WebApiContext apiContext, RequestData urlData, NuGetFeed feed)
        {
            if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DeletePackage, feed.FeedId))
            {
                string? description;
                if (apiContext.IsAnonymous)
                {
                    description = "Unauthorized";
                    WriteError(context, feed, HttpStatusCode.Unauthorized, "You must log in to issue this request because the anonymous user does not have the Feeds_DeletePackage privilege.", description);
                }
                else
                {
                    description = "Forbidden";
                    WriteError(context, feed, HttpStatusCode.Forbidden, "You are not authorized to issue this request because the user " + apiContext.UsernameForDownloadRecords + " does not have the " + ProGetSecuredTask.Feeds_DeletePackage + " privilege.", description);
                }
                return Task.CompletedTask;
            }

            return feed.DeletePackageAsync(NuGetFeed.CreatePUrl(urlData.PackageId, urlData.PackageVersion), false);
        }
    }

    private static class GetHandler
    {
        /// <summary>
        /// Requires Feeds_DownloadPackage (401 for anonymous callers, 403 for others) and resolves
        /// the version. It then works out from feed settings and the query string which entries to
        /// strip, and TransmitPackageAsync streams the file.
        /// </summary>
        public static async Task ProcessGetRequestAsync(AhHttpContext context, WebApiContext apiContext, RequestData urlData, NuGetFeed feed)
        {
            if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DownloadPackage, feed.FeedId))
            {
                string? description;
                if (apiContext.IsAnonymous)
                {
                    description = "Unauthorized";
                    WriteError(context, feed, HttpStatusCode.Unauthorized, "You must log in to issue this request because the anonymous user does not have the Feeds_DownloadPackage privilege.", description);
                }
                else
                {
                    description = "Forbidden";
                    WriteError(context, feed, HttpStatusCode.Forbidden, "You are not authorized to view this feed because the user " + apiContext.UsernameForDownloadRecords + " does not have the " + ProGetSecuredTask.Feeds_DownloadPackage + " privilege.", description);
                }
                return;
            }

            // Responses vary by encoding and by credentials, since another user may be denied the
            // same URL.
            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            var versionString = urlData.PackageVersion;
            // With no version in the URL, the highest version listed by GetPackageV3Async is
            // served. If the ID has no versions, versionString stays null and the request ends in
            // 404.
            if (urlData.PackageVersion == null)
            {
                var allVersions = await feed.GetPackageV3Async(urlData.PackageId!);
                versionString = allVersions.OrderByDescending(p => p.Version).FirstOrDefault()?.Version;
            }

            var package = versionString == null ? null : await feed.GetPackageAsync(NuGetFeed.CreatePUrl(urlData.PackageId, versionString), true);
            if (package == null)
            {
                NuGetApi.WriteError(context, feed, HttpStatusCode.NotFound, $"The package {urlData.PackageId} {versionString} on Feed (ID={feed.FeedId}) was not found at {context.Request.Url}.", "Not Found");
                return;
            }

            string packageFileName = package.FileName;

            // Symbols are kept unless this is a NuGet-type feed with StripSymbolFiles on and the
            // request lacks includeSymbols=Yes, which is compared to the enum name ignoring case.
            bool includeSymbols = feed.FeedType is not FeedType.NuGet
                || !feed.StripSymbolFiles
                || string.Equals(context.Request.QueryString["includeSymbols"], YNIndicator.Yes.ToString(), StringComparison.OrdinalIgnoreCase);

            // Source follows the same rule with StripSourceCode and reads the same includeSymbols
            // query value.
            bool includeSource = feed.FeedType is not FeedType.NuGet
                || !feed.StripSourceCode
                || string.Equals(context.Request.QueryString["includeSymbols"], YNIndicator.Yes.ToString(), StringComparison.OrdinalIgnoreCase);

            // The signature is kept unless StripSignature is on and includeSignature=Yes is
            // absent.
            bool includeSignature = feed.FeedType is not FeedType.NuGet 
                || !feed.StripSignature 
                || string.Equals(context.Request.QueryString["includeSignature"], YNIndicator.Yes.ToString(), StringComparison.OrdinalIgnoreCase);

            await TransmitPackageAsync(context, apiContext, package, packageFileName, includeSymbols, includeSource, includeSignature, feed);
        }

        /// <summary>
        /// Given a NuGet package, streams it to the client, stripping excluded entries if needed.
        /// </summary>
        private static async Task TransmitPackageAsync(AhHttpContext context, WebApiContext apiContext, ICanonicalNuGetPackage package, string packageFileName, bool includeSymbols, bool includeSource, bool includeSignature, NuGetFeed feed)
        {
            // packageStream may be replaced below, first by a buffered copy and then by a stripped
            // copy. Each replaced stream is disposed where it is swapped out, and the finally
            // block disposes whichever stream the variable ends up holding.
            var packageStream = await feed.DownloadPackageAsync(package, apiContext);
            try
            {
                if (packageStream == null)
                    throw new HttpException(404, "Package file is missing.");

                var strip = !includeSymbols || !includeSource || !includeSignature;
                // For packages that are not Local, stripping happens only when the package's
                // NuGetConnector has StripSymbols set. For example, a connector package requested
                // with includeSymbols false, whose connector has StripSymbols false, is sent
                // unchanged, and a null connector also means no stripping. Local packages keep the
                // result of the line above.
                strip = strip && package.PackageState != FeedPackageState.Local ? ((NuGetConnector?)package.Connector)?.StripSymbols == true : strip;

                if (strip)
                {
                    // Strip rewinds the stream and reads the zip's central directory, which needs
                    // seeking, so a forward-only download is first buffered into a
                    // TemporaryStream.
                    if (!packageStream.CanSeek)
                    {
                        var tempStream = new TemporaryStream();
                        await packageStream.CopyToAsync(tempStream);
                        tempStream.Position = 0;
                        packageStream.Dispose();
                        packageStream = tempStream;
                    }

                    packageStream = Strip(packageStream, includeSymbols, includeSource, includeSignature);
                }

                // The attachment name is the package's stored file name, and the body is sent as
                // application/zip.
                context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + packageFileName + '\"');
                await context.Response.TransmitStreamAsync(packageStream, packageFileName, "application/zip");
            }
            finally
            {
                packageStream?.Dispose();
            }
        }

        /// <summary>
        /// Scans the archive read-only, leaving the stream open, to collect the names of entries to
        /// remove. Only if any were found does it copy the package into a new stream, dispose the
        /// input and delete those entries in Update mode. The returned stream is rewound and
        /// replaces the caller's. The HashSet keeps a src/ entry that matches both the symbol and
        /// the source rule from being listed twice.
        /// </summary>
        private static Stream Strip(Stream packageStream, bool includeSymbols, bool includeSource, bool includeSignature)
        {
            var entriesToDelete = new HashSet<string>();

            using (var zip = new System.IO.Compression.ZipArchive(packageStream, System.IO.Compression.ZipArchiveMode.Read, true))
            {
                if (!includeSymbols)
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Directory entries, whose names end in '/', are never collected by the
                        // symbol rule.
                        if (!entry.FullName.EndsWith('/'))
                        {
                            var name = entry.FullName;
                            if (StripSymbolRegex().IsMatch(name))
                                entriesToDelete.Add(name);
                        }
                    }
                }

                if (!includeSource)
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Both separators are checked because zip entry names may use backslashes;
                        // unlike the symbol rule, this one also collects directory entries.
                        if (entry.FullName.StartsWith("src/", StringComparison.OrdinalIgnoreCase)
                            || entry.FullName.StartsWith(@"src\", StringComparison.OrdinalIgnoreCase))
                        {
                            entriesToDelete.Add(entry.FullName);
                        }
                    }
                }

                if (!includeSignature)
                {
                    // Only a root-level .signature.p7s is removed, with the name compared ignoring
                    // case.
                    entriesToDelete.UnionWith(
                        zip.Entries
                        .Where(e => string.Equals(e.FullName, ".signature.p7s", StringComparison.OrdinalIgnoreCase))
                        .Select(e => e.FullName)
                    );
                }
            }

            // Rewinds after the read pass so that either the unchanged stream or the copy starts
            // at the beginning.
            packageStream.Position = 0;

            if (entriesToDelete.Count == 0)
            {
                return packageStream;
            }

            // Update mode needs a stream that is readable, writable and seekable, so the deletions
            // are made on a copy rather than on the downloaded stream.
            var copiedStream = CreateWritableCopy(packageStream);
            packageStream.Dispose();
            // Disposing the archive writes the updated central directory into copiedStream;
            // leaveOpen keeps the stream usable for the response.
            using (var zip = new System.IO.Compression.ZipArchive(copiedStream, System.IO.Compression.ZipArchiveMode.Update, true))
            {
                foreach (var entryToDelete in entriesToDelete)
                {
                    zip.GetNormalizedEntry(entryToDelete).Delete();
                }
            }

            copiedStream.Position = 0;
            return copiedStream;
        }
    }

    private static class PutHandler
    {
        /// <summary>
        /// Requires Feeds_AddPackage, answering 401 for anonymous callers and 403 for others. The
        /// anonymous message explains how to authenticate with an API key.
        /// </summary>
        public static async Task ProcessPutRequestAsync(AhHttpContext context, WebApiContext apiContext, RequestData urlData, NuGetFeed feed)
        {
            if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_AddPackage, feed.FeedId))
            {
                bool anon = apiContext.IsAnonymous;
                string description;
                string message;
                if (anon)
                {
                    description = "anonymous user not authorized to add packages to this feed";
                    message = "You are not authorized to add a package to this feed. By default, ProGet is not configured to allow unauthenticated users to publish packages to a feed. You will need to either authenticate (by using \"name:pass\" as your API Key) or give the Anonymous User the Feeds_AddPackage privilege.";
                }
                else
                {
                    description = $"{apiContext.UsernameForDownloadRecords} does not have the {(object)ProGetSecuredTask.Feeds_AddPackage} privilege";
                    message = $"You are not authorized to add a package to this feed because the user {apiContext.UsernameForDownloadRecords} does not have the {(object)ProGetSecuredTask.Feeds_AddPackage} privilege.";
                }
                NuGetApi.WriteError(context, feed, (HttpStatusCode)(anon ? 401 : 403), message, description);
                return;
            }

            // The request must carry exactly one uploaded file; zero files or several give 400.
            var files = context.Request.Files;
            if (files.Count != 1)
            {
                NuGetApi.WriteError(context, feed, HttpStatusCode.BadRequest, "There must be exactly one package.");
                return;
            }

            // The upload stream is disposed when the method returns, after the feed has consumed
            // it.
            using var packageStream = files[0].InputStream;

            try
            {
                // URLs starting with symbolpackage, matched case-sensitively, are .snupkg pushes.
                // They are accepted only when the feed's SnupkgEnabled is set and otherwise get
                // 400.
                if (urlData.RelativeUrl?.StartsWith("symbolpackage") == true)
                {
                    if (feed.SnupkgEnabled)
                        await feed.InstallOrUpdateSnupkgAsync(packageStream);
                    else
                    {
                        NuGetApi.WriteError(context, feed, HttpStatusCode.BadRequest, "Standard format (.snupkg) symbol packages cannot be uploaded unless this feed's Symbol Server is set \"Standard\" or \"Mixed\".");
                        return;
                    }
                }
                else
                {
                    var options = InstallPackageOptions.Default;
                    // Without Feeds_OverwritePackage, CreateOnly is added to the install options.
                    // A PackageAlreadyExistsException from the feed is answered with 409 below.
                    if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_OverwritePackage, feed.FeedId))
                        options |= InstallPackageOptions.CreateOnly;

                    await feed.AddPackageAsync(packageStream, options);
                }

                // 201 is set only when the install finished without an exception.
                context.Response.StatusCode = 201;
            }
            catch (PackageAlreadyExistsException ex)
            {
                // The conflict message adds a note about symbol packages when the exception
                // reports a package/symbol mismatch.
                var sb = new StringBuilder();
                sb.AppendFormat("The package {0}.{1} already exists and the user {2} does not have the Feeds_OverwritePackage privilege.", ex.PackageId, ex.PackageVersion, apiContext.UsernameForDownloadRecords);
                if (ex.PackageSymbolMismatch)
                    sb.Append(" If you are trying to push a symbol package, note that ProGet only requires the symbol package to be pushed; there is no need for a package with no symbols. See https://docs.example/kb/symbol-server for more information.");
                NuGetApi.WriteError(context, feed, HttpStatusCode.Conflict, sb.ToString(), "Package Already Exists");
            }
            catch (InvalidPackageException ex)
            {
                // Validation failures become 400, with the validator's message after a fixed
                // prefix.
                NuGetApi.WriteError(context, feed, HttpStatusCode.BadRequest, "Package validation failed: " + ex.Message, "Package Validation Failed");
            }
        }
    }
}
