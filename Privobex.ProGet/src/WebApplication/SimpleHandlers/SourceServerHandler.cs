/*
 * Serves one source file out of a NuGet package stored in a feed. The regex match passed in
 * through Create holds four URL segments: feed, package id, version and file path.
 * ProcessRequestAsync turns any exception other than ThreadAbortException into a 500 that carries
 * the message, and logs it. Before reading the file, the work checks that the feed exists, that
 * the caller has FeedUser on it, that the feed keeps symbols inside packages, and that the id and
 * version are valid. A failed authorization answers 401 or 403, and every other failure answers
 * 404.
 */
using System.IO.Compression;
using System.Web;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[CanonicalRegexUrl]
internal sealed partial class SourceServerHandler : IHttpAsyncHandler, IPageFreeRegexHandler
{
    public SourceServerHandler(System.Text.RegularExpressions.Match match)
    {
        this.match = match;
    }

    private System.Text.RegularExpressions.Match match;

    /// <summary>
    /// The first three segments cannot contain slashes, and the fourth takes the rest of the path.
    /// For example, /source-files/f/p/1.0.0/a/b.cs gives the path a/b.cs.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/source-files/(?>(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)/(?<4>.+))$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    public static partial System.Text.RegularExpressions.Regex UrlRegex();

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        try
        {
            await this.ProcessRequestInternalAsync(context).ConfigureAwait(false);
        }
        catch (ThreadAbortException)
        {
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
        // These segments are unescaped with Uri.UnescapeDataString. The file path segment is
        // decoded later with HttpUtility.UrlDecode, which also turns + into a space.
        var feedName = Uri.UnescapeDataString(this.match.Groups["1"].Value);
        using var feed = NuGetFeed.GetNuGetFeed(feedName);
        if (feed == null)
        {
            WriteFileNotFound(context);
            return;
        }

        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedUser, feed.FeedId))
        {
            context.Response.Clear();
            context.Response.ContentType = "text/plain";
            
            // Anonymous callers get a 401 with a Basic challenge naming the feed, and signed-in
            // callers without the privilege get a 403.
            if (WebUserContext.IsAnonymous)
            {
                context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                context.Response.StatusCode = 401;
                context.Response.Output.Write("Feed requires authentication.");
            }
            else
            {
                context.Response.StatusCode = 403;
                context.Response.Output.Write($"User {WebUserContext.UserInfo!.DisplayName} does not have {ProGetSecuredTask.FeedUser} in this context.");

            }
            return;
        }

        var config = feed.FeedConfig;

        // Source files are served only when the feed keeps symbols inside the package, so the Disabled
        // and Snupkg modes answer 404.
        if (config.SymbolServerSupport is SymbolServerSupport.Disabled or SymbolServerSupport.Snupkg)
        {
            WriteFileNotFound(context);
            return;
        }

        var packageId = Uri.UnescapeDataString(this.match.Groups["2"].Value);
        var packageVersion = Uri.UnescapeDataString(this.match.Groups["3"].Value);
        var version = PackageVersion<NuGetVersion>.Parse(packageVersion);
        // A blank id or an invalid version gets the same 404 as a missing file.
        if (string.IsNullOrWhiteSpace(packageId) || !version.Valid)
        {
            WriteFileNotFound(context);
            return;
        }

        // The package stream and archive stay open until the method ends, which is after the entry
        // has been copied to the response.
        using var packageStream = await feed.OpenLocalPackageAsync(NuGetFeed.CreatePUrl(packageId, version)).ConfigureAwait(false);
        using var zipFile = new ZipArchive(packageStream, ZipArchiveMode.Read);

        // The requested path is looked up only under the package's src/ folder.
        var path = "src/" + HttpUtility.UrlDecode(this.match.Groups["4"].Value);
        if (zipFile.GetNormalizedEntry(path) is not { } entry)
        {
            WriteFileNotFound(context);
            return;
        }

        using var srcFileStream = entry.Open();
        // The content type is set only on success, because each 404 path clears the response and
        // sets its own.
        context.Response.ContentType = "text/plain";
        await srcFileStream.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
    }

    private static void WriteFileNotFound(AhHttpContext context)
    {
        context.Response.Clear();
        context.Response.StatusCode = 404;
        context.Response.ContentType = "text/plain";
        context.Response.Output.Write("The requested file was not found.");
    }

    private static void Log(MessageLevel level, string message, string? details = null)
    {
        Logger.Log(level, message, "Source Server", details);
    }
    /// <summary>
    /// The exception's full text becomes the log details. A null exception falls back to the string
    /// overload with no details.
    /// </summary>
    public static void Log(MessageLevel level, string message, Exception exception)
    {
        if (exception == null)
            Log(level, message, (string?)null);
        else
            Logger.Log(level, message, "Source Server", exception.ToString(), exception);
    }

    /// <summary>
    /// Each regex match gets a new handler instance that keeps that match for
    /// ProcessRequestInternalAsync.
    /// </summary>
    public static IHttpAsyncHandler? Create(System.Text.RegularExpressions.Match match) => new SourceServerHandler(match);
}
