/*
 * Serves a single source file from inside a locally stored NuGet package. The URL supplies the
 * feed, package, version and file path. The handler rejects unknown feeds, unauthorized users,
 * feeds without local symbol serving, and bad package names or versions. It then opens the package
 * as a zip and copies the entry found under "src/" plus that path to the response. Failure cases
 * answer 404, except authorization, which answers 401 or 403. Any other exception becomes a 500
 * carrying the message and is logged.
 */
using System;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Extensibility.VersionNumbers;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[Privobex.Web.PageFree.CanonicalRegexUrl]
internal sealed partial class SourceServerHandler : IHttpAsyncHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Holds the URL match whose groups 1–4 are the feed, package, version and path, read during
    /// processing.
    /// </summary>
    private Match _match;

    public SourceServerHandler(Match match) => _match = match;

    /// <summary>
    /// Groups 1–3 are single path segments and group 4 takes the rest, slashes included. For
    /// example, /source-files/f/p/1.0/a/b.cs gives feed f, package p, version 1.0 and path a/b.cs.
    /// </summary>
    [GeneratedRegex("^/source-files/(?>(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)/(?<4>.+))$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase, "")]
    public static partial Regex UrlRegex();

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        try
        {
            await ProcessRequestInternalAsync(context);
        }
        catch (ThreadAbortException)
        {
            // A thread abort is rethrown untouched, so it never becomes a 500 response.
            throw;
        }
        catch (Exception ex)
        {
            context.Response.Clear();
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(ex.Message);
            Log(MessageLevel.Error, "Unhandled exception", ex);
        }
    }

    private async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        string name = Uri.UnescapeDataString(_match.Groups[1].Value);
        using var feed = NuGetFeed.GetNuGetFeed(name);
        if (feed == null)
        {
            WriteFileNotFound(context);
            return;
        }

        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.v1_Feed_View, feed.FeedId))
        {
            context.Response.Clear();
            context.Response.ContentType = "text/plain";

            // Anonymous callers get a Basic challenge naming the feed, inviting credentials.
            // Signed-in users lacking access get 403 instead.
            if (WebUserContext.IsAnonymous)
            {
                context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"ProGet feed " + name + "\"");
                context.Response.StatusCode = 401;
                context.Response.Output.Write("Feed requires authentication.");
            }
            else
            {
                context.Response.StatusCode = 403;
                context.Response.Output.Write($"User {WebUserContext.UserInfo.DisplayName} does not have {ProGetSecuredTask.v1_Feed_View} in this context.");
            }
            return;
        }

        var config = feed.FeedConfig as NuGetFeedConfig;
        // Feeds with symbol support set to None or Proxy serve no source files here and answer
        // 404.
        if (config.SymbolServerSupport is SymbolServerSupport.None or SymbolServerSupport.Proxy)
        {
            WriteFileNotFound(context);
            return;
        }

        var packageName = Uri.UnescapeDataString(_match.Groups[2].Value);
        var versionString = Uri.UnescapeDataString(_match.Groups[3].Value);
        var version = PackageVersion<NuGetVersion>.Parse(versionString, null);

        if (string.IsNullOrWhiteSpace(packageName) || !version.Valid)
        {
            WriteFileNotFound(context);
            return;
        }

        using var packageStream = await feed.OpenLocalPackageAsync(NuGetFeed.CreatePUrl(packageName, version));
        using var zipFile = new ZipArchive(packageStream, ZipArchiveMode.Read);

        // The path is decoded with UrlDecode, which also turns '+' into a space, unlike the other
        // groups. So "a+b.cs" looks up "src/a b.cs".
        var path = "src/" + HttpUtility.UrlDecode(_match.Groups[4].Value);
        var entry = zipFile.GetNormalizedEntry(path);
        if (entry == null)
        {
            WriteFileNotFound(context);
            return;
        }

        using var srcFileStream = entry.Open();
        context.Response.ContentType = "text/plain";
        // The content type is set only after the entry is found, so every miss leaves the 404 text
        // response in place.
        await srcFileStream.CopyToAsync(context.Response.OutputStream);
    }

    private static void WriteFileNotFound(AhHttpContext context)
    {
        context.Response.Clear();
        context.Response.StatusCode = 404;
        context.Response.ContentType = "text/plain";
        context.Response.Output.Write("The requested file was not found.");
    }

    private static void Log(MessageLevel level, string message, string details = null)
    {
        Logger.Log(level, message, "Source Server", details);
    }
    /// <summary>
    /// With a null exception, the entry is logged with no details.
    /// </summary>
    public static void Log(MessageLevel level, string message, System.Exception exception)
    {
        if (exception == null)
            Log(level, message, (string)null);
        else
            Logger.Log(level, message, "Source Server", exception.ToString(), exception);
    }

    /// <summary>
    /// Builds a fresh handler for each regex match, holding that match for its one request.
    /// </summary>
    public static IHttpAsyncHandler Create(Match match) => new SourceServerHandler(match);
}
